/*
 * Declares the COM interfaces, enums and callback delegates that connect managed code to the
 * native engine, plus the managed contracts for configuration, undo, the render thread and
 * disposable operations. The COM interfaces derive from IUnknown and carry fixed GUIDs, so the
 * order of their methods must match the native vtables. Delegates marked StdCall are handed to
 * native code as function pointers.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using DallaNo.ViewModels;
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static DallaNo.Interop.Utils;

namespace DallaNo.Interop
{
	[ComImport, Guid("f1203bb3-8227-4f8d-8c1d-1af48b64d42d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IStreamForRead
	{
		void GetSize(out UInt64 size);
		/// <summary>
		/// SizeParamIndex = 1 takes the array length from the length argument; cbRead reports how
		/// many bytes were actually filled.
		/// </summary>
		void Read([Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] buff, UInt32 length, out UInt32 cbRead);
		void Rewind();
	}

	[ComImport, Guid("5f194c5e-3c7b-4313-8c91-8a1927493ef2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IStreamForWrite
	{
		void Write([In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] buff, UInt32 length);
	}

	[ComImport, Guid("e9ed0b16-e60f-457e-8ca7-ecc3cd3014ba"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface ILoggingSink
	{
		/// <summary>
		/// PreserveSig makes these plain void calls with no hidden HRESULT, whereas a failing
		/// HRESULT from loadAsset is turned into an exception. Text arrives as pointers to UTF-8
		/// data.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)] void logMessage(eLogLevel level, eSourceFilter filter, IntPtr u8Message);
		[MethodImpl(MethodImplOptions.PreserveSig)] void statusMessage(IntPtr u8Label, IntPtr u8Value);

		void loadAsset(IntPtr u8name, out IStreamForRead ppStream);
	}

	/// <summary>
	/// The low bits hold 5 or 7 and 0x10 marks the P variants, so C5P is 0x15 and C7P is 0x17.
	/// </summary>
	public enum eEdgeDetection : byte
	{
		None = 0,
		C5 = 5,
		C7 = 7,
		C5P = 5 | 0x10,
		C7P = 7 | 0x10
	}


	[ComImport, Guid("614a172e-0174-47ef-9440-2bc5d446439b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface ITask
	{
		void Cancel();
	}

	[ComImport, Guid("5c079e86-a78f-4ecb-a654-5fe6bb32477a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IAwaiter
	{
		void Completed(int hr, [MarshalAs(UnmanagedType.IUnknown)] object result);
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate void ProgressDelegate(double val);

	public enum eLogLevel : byte { Error = 0, Warning = 1, Info = 2, Debug = 3 }
	public enum eFrameKind : byte { KeyFrame = 1, Xor = 2, SupportsKey = 3, SupportsXor = 4 }
	/// <summary>
	/// Backed by int, unlike the byte enums around it.
	/// </summary>
	enum eFrameResult : int { NoFrameReady = 0, HaveFrame = 1, HaveFrameInNewBuffer = 2 }

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	delegate void PickerDelegate([In] ref CPoint pt, ePickResult res, [In] iModel model);
}

namespace DallaNo
{
	interface iModelConfig
	{
		ModelConfig getConfig();
		Vector3 workAreaSizeAsFloat { get; }
		void updateWorkAreaSize(Vector3D sz);
		Vector3 translationMin { get; }
		Vector3 translationMax { get; }
		Vector3D getResolution(bool forSupports);
	}

	interface iUndoStack
	{
		void push();
		void pushWithRedo(Action act);
	}

	interface iRenderThread
	{
		void requestRender();
		void mousePickUpdate(System.Windows.Point pt);
		void mousePickStop();

		void setPixelSize(int x, int y);
		void setFrontBufferAvailable(bool available);

		void manualSupportPreview(System.Windows.Point pt);
		void manualSupportConfirm(System.Windows.Point pt);
		void manualSupportCancel();

		void slicePreview(float height, bool cutBottomHalf, IStreamForWrite debugDump);

		/// <summary>
		/// In RenderThread a posted function runs on the render thread, and a true result starts a
		/// new burst of frames.
		/// </summary>
		void post(Func<bool> fn);

		/// <summary>
		/// Returns a token; RenderThread holds off its per-pass work until every outstanding token
		/// has been disposed.
		/// </summary>
		IDisposable freeze();
	}

	interface iOperation<tOp> : IDisposable
	{
		tOp operation { get; }
	}
}
