/*
 * Turns WM_DEVICECHANGE arrival and removal broadcasts for serial or parallel ports into calls on
 * listeners registered per COM port name. onWmDevicechange reads the broadcast header and the port
 * name that follows it. It extracts a trailing COMn name and passes the upper-cased name to
 * portChanged, which finds the one listener for that name. subscribe allows at most one listener
 * per name and returns a handle whose disposal removes it. syncRoot guards the dictionary, but
 * listeners are called outside the lock.
 */
using DallaNo.Print.Control;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DallaNo
{
	static class DeviceChange
	{
		public static void onWmDevicechange( IntPtr eventCode, IntPtr eventData )
		{
			var evt = (eDeviceChangeEvent)eventCode.ToInt32();

			switch (evt)
			{
				case eDeviceChangeEvent.DBT_DEVICEARRIVAL:
				case eDeviceChangeEvent.DBT_DEVICEREMOVECOMPLETE:
					var hdr = Marshal.PtrToStructure<DEV_BROADCAST_HDR>(eventData);
					// Only port devices are handled; volumes, interfaces and other types are
					// ignored.
					if (hdr.dbcc_devicetype != DBTDEVTYP.DBT_DEVTYP_PORT)
						break;

					// dbcc_size counts the whole broadcast in bytes. Subtracting the 12-byte
					// header and halving gives UTF-16 characters: a size of 22 gives (22-12)/2 =
					// 5, which is "COM3" plus its terminator.
					var deviceNameLen = (hdr.dbcc_size - Marshal.SizeOf<DEV_BROADCAST_HDR>()) / 2;
					if (deviceNameLen <= 0)
					{
						Logger.logWarning("Received {0} device event for DBT_DEVTYP_PORT, but the port name is empty", evt);
						break;
					}

					var deviceName = Marshal.PtrToStringUni(eventData + Marshal.SizeOf<DEV_BROADCAST_HDR>());
					Logger.Debug("{0} for port {1}", evt, deviceName);

					// The match is anchored at the end, so a name like \\.\COM12 yields COM12.
					// Case is ignored here and then upper-cased, so subscribers must register
					// upper-case names, because the dictionary compares case-sensitively.
					var m = reComPort.Match(deviceName);
					if (!m.Success)
						break;

					portChanged(evt, m.Value.ToUpperInvariant());
					break;
			}
		}

		static readonly Regex reComPort = new Regex("COM[0-9]{1,3}$", RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

		public static IDisposable subscribe( string comPortName, iPortDeviceEvents listener )
		{
			lock (syncRoot)
			{
				// A second subscription for the same name throws until the first handle is
				// disposed.
				if (subscribers.ContainsKey(comPortName))
					throw new ApplicationException(MiscUtils.formatWith("Already listening for {0} device notifications", comPortName));
				subscribers[comPortName] = listener;
				return new ActionOnDispose(delegate {
					lock (syncRoot)
						subscribers.Remove(comPortName);
				});
			}
		}

		static readonly object syncRoot = new object();
		private static readonly Dictionary<string, iPortDeviceEvents> subscribers = new Dictionary<string, iPortDeviceEvents>();

		/// <summary>
		/// https://msdn.microsoft.com/en-gb/library/aa363246(v=vs.85).aspx
		/// https://msdn.microsoft.com/en-gb/library/windows/desktop/aa363244(v=vs.85).aspx
		/// </summary>
		private struct DEV_BROADCAST_HDR
		{
			public int dbcc_size;
			public DBTDEVTYP dbcc_devicetype;
			public int dbcc_reserved;
		}

		enum DBTDEVTYP : uint
		{
			/// <summary>
			/// oem-defined device type
			/// </summary>
			DBT_DEVTYP_OEM = 0,
			/// <summary>
			/// devnode number
			/// </summary>
			DBT_DEVTYP_HANDLE = 6,
			/// <summary>
			/// logical volume
			/// </summary>
			DBT_DEVTYP_VOLUME = 2,
			/// <summary>
			/// serial, parallel
			/// </summary>
			DBT_DEVTYP_PORT = 3,
			/// <summary>
			/// class of devices
			/// </summary>
			DBT_DEVTYP_DEVICEINTERFACE = 5
		};

		enum eDeviceChangeEvent
		{
			DBT_DEVICEARRIVAL = 0x8000,// System detected a new device        
			DBT_DEVICEREMOVECOMPLETE = 0x8004// Device is gone     
		}

		static void portChanged( eDeviceChangeEvent evt, string comPort )
		{
			Logger.Info("{0} for port {1}", evt, comPort);

			iPortDeviceEvents d;
			lock (syncRoot)
			{
				// The lock covers only the lookup, so a listener removed during an event may still
				// receive that one call.
				if (!subscribers.TryGetValue(comPort, out d))
					return;
			}

			switch (evt)
			{
				case eDeviceChangeEvent.DBT_DEVICEARRIVAL:
					d.portArrived();
					break;
				case eDeviceChangeEvent.DBT_DEVICEREMOVECOMPLETE:
					d.portRemoved();
					break;
			}
		}
	}
}
