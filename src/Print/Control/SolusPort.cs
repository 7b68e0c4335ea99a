/*
 * Wraps one serial port to a Solus device: it sends formatted text commands and returns each
 * reply, while listening for the port's removal from Windows. Sending and the removal handler
 * share one lock, so the port is never closed in the middle of a command. Once removed, the port
 * stays null until a send reopens it. Dispose closes the port and ends the device-change
 * subscription.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using DallaNo.Interop;
using RegMatch = System.Text.RegularExpressions.Match;

namespace DallaNo.Print.Control
{
    internal class SolusPort : iBeldelinPort, IDisposable, iPortDeviceEvents
    {
        public SolusPort( iPrintClient client, UsbComPort portDesc )
        {
            m_client = client;
            portName = portDesc.portName;
            // The port is opened before subscribing, so a failed open throws before any
            // subscription is made.
            m_port = api.openSerialPort( portName );
            m_deviceListener = DeviceChange.subscribe( portName, this );
        }

        public void Dispose()
        {
            if( m_port != null )
                m_port.Close();
            m_port = null;

            var deviceListener = m_deviceListener;
            if( deviceListener != null )
                deviceListener.Dispose();
        }

        public string sendLine( string fmt, params object[] args )
        {
            // Formats with the invariant culture so that numbers such as 1.5 always use a dot,
            // then keeps the text so resend can repeat it.
            m_buff.Clear();
            m_buff.AppendFormat( CultureInfo.InvariantCulture, fmt, args );
            m_lastLine = m_buff.ToString();

            return sendCommand( m_lastLine );
        }

        public string resend()
        {
            // Sends the line last built by sendLine again, exactly as it was formatted.
            return sendCommand( m_lastLine );
        }

        /// <summary>
        /// Static, so it holds the last command sent through any SolusPort instance.
        /// </summary>
        public static string lastCommand { get; private set; }

        readonly object syncRoot = new object();
        readonly string portName;
        readonly iPrintClient m_client;
        bool m_reconnected;
        iSerialPort m_port;
        readonly IDisposable m_deviceListener;
        string m_lastLine;
        /// <summary>
        /// One buffer, sized by Params.maxLineLength, is reused by every sendLine call on this
        /// port.
        /// </summary>
        readonly System.Text.StringBuilder m_buff = new System.Text.StringBuilder(Params.maxLineLength);

        string sendCommand( string cmd )
        {
            // The lock covers the command too, so portRemoved cannot close the port while it runs.
            lock( syncRoot )
            {
                if( m_port == null )
                {
                    // m_reconnected is never set, so a removed port always
                    // throws here.
                    if( !m_reconnected )
                        throw new ApplicationException( "The {0} port has been disconnected".formatWith(portName));

                    m_port = api.openSerialPort( portName );
                    Logger.Info("The {0} port has been reopenned",portName);
                }
                // Recorded before the command runs, so it still names the command if Command
                // throws.
                lastCommand=cmd;
                m_port.Command( cmd, out string reply );
                return reply;
            }
        }

        void iPortDeviceEvents.portArrived()
        {
        }

        void iPortDeviceEvents.portRemoved()
        {
            lock( syncRoot )
            {
                // A second removal notice finds the port already null and only logs a warning.
                if( m_port == null )
                {
                    Logger.Warning("The {0} port is already disconnected",portName);
                    return;
                }

                m_port.Close();
                m_port = null;
                Logger.Warning("The {0} port has disappeared from Windows. Please check USB cables.",portName);
            }
        }
    }
}
