/*
 * Reads lamp hours from one projector family with a single query. The reply must start with "ok",
 * and the rest of it is parsed as a number.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;

namespace DallaNo.Print.Project.Control
{
	class Optoma : ProjectorSerialInterface
	{
		public override string lineDelimiter => "\r";

		public override async Task<double> queryLampHours(SerialPort port)
		{
			byte[] cmd = Encoding.ASCII.GetBytes("~00108 1\r");
			var response = await send(port, cmd);
			if (MiscUtils.isEmpty(response))
				throw new ApplicationException("Unable to query lamp age: empty response");

			// Lowercasing lets "OK" in any case match. The lowered text also appears in the error
			// messages.
			response = response.ToLowerInvariant();
			if (!response.StartsWith("ok"))
				throw new ApplicationException(MiscUtils.formatWith("Unable to query lamp age: unexpected response\"{0}\"", response.TrimEnd('\r', '\n')));

			// Everything after the first two characters is parsed. If it cannot be read as a
			// number, the method throws instead of returning a value.
			if (!double.TryParse(response.Substring(2), out double res))
				throw new ApplicationException(MiscUtils.formatWith("Unable to query lamp age: malformed response\"{0}\"", response.TrimEnd('\r', '\n')));

			return res;
		}
	}
}
