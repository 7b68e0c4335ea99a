/*
 * Finds the Solus controller and, optionally, the projector among the attached USB serial ports by
 * vendor and product ID, and keeps the result in static state shared by all callers. select lists
 * the ports, records a projector port unless power controls are disabled, then picks the first
 * controller match. It creates a new MotorsController only when the controller's port name
 * changed. getPort runs select with the client wrapped in ClientAdapterThatThrows and returns the
 * remembered port. A handler registered once in the static constructor clears the motors' home
 * when the system suspends.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using DallaNo.Interop;

namespace DallaNo.Print.Control.Locate
{
    static class DeviceSelector
    {
        /// <summary>
        /// Null until a search finds a controller. A later forced search that finds none sets it
        /// back to null.
        /// </summary>
        private static UsbComPort s_selectedControllerPort;

        static DeviceSelector()
        {
            SystemEvents.PowerModeChanged += systemEvent_PowerModeChanged;
        }

        public static UsbComPort projectorPort { get; private set; }

        static bool isSolusController( UsbComPort cp )
        {
            // Solus controller
            if( cp.hwId.vid==0x2341 && cp.hwId.pid==0x43 )
                return true;
            if( cp.hwId.vid==0x2A03 && cp.hwId.pid==0x43 )
                return true;
            return false;
        }
        
        static bool isSolusProjector( UsbComPort cp )
        {
            var hw = cp.hwId;
            // Solus DLP projector
            if( hw.vid==0x1A86 && hw.pid==0x7523 )
                return true;
            // Solus DLP projector
            if( hw.vid==0x067B && hw.pid==0x2303 )
                return true;
            return false;
        }


        /// <summary>
        /// When a port is already remembered and bNewSearch is false, returns true without listing
        /// the ports again.
        /// </summary>
        public static bool select( iPrintClient client , bool bNewSearch = false )
        {
            //  If we have previously selected a port and we aren't forcing a new search, re-use that port..
            if( s_selectedControllerPort!=null && !bNewSearch )
            {
                client.Info( "Using Solus DLP controller {0}", s_selectedControllerPort.name );
                return true;
            } 

            // List serial ports.
            var ports = ListPorts.list();
            if( ports.Length==0 )
            {
                client.Warning( "No USB serial ports detected" );
                return false;
            }

            // Saved before the search overwrites the field, so the motors controller is replaced
            // only when the port name actually differs.
            string prevPortName = null;
            if( s_selectedControllerPort!=null )
                prevPortName = s_selectedControllerPort.portName;

            // Search projector COM port.
            if( !Settings.instance.miscellaneous.disableProjectorPowerControls )
            {
                //  Check for a projector COM port, useful for power-down..
                //      Allow the projector IR receiver to be used instead by setting this flag
                projectorPort = ports.FirstOrDefault( isSolusProjector );
                // If power controls are disabled, this block is skipped and projectorPort keeps
                // whatever an earlier search set.
                if( projectorPort==null )
                {
                    // Developers see a missing projector as Info, and everyone else sees it as a
                    // Warning.
                    var level = CommandLine.developer ? eLogLevel.Info : eLogLevel.Warning;
                    client.logMessage( level, "The projector serial interface wasn't found, on/off controls won't work." );
                }
                else
                {
                    client.Info( "Found projector serial interface: {0}", projectorPort.name );
                }
            }

            // Search controller COM port.
            s_selectedControllerPort = ports.FirstOrDefault( isSolusController );
            if( s_selectedControllerPort!=null )
            {
                client.Info( "Selected Solus DLP controller {0}", s_selectedControllerPort.name );
                // Example: the first successful select has prevPortName null, so a
                // MotorsController is created. A later forced search that finds the same COM port
                // again keeps the existing one.
                if( prevPortName!=s_selectedControllerPort.portName )
                    motorsController = new MotorsController();
                return true;
            }

            client.Warning( "Detected {0}, but no Solus DLP controller among them", ports.Length.pluralString("USB serial port") );
            return false;
        }

        public static UsbComPort getPort( iPrintClient client )
        {
            // bNewSearch defaults to false here, so after one success the remembered port is
            // returned without searching again.
            if( !select( new ClientAdapterThatThrows( client ) ) )
                throw new ApplicationException("Unexpected");

            return s_selectedControllerPort;
        }

        public static MotorsController motorsController { get; private set; }

        ///<summary> Clears motor positions on going into Sleep mode </summary>
        static void systemEvent_PowerModeChanged( object sender, PowerModeChangedEventArgs e )
        {
            if( PowerModes.Suspend!=e.Mode )
                return;

            // Copied to a local so that the null check and the call see the same instance even if
            // select replaces the controller meanwhile.
            var controller = motorsController;
            if(controller!=null)
                controller.clearHome();
        }

    }
}
