/*
 * Byte-backed enums naming camera view presets, the input source of a manipulation and its
 * transform mode.
 */
namespace DallaNo
{
	enum eCameraPreset : byte
	{
		Default = 0,

		Left,
		Right,
		Front,
		Back,
		Top,
		Bottom,
	}

	public enum eManipulationKind : byte
	{
		Mouse = 0,
		LeftPanel,
		ScaleDialog,

		Keyboard,
	}
	public enum eManipulationMode : byte
	{
		None = 0,
		Move,
		Rotate,
		Scale,
	}
}
