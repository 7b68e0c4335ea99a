/*
 * Byte-sized enums for verify outcomes, registry hives, slice-control actions, native load and
 * bounds flags, and license status; the Interop flag enums combine by bitwise OR.
 */
using System;
using System.ComponentModel;

namespace DallaNo
{
	enum eVerifyResult : byte
	{
		/// <summary>
		/// Zero is Invalid, so a default-initialized result reads as neither success nor failure.
		/// </summary>
		Invalid = 0,
		Success = 1,
		Failed = 2,
	}

	enum eRegKey : byte
	{
		HKLM = 1,
		HKCU = 2,
	}

	enum eSliceControlAction : byte
	{
		ToggleNegative = 0,
		UpPress = 1,
		DownPress = 2,
		Release = 3,
	}

	namespace Interop
	{
	    [Flags]
	    enum eLoadModelFlags : byte
	    {
	        None = 0x00,
	        DisableMeshRepair = 1 << 0,
	    }

	    [Flags]
	    enum eLoadSupportFlags : byte
	    {
	        None = 0x00,
	        Append = 1 << 0,
	        UpgradeFormat = 1 << 1,
	    }

		[Flags]
		enum eBoundsFlags : byte
		{
			IncludeSupports = 1 << 1,
		}
	}

	public enum eLicenseStatus : byte
	{
		/// <summary>
		/// Description supplies the display text for each license state.
		/// </summary>
		[Description("Not licensed")]
		NotLicensed = 0,

		[Description("Licensed, but needs upgrading")]
		LicensedV1,

		[Description("Licensed")]
		LicensedV2,
	}
}
