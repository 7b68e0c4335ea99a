/*
 * Enumerates the present devices of the device class named by GUID_CLASS_PORTS through SetupAPI,
 * the configuration manager and the registry. It returns those that have a parsable hardware ID
 * and a COM port name. list walks the device information set index by index. For each device,
 * getDeviceId reads the instance ID, which HardwareId parses. getPortName then reads the PortName
 * value from the device's registry key, and getDeviceDescription reads its description. Devices
 * without a parsable ID, a readable port name or a name starting with "com" are logged and
 * skipped. The info set and each opened registry key are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DallaNo.Print.Control.Locate
{
    class ListPorts
    {
        /// <summary>
        /// DIGCF_PRESENT limits the set to devices that are currently attached.
        /// </summary>
        private const uint DIGCF_PRESENT        = 2;
        private const uint SPDRP_DEVICEDESC     = 0;
        private const uint DICS_FLAG_GLOBAL     = 1;
        private const uint DIREG_DEV            = 1;
        private const uint KEY_QUERY_VALUE      = 1;
        private const string GUID_CLASS_PORTS   = "{4d36e978-e325-11ce-bfc1-08002be10318}";

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList")]
        private static extern int SetupDiDestroyDeviceInfoList( IntPtr DeviceInfoSet );

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo")]
        private static extern bool SetupDiEnumDeviceInfo( IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInterfaceData );

        [DllImport( "setupapi.dll", CharSet = CharSet.Auto, SetLastError = true )]
        private static extern bool SetupDiGetDeviceRegistryProperty( IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, StringBuilder propertyBuffer, uint propertyBufferSize, out uint requiredSize );

        [DllImport( "setupapi.dll", SetLastError = true )]
        private static extern IntPtr SetupDiGetClassDevs( ref Guid gClass, uint iEnumerator, IntPtr hParent, uint nFlags );

        [DllImport( "Setupapi", CharSet = CharSet.Auto, SetLastError = true )]
        private static extern IntPtr SetupDiOpenDevRegKey( IntPtr hDeviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint scope, uint hwProfile, uint parameterRegistryValueKind, uint samDesired );

        [DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError =true)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out uint lpType, StringBuilder lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError=true)]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport( "setupapi.dll", SetLastError = true )]
        private static extern int CM_Get_Device_ID_Size( ref int pulLen, int pDeviceID, int ulFlags );

        [DllImport( "setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        private static extern int CM_Get_Device_ID( int pDeviceID, [MarshalAs( UnmanagedType.LPWStr )] StringBuilder buff, int BufferLen, int ulFlags );

        /// <summary>
        /// Mirrors the native SP_DEVINFO_DATA layout. cbSize must hold the struct's size before
        /// each enumeration call.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public int        cbSize;
            public Guid       ClassGuid;
            public int        DevInst;
            public UIntPtr    Reserved;
        }


        /// <summary>
        /// Returns an array of available COM ports.
        /// </summary>
        /// <returns> Available COM ports. </returns>
        public static UsbComPort[] list()
        {
            var gClass        = new Guid(GUID_CLASS_PORTS);
            // Queries with no enumerator and no parent window. The returned set must be destroyed,
            // which the finally below does.
            IntPtr pDevInfoSet= SetupDiGetClassDevs( ref gClass, 0, IntPtr.Zero, DIGCF_PRESENT );
            // Failure is INVALID_HANDLE_VALUE (-1).
            if( pDevInfoSet==IntPtr.Zero || pDevInfoSet==new IntPtr(-1) )
                throw new Exception( "Failed to get device information set for the COM ports" );

            var  list = new List<UsbComPort>(8);
            try
            {
                int iMemberIndex=0;

                // Ends when SetupDiEnumDeviceInfo returns false past the last index. An empty
                // class yields an empty array rather than an exception.
                for(;;iMemberIndex++) // Iterate the list of devices..
                {
                    var data = new SP_DEVINFO_DATA();
                    data.cbSize = Marshal.SizeOf( typeof(SP_DEVINFO_DATA) );

                    if( !SetupDiEnumDeviceInfo( pDevInfoSet, iMemberIndex, ref data )  )
                        break;
                    // getDeviceId throws on failure. That exception is not caught here, so it ends
                    // the listing after the finally releases the set.
                    string deviceString = getDeviceId( data.DevInst );
                    var hw = HardwareId.tryParse(deviceString);
                    if( null==hw )
                    {
                        Logger.Developer("Ignoring device {0}: no hardware ID",deviceString);
                        continue;
                    }

                    string portName;
                    // A device whose registry key or PortName value can't be read is logged and
                    // skipped, so it does not fail the whole list.
                    try { portName = getPortName( pDevInfoSet, data ); }
                    catch( Exception ex )
                    {
                        Logger.logWarning( ex, "Error getting port name for device "+deviceString );
                        continue;
                    }
                    // Case-insensitive prefix test, so both COM3 and com3 pass, while names such
                    // as LPT1 are skipped.
                    if( !portName.ToLower().StartsWith("com") )
                    {
                        Logger.Developer( "Ignoring device {0}: the port name {1} says it's not a COM port",deviceString,portName );
                        continue;
                    }

                    // Not wrapped in a try, so a failing description read throws out of list.
                    string portDesc = getDeviceDescription( pDevInfoSet, data );

                    Logger.Info( "Found COM port {0}: {1}", portName, hw );
                    list.Add( new UsbComPort( portName, portDesc, hw ) );
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(pDevInfoSet);
            }
            return list.ToArray();
        }


        /// <summary>
        /// Gets string that is the portName of the connected device (e.g. COM3).
        /// </summary>
        private static string getPortName( IntPtr pDevInfoSet, SP_DEVINFO_DATA deviceInfoData )
        {
            // Opens the device's hardware key (DIREG_DEV) for query only. It is closed in the
            // finally whether or not the read succeeds.
            IntPtr regKey = SetupDiOpenDevRegKey( pDevInfoSet, ref deviceInfoData, DICS_FLAG_GLOBAL, 0, DIREG_DEV, KEY_QUERY_VALUE );
            if( regKey==IntPtr.Zero )
                throw new Exception( "Failed to open a registry key for device-specific configuration information" );
            
            var sb = new StringBuilder(512);
            try
            {
                uint type;
                // size16 is in/out: it goes in as the buffer's capacity and comes back as the size
                // of the data written.
                uint size16= (uint)sb.Capacity;
                int rc = RegQueryValueEx( regKey, "PortName", 0, out type, sb, ref size16 );
                // RegQueryValueEx returns the Win32 error code directly, so it is wrapped as the
                // inner exception.
                if( rc!=0 )
                    throw new Exception( "Can not read registry value PortName for device "+deviceInfoData.ClassGuid, new Win32Exception(rc) );
            }
            finally
            {
                RegCloseKey(regKey);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets string that is the description of the connected device.
        /// </summary>
        private static string getDeviceDescription( IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData )
        {
            var sb = new StringBuilder(256);
            uint dwType;
            uint requireSize;
            uint nSize = (uint)sb.Capacity;
            // Reads SPDRP_DEVICEDESC into a 256-character buffer and throws if the call fails.
            if( !SetupDiGetDeviceRegistryProperty( hDeviceInfoSet, ref deviceInfoData, SPDRP_DEVICEDESC, out dwType, sb, nSize, out requireSize ) )
                throw new Exception( "Can not read registry value PortName for device " + deviceInfoData.ClassGuid );
            return sb.ToString();
        }

        public static string getDeviceId( int pDeviceID )
        {
            int deviceIDSize = 0;
            // First asks for the ID length in characters. The buffer then gets one extra character
            // for the terminating null. Both calls return 0 on success.
            int cr = CM_Get_Device_ID_Size( ref deviceIDSize, pDeviceID, 0 );
            if( cr != 0 )
                throw new Win32Exception( Marshal.GetLastWin32Error(), "CM_Get_Device_ID_Size failed" );
            // A length of zero or less would leave nothing to parse, so it is treated as an error.
            if( deviceIDSize<=0 )
                throw new ApplicationException( "CM_Get_Device_ID_Size returned non-positive value" );

            var stringBuilder = new StringBuilder(deviceIDSize+1);
            cr = CM_Get_Device_ID( pDeviceID, stringBuilder, stringBuilder.Capacity, 0 );
            if( cr != 0 )
                throw new Win32Exception( Marshal.GetLastWin32Error(), "CM_Get_Device_ID failed" );
            return stringBuilder.ToString();
        }
    }
}
