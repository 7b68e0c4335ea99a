/*
 * Declares the COM-facing interfaces and small helpers for talking to the native runner, and
 * decodes WM_COPYDATA payloads into server messages. CopyDataStruct mirrors the Win32 structure.
 * Its read copies the unmanaged bytes, strips NUL terminators and deserializes the XML, either
 * through a shared XDataFromServer serializer or through one made for the given type. BitConv
 * produces the NUL-terminated UTF-8 form of such text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DallaNo.Interop
{
	/// <summary>The native service container the runner hands to the factory's callback.</summary>
	[ComImport, Guid("8a3c1f52-6d0e-4b7a-9c21-5e4f0b9d7a13"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface ISC { }

	interface iServiceContainer { }

	/// <summary>
	/// Keeps the native container so managed code can pass it around as an iServiceContainer.
	/// </summary>
	class ServiceContainer : iServiceContainer
	{
		public readonly ISC native;
		public ServiceContainer(ISC native) { this.native = native; }
	}

	[ComImport, Guid("2f6b9e04-81c7-4d35-a6f0-3b8e7c1d5a92"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface iProgressCallback { }

	enum eServerParamID : int
	{
		stat_featres = 1,
	}

	[Guid("5c0d7a3e-9b41-4f86-8e25-d1a7f3b60c48"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface iRunnerBegin : IDisposable
	{
		void setCfg(iModelConfig cfg);
		void interactiveSetup();
		eLoadModelStatus LoadModel([MarshalAs(UnmanagedType.LPWStr)] string path, byte[] data, int length, eLoadModelFlags flags);
		eSaveModelStatus saveModel([MarshalAs(UnmanagedType.LPWStr)] string path);
		eLoadModelStatus LoadProject([MarshalAs(UnmanagedType.LPWStr)] string path);
		void saveProject([MarshalAs(UnmanagedType.LPWStr)] string path);
		eLoadSupportsResult LoadSupports([MarshalAs(UnmanagedType.LPWStr)] string path, eLoadSupportFlags flags);
		eSaveSupportsResult SaveSupports([MarshalAs(UnmanagedType.LPWStr)] string path);
		void setLogging(ILoggingSink sink);
		void setParams(eServerParamID id, byte[] data);
		void startMessaging();
		void BeginCalc();
		void EndCalc();
		void WriteCode([MarshalAs(UnmanagedType.LPWStr)] string path, ushort flags, iProgressCallback progress);
	}

	partial class Runner
	{
		/// <summary>The native engine's DLL.</summary>
		const string InternalDllName = "DallaNoEngine.dll";
	}

	class RenderHub
	{
		public ModelConfig cfg;
	}

	/// <summary>
	/// toUtf8ZBuff("ab") gives three bytes: 0x61, 0x62 and 0x00.
	/// </summary>
	static class BitConv
	{
		/// <summary>UTF-8 bytes with a NUL terminator.</summary>
		public static byte[] toUtf8ZBuff(string str) { return Encoding.UTF8.GetBytes(str + '\0'); }
	}

	static class NativeExceptionRepack
	{
		/// <summary>
		/// One static handler is shared by all callers, and assigning it replaces the previous one.
		/// </summary>
		public static Runner.NativeUnhandledExceptionHandler CurrentNativeExceptionHandler;
	}

	enum eFeedbackMessageKind : int
	{
		DataFromServer = 1,
	}

	static class FeedbackMessageKindExt
	{
		/// <summary>
		/// Returns the raw value, so DataFromServer gives 1.
		/// </summary>
		public static int toInt(this eFeedbackMessageKind kind) { return (int)kind; }
	}

	/// <summary>WM_COPYDATA's COPYDATASTRUCT; the message id travels in dwData.</summary>
	[StructLayout(LayoutKind.Sequential)]
	struct CopyDataStruct
	{
		/// <summary>
		/// This is the pointer-sized dwData; the property narrows it to UInt16, the width of the
		/// message IDs.
		/// </summary>
		IntPtr data;
		public int cbData;
		IntPtr lpData;
		public UInt16 dwData { get { return (UInt16)data; } }

		/// <summary>
		/// The message object in the payload: cbData bytes of UTF-8 XML at lpData, written as an
		/// XDataFromServer (whose XmlInclude list names each message class) or as the class itself.
		/// </summary>
		public XDataFromServer read(Type type)
		{
			var bytes = new byte[cbData];
			Marshal.Copy(lpData, bytes, 0, cbData);
			// Trailing NULs are trimmed because XmlReader rejects them. When the root element is
			// not the one XDataFromServer expects, a serializer for type is built instead; its
			// result must still derive from XDataFromServer, or the cast throws.
			using (var xml = XmlReader.Create(new StringReader(Encoding.UTF8.GetString(bytes).TrimEnd('\0'))))
				return (XDataFromServer)(fromServer.CanDeserialize(xml) ? fromServer : new XmlSerializer(type)).Deserialize(xml);
		}
		/// <summary>
		/// Created once and reused, since building an XmlSerializer generates code for the type.
		/// </summary>
		static readonly XmlSerializer fromServer = new XmlSerializer(typeof(XDataFromServer));
	}

	class MessageSender { }
}
