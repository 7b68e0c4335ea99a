// Stands in for the native engine: its serial port to the motor board.
using System;
using System.IO.Ports;

namespace DallaNo.Interop.Engine
{
	/// <summary>
	/// Sends a command as one line and answers the next non-empty line the board replies, without
	/// its line end. Homing may take a minute, so a reply may too.
	/// </summary>
	class EngineSerialPort : iSerialPort
	{
		readonly SerialPort m_port;

		public EngineSerialPort(string name)
		{
			m_port = new SerialPort(name, 115200) { NewLine = "\n", ReadTimeout = 60000, WriteTimeout = 5000 };
			m_port.Open();
			m_port.DiscardInBuffer();
		}

		void iSerialPort.Close() => m_port.Close();

		void iSerialPort.Command(string send, out string recieve)
		{
			m_port.WriteLine(send);
			do
				recieve = m_port.ReadLine().Trim('\r', '\n');
			while(recieve.Length == 0);
		}
	}
}
