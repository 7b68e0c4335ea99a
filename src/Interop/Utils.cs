/*
 * Static helpers for native interop: IUnknown pointers used as object identities, COM release,
 * IntPtr and bool conversions, and turning HRESULTs into exceptions. Below them sit small marker
 * interfaces and the XmlInclude lists that tell XmlSerializer which derived message types may
 * appear as XDataFromServer or XDataToServer.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using Microsoft.WindowsAPICodePack.Taskbar;
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Xml.Serialization;
using MS.WindowsAPICodePack.Internal;

namespace DallaNo.Interop
{
	static class Utils
	{
		public static readonly double dimDefault = 0.25;

		private static IntPtr getUnknownPointerImpl(object obj)
		{
			// GetIUnknownForObject adds a reference, so it is released at once; the pointer is
			// used only as an identity while obj keeps the object alive.
			var ptr = Marshal.GetIUnknownForObject(obj);
			Marshal.Release(ptr);
			return ptr;
		}

		/// <summary>
		/// Appends a NUL character for native code that expects zero-terminated text.
		/// </summary>
		public static string toUTF8ZString(this string str) { return str + '\0'; }

		public static void updateWorkAreaSize(iModelConfig config, Vector3D src)
		{
			config.updateWorkAreaSize(src);
		}

		public static IntPtr getUnknownPointer(iEventCallback obj) { return getUnknownPointerImpl(obj); }
		public static IntPtr getUnknownPointer(iModel obj) { return getUnknownPointerImpl(obj); }
		public static IntPtr getUnknownPointer(object obj) { return getUnknownPointerImpl(obj); }

		/// <summary>
		/// A managed engine's objects are no COM objects, and have no reference to release.
		/// </summary>
		public static void finalRelease(object obj)
		{
			// FinalReleaseComObject drops every reference held by the runtime callable wrapper, so
			// the object must not be used through any other managed reference afterwards.
			if (Marshal.IsComObject(obj)) Marshal.FinalReleaseComObject(obj);
		}

		public static IntPtr intPtrFromINT64(long val)
		{
			return new IntPtr(val);
		}

		public static IntPtr IntPtrFromUlong(ulong val)
		{
			// The cast reinterprets the bits, so values above long.MaxValue become negative; in a
			// 32-bit process the IntPtr constructor throws OverflowException for values outside
			// the int range.
			return new IntPtr((long)val);
		}

		public static bool toBool_Int32(this Int32 val) { return (0 != val); }
		public static bool toBool_Byte(this Byte val) { return (0 != val); }
		/// <summary>
		/// Only Ok maps to true; False (1) yields false here.
		/// </summary>
		public static bool toBool(this HResult val) { return (val == HResult.Ok); }

		/// <summary>
		/// Throws for a failing code and otherwise returns the value unchanged, so calls can be
		/// chained. For Int32 any negative value fails; for HResult anything but Ok fails, False
		/// (1) included; other IConvertible types pass through unchecked.
		/// </summary>
		public static T thr<T>(this T hr) where T : IConvertible
		{
			if (typeof(T) == typeof(Int32))
			{
				int i32hr = hr.ToInt32(null);
				if (i32hr < 0) throwHr(i32hr);
			}
			else if (typeof(T) == typeof(HResult))
			{
				if (hr.ToInt32(null) != (int)HResult.Ok) throwHr((HResult)hr.ToInt32(null));
			}
			return hr;
		}

		public static void throwHr(Int32 hr)
		{
			// Always throws the exception built by api.exceptionFromHr; both overloads work the
			// same way.
			throw api.exceptionFromHr(hr);
		}

		public static void throwHr(HResult hr)
		{
			throw api.exceptionFromHr(hr);
		}

		/// <summary>
		/// Returns true for a null list or for one with no user tasks.
		/// </summary>
		public static bool IsJoinPresent(JoinList list) { return list == null || list.UserTasks.Count == 0; }
	}

	interface iEventCallback { }

	class JoinList
	{
		public readonly System.Collections.Generic.List<object> UserTasks = new System.Collections.Generic.List<object>();
	}

	/// <summary>
	/// Marker interfaces whose only requirement is ICloneable.
	/// </summary>
	interface minimumIncludeDataFromServer : ICloneable {}
	interface minimumIncludeDataToServer : ICloneable {}
	interface minimumIncludeDataBoth : ICloneable {}

	[XmlInclude(typeof(XDataWhatsNew))]
	[XmlInclude(typeof(XDataReport))]
	[XmlInclude(typeof(XDataReplyReportFailed))]
	[XmlInclude(typeof(XDataJobAction))]
	[XmlInclude(typeof(XDataJobState))]
	[XmlInclude(typeof(XDataLicenseData)), XmlInclude(typeof(XDataLicenseStatus))]
	[XmlInclude(typeof(XDataLoginData)), XmlInclude(typeof(XDataLoginStatus))]
	[XmlInclude(typeof(XDataJobList))]
	[XmlInclude(typeof(XDataExitConfirmation)), XmlInclude(typeof(XDataExitState))]
	[XmlInclude(typeof(XDataQueryState))]
	[XmlInclude(typeof(XDataGotDataFromProjector))]
	[XmlInclude(typeof(XDataHwAddressTriplets))]
	[XmlInclude(typeof(XDataRequestProjectorData))]
	[XmlInclude(typeof(XDataAnnouncementList))]
	[XmlInclude(typeof(XDataServerConnectionDetails))]
	[XmlInclude(typeof(XDataServerConnection))]
	partial class XDataFromServer { }

	[XmlInclude(typeof(XDataJobAction))]
	[XmlInclude(typeof(XDataSendReport))]
	[XmlInclude(typeof(XDataReplyReport))]
	[XmlInclude(typeof(XDataReplyReportFailed))]
	[XmlInclude(typeof(XDataDidConfigTest))]
	[XmlInclude(typeof(XDataRequestWhatsNew))]
	[XmlInclude(typeof(XDataLicenseCheck))]
	[XmlInclude(typeof(XDataLicenseActivation))]
	[XmlInclude(typeof(XDataRequestJobs))]
	[XmlInclude(typeof(XDataExitConfirmation))]
	[XmlInclude(typeof(XDataIHaveDataFromProjector))]
	[XmlInclude(typeof(XDataRequestHwAddress))]
	[XmlInclude(typeof(XDataForgetCachedProjectorData))]
	[XmlInclude(typeof(XDataCancelConnection))]
	partial class XDataToServer {}
}
