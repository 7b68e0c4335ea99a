/*
 * Keeps the program's values in one subkey: write opens or creates it under either hive, while
 * readDWord and writeDWord use only the current user's.
 */
using Microsoft.Win32;

namespace DallaNo
{
	/// <summary>
	/// The program's own values, under Software\DallaNo.
	/// </summary>
	static class Registry
	{
		const string subKey = @"Software\DallaNo";

		public static RegistryKey write(eRegKey root)
		{
			var hive = root == eRegKey.HKLM ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
			return hive.CreateSubKey(subKey);
		}

		public static int? readDWord(string name)
		{
			// A missing key or value, or one stored as something other than a DWord, gives null.
			using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey))
				return key?.GetValue(name) as int?;
		}

		public static void writeDWord(string name, int value)
		{
			using (var key = write(eRegKey.HKCU))
				key.SetValue(name, value, RegistryValueKind.DWord);
		}
	}
}
