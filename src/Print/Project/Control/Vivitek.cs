/*
 * Reads lamp hours from one projector family with a single query. The reply must start with 'p',
 * and the rest of it is parsed as a number.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.IO.Ports;

namespace DallaNo.Print.Project.Control
{
	class Vivitek : ProjectorSerialInterface
	{
		public override string lineDelimiter => "\r";

		public override async Task<double> queryLampHours(SerialPort port)
		{
			byte[] cmd = Encoding.ASCII.GetBytes("V99G0004\r");
			var response = await send(port, cmd);
			if (MiscUtils.isEmpty(response))
				throw new ApplicationException("Unable to query lamp age: empty response");
			response = response.ToLowerInvariant();
			// Only the first character is checked, after lowercasing, and everything after it must
			// parse as a number.
			if (response[0] != 'p')
				throw new ApplicationException(MiscUtils.formatWith("Unable to query lamp age: unexpected response\"{0}\"", response.TrimEnd('\r', '\n')));
			if (!double.TryParse(response.Substring(1), out double res))
				throw new ApplicationException(MiscUtils.formatWith("Unable to query lamp age: malformed response\"{0}\"", response.TrimEnd('\r', '\n')));
			return res;
		}

	}
}
