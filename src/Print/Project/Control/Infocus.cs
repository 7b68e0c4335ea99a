/*
 * Reads lamp hours from one projector family by sending two register queries. For each reply, it
 * takes the value after the comma inside the parentheses. It then adds the two values together.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.IO.Ports;

namespace DallaNo.Print.Project.Control
{
	class Infocus : ProjectorSerialInterface
	{
		public override string lineDelimiter => "\n";	// Example: (LTH,-101)\n\n\n

		// Cut the functional name from the response like this: input \"(LTH,-101)\n\n\n\", output \"-101\""
		private static string unbrace(string s)
		{
			// With no '(' or no later ')', the text is returned unchanged, and the comma check
			// below decides.
			int open = s.IndexOf('(');
			if (open < 0)
				return s;

			++open;
			int close = s.IndexOf(')', open);
			if (close < 0)
				return s;

			return s.Substring(open, close - open);
		}

		/// <summary>
		/// Example: a reply of "(LMO,1234)" becomes "LMO,1234" and then 1234. A comma at the very
		/// start counts as malformed. double.Parse throws on text that is not a number.
		/// </summary>
		private async Task<double> queryImpl(SerialPort port, string reg)
		{
			string cmd = MiscUtils.formatWith("({0}?)\n", reg);
			var response = await send(port, Encoding.ASCII.GetBytes(cmd));
			if (MiscUtils.isEmpty(response))
				throw new ApplicationException("Unable to query lamp age: empty response");

			response = unbrace(response);
			int comma = response.IndexOf(',');
			if (comma <= 0)
				throw new ApplicationException(MiscUtils.formatWith("Unable to query lamp age: malformed response\"{0}\"", response));

			return double.Parse(response.Substring(comma+1));
		}

		public override async Task<double> queryLampHours(SerialPort port)
		{
			double highPower = await queryImpl(port, "LMO");
			double econoMode = await queryImpl(port, "LME");
			return highPower + econoMode;
		}
	}
}
