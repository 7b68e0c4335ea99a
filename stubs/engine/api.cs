// Stands in for the native engine (its DLL entry points), which can't be had here.
using DallaNo.Interop.Engine;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Num = System.Numerics;

namespace DallaNo.Interop
{
	static class api
	{
		public const int S_OK = 0;

		public static iWELLEVIOApp createApplication(IStreamForRead xml) => new EngineApp(xml);

		public static iModel loadModel(iWELLEVIOApp app, string path, Action<double> progress)
		{
			var flags = Settings.instance.miscellaneous.disableMeshRepair ? eLoadModelFlags.DisableMeshRepair : eLoadModelFlags.None;
			ProgressDelegate pd = val => progress(val);
			throwHr(app.loadModel(path, flags, pd, out iModel model));
			GC.KeepAlive(pd);
			return model;
		}

		public static iModel loadRawModel(iWELLEVIOApp app, Stream stm, string path, ProgressDelegate progress)
		{
			iModel model;
			using(var s = new StreamForRead(stm))
				throwHr(app.loadRawModel(s, path, progress, out model));
			return model;
		}

		public static iSerialPort openSerialPort(string name) => new EngineSerialPort(name);

		/// <summary>
		/// Pairs of a display's device name and its monitor's name.
		/// </summary>
		public static void getMonitorNames(out string[] idNamePairs)
		{
			var list = new List<string>();
			foreach(var scr in System.Windows.Forms.Screen.AllScreens) {
				var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
				if(EnumDisplayDevices(scr.DeviceName, 0, ref dd, 0))
					list.AddRange(new[] { scr.DeviceName, dd.DeviceString });
			}
			idNamePairs = list.ToArray();
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct DISPLAY_DEVICE
		{
			public int cb;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
			public int StateFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern bool EnumDisplayDevices(string lpDevice, int iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, int dwFlags);

		/// <summary>
		/// Copies model fromId's points as model toId's; translated tells whether there were any.
		/// </summary>
		public static byte[] cloneModelsSupportPoints(byte[] points, byte fromId, byte toId, out bool translated)
		{
			var all = SupportPoint.read(points);
			var copies = all.Where(p => p.model == fromId).Select(p => p with { model = toId }).ToList();
			translated = copies.Count > 0;
			return SupportPoint.toBytes(all.Concat(copies));
		}

		/// <summary>
		/// Null when no point is left.
		/// </summary>
		public static byte[] deleteModelsSupportPoints(byte[] points, byte id)
		{
			var rest = SupportPoint.read(points).Where(p => p.model != id).ToList();
			return rest.Count > 0 ? SupportPoint.toBytes(rest) : null;
		}

		static Num.Vector3 num(Vector3 v) => new Num.Vector3(v.X, v.Y, v.Z);

		static Matrix xna(Num.Matrix4x4 m) => new Matrix(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

		public static Matrix matrixLookAtLH(Vector3 eye, Vector3 at, Vector3 up) => xna(Num.Matrix4x4.CreateLookAtLeftHanded(num(eye), num(at), num(up)));

		public static Matrix matrixPerspectiveFovLH(float fovY, float aspect, float zn, float zf) => xna(Num.Matrix4x4.CreatePerspectiveFieldOfViewLeftHanded(fovY, aspect, zn, zf));

		public static Matrix matrixOrthographicOffCenterLH(float l, float r, float b, float t, float zn, float zf) => xna(Num.Matrix4x4.CreateOrthographicOffCenterLeftHanded(l, r, b, t, zn, zf));

		public static Exception exceptionFromHr(int hr) => Marshal.GetExceptionForHR(hr) ?? new COMException(null, hr);

		public static Exception exceptionFromHr(MS.WindowsAPICodePack.Internal.HResult hr) => exceptionFromHr((int)hr);

		/// <summary>
		/// Throws when hr is a failure; success codes such as S_FALSE pass.
		/// </summary>
		public static void throwHr(int hr)
		{
			if(hr < 0)
				throw exceptionFromHr(hr);
		}
	}
}
