using System.Collections.Generic;

namespace DallaNo.Print.Control
{
	static class Protocol
	{
		private const string cmdHome = "$h";


		/// <summary>
		/// Case-insensitive match; a reply with extra spaces does not count as ok.
		/// </summary>
		public static bool isOk(string response) => response.Equals("ok", System.StringComparison.InvariantCultureIgnoreCase);


		static readonly HashSet<char> endSentenceChars = new HashSet<char>(".?!…");

		// Converts the string like that:
		// "UNABLE TO find homing switch for cycle 1.\nErrors reflect bad configuration or hardware malfunction."
		// into the string like this:
		// "Unable to find homing switich for cycle 1. Errors reflect bad configuration or hardware malfunction.";
		private static string makeSentenceCase(string msg)
		{
			var sb = new System.Text.StringBuilder(msg.Length);

			// First, convert everything to lower case
			sb.Append(msg.ToLower());

			// Next, capitalize after the sentence break chars
			bool needCapital = true;
			for (int i = 0; i < sb.Length; i++)
			{
				char ch = sb[i];
				if (char.IsLetter(ch))
				{
					if (needCapital)
					{
						needCapital = false;
						sb[i] = char.ToUpper(ch);
					}
				}
				else if (endSentenceChars.Contains(ch))
				{
					needCapital = true;
				}
			}

			return sb.ToString();    // Done
		}


		/// <summary>
		/// Case-sensitive prefix; errorMessage strips these six characters.
		/// </summary>
		public static bool isErrorResponse(string response) => response.StartsWith("error:");

		public static string errorMessage(string response, string cmd)
		{
			if (!isErrorResponse(response))
				throw new System.ApplicationException("Unexpected response to the command \"" + cmd + "\":\n" + response + "\n");

			return makeSentenceCase(response.Substring(6).Trim());
		}

		/// <summary>
		/// A question mark in the message is taken as the controller asking for confirmation.
		/// </summary>
		public static bool isConfirmation(string errorMessage) => errorMessage.Contains("?");
	}
}
