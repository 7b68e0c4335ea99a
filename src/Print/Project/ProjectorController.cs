/*
 * Owns a serial port to the projector model chosen in settings, opened at construction with that
 * model's rate and data bits, and picks a model-specific interface by the model's id. Power
 * commands come from the model's configured strings; they are decoded to bytes and written under a
 * lock that also guards disposal. Setup and lamp-hour queries go through the interface.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using DallaNo.Print.Control;
using DallaNo.Print.Project.Control;

namespace DallaNo.Print.Project {
	internal class ProjectorController : IDisposable {
		public readonly string portName;
		private readonly XmlConfig.Projector m_projector;
		private SerialPort m_port;
		private readonly ProjectorSerialInterface m_interface;
		private readonly object syncRoot = new object();

		private static readonly Dictionary<ePowerCommand, Func<XmlConfig.Projector, string>> requests =
			new Dictionary<ePowerCommand, Func<XmlConfig.Projector, string>> {
				[ePowerCommand.Off] = i => i.off,
				[ePowerCommand.On] = i => i.on,
			};

		public ProjectorController( UsbComPort port ) {
			portName = port.portName;
			m_projector = ProjectorModels.selected();
			var s = m_projector.portSettings;
			m_port = new SerialPort( portName, s.rate, Parity.None, (int)s.dataBits );
			m_interface = Open();
		}

		/// <summary>
		/// An id other than the three listed logs an error and yields no interface, while the port
		/// stays open.
		/// </summary>
		private ProjectorSerialInterface Open() {
			m_port.Open();
			switch ( m_projector.id ) {
				case "optoma":
					return new Optoma();
				case "infocus":
					return new Infocus();
				case "vivitek":
					return new Vivitek();
				default:
					Logger.Error( $"Unknown projector ID {m_projector.id}" );
					return null;
			}
		}

		public void Dispose() {
			lock ( syncRoot ) {
				// Repeated calls do nothing. After the first call the port is null, and power()
				// then reports it as not initialized.
				if ( m_port == null ) return;
				m_port.Close();
				m_port.Dispose();
				m_port = null;
			}
		}

		public bool power( ePowerCommand w ) {
			// When power control is disabled, this reports success without sending anything.
			if ( Settings.instance.miscellaneous.disableProjectorPowerControls ) {
				Logger.Info( "Projector power control disabled in advanced settings" );
				return true;
			}

			// Only On and Off have entries, so any other command throws here.
			string command = requests[w].Invoke( m_projector );
			if ( MiscUtils.isEmpty( command ) ) {
				Logger.Warning( "Unable to turn the projector {0}: the command is not configured", w.ToString() );
				return false;
			}
			byte[] bytes = ProjectorCommands.decode( command );
			lock ( syncRoot ) {
				if ( m_port == null ) {
					Logger.Warning( "Unable to turn the projector {0}: serial port not initialized", w.ToString() );
					return false;
				}
				m_port.Write( bytes, 0, bytes.Length );
			}
			Logger.Info( "Sent the projector {0} command: {1}", w.ToString(), MiscUtils.toHex( bytes ) );
			return true;
		}

		public bool hasSetup => m_projector.setup != null && !string.IsNullOrWhiteSpace( m_projector.setup.commands );

		public Task setup() {
			return m_interface?.setup( m_port, m_projector.setup );
		}

		public Task<double> queryLampHours() {
			return m_interface.queryLampHours( m_port );
		}
	}
}
