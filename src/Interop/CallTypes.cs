/*
 * Byte status codes returned by native load and save calls for models and supports; in all four
 * enums zero means Success.
 */
namespace DallaNo.Interop
{
	enum eLoadModelStatus : byte
	{
		Success = 0,
		Failed,
		NotALargeFile,
		OutOfWorkArea,
		LargeModel,
		PartialData,
		AlreadyLoaded,
	}

	enum eSaveModelStatus : byte
	{
		Success = 0,
		Failed,
	}

	enum eLoadSupportsResult : byte
	{
		Success = 0,
		Failed,
	}

	enum eSaveSupportsResult : byte
	{
		Success = 0,
		Failed,
	}
}
