/*
 * Base class for projector serial drivers. Each request discards pending input, writes the
 * command, waits a fixed short delay, and returns whatever text has arrived. Setup decodes the
 * configured command lines using the subclass delimiter and sends them in order, with an optional
 * extra pause after each. Subclasses supply the delimiter and, optionally, a lamp-hours query; the
 * default query throws NotSupportedException.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;

namespace DallaNo.Print.Project.Control
{
	abstract class ProjectorSerialInterface
	{
		public abstract string lineDelimiter { get; }
		public virtual TimeSpan delay => TimeSpan.FromMilliseconds(5);


		public virtual Task<double> queryLampHours(SerialPort port)
		{
			throw new NotSupportedException();
		}


		protected async Task<string> send(SerialPort port, byte[] cmd)
		{
			// Discarding first keeps stale bytes from an earlier reply out of this one.
			port.DiscardInBuffer();
			port.Write(cmd, 0, cmd.Length);
			Logger.Debug("Projector send: {0}", Encoding.ASCII.GetString(cmd).TrimEnd('\r', '\n'));

			// There is no framing, so the reply is whatever arrived within the delay. Bytes that
			// arrive later are discarded before the next send.
			await Task.Delay(delay);
			return port.ReadExisting().TrimEnd('\r', '\n');
		}


		public async Task setup(SerialPort port, XmlConfig.ProjectorSetup config)
		{
			string delim = lineDelimiter;

			// Parse the lines in the Setup element
			TimeSpan? tsDelay = null;
			if (config.msDelay != null)
			{
				// A value outside 1 to 1000 ms is logged and ignored, and the commands then run
				// without the extra pause.
				if (config.msDelay.Value <= 0 || config.msDelay.Value > 1000)
					Logger.Warning("Invalid msDelay value {0} in projector setup element, must be between 1 and 1000 ms", config.msDelay.Value);
				else
					tsDelay = TimeSpan.FromMilliseconds(config.msDelay.Value);
			}

			foreach (byte[] command in ProjectorCommands.decodeSetup(config.commands, delim))
			{
				string resp = await send(port, command);
				if (tsDelay != null)
					await Task.Delay(tsDelay.Value);

				// vivitek emits \r\r\n
				if (MiscUtils.isEmpty(resp))
					continue;
				resp = resp.TrimEnd('\r', '\n');
				if (!MiscUtils.isEmpty(resp))
					Logger.Debug("Projector receive: {0}", resp);
			}
		}
	}
}
