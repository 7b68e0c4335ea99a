using System;
using System.IO;
using System.Linq;

namespace DallaNo
{
	/// <summary>
	/// The program's arguments: "-developer" (or "/developer") turns developer mode on, the others
	/// are files to open.
	/// </summary>
	static class CommandLine
	{
		static readonly string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();

		static bool isOption(string a) { return a.StartsWith("-") || a.StartsWith("/"); }

		public static readonly bool developer = args.Any(a => isOption(a) && MiscUtils.isEqual(a.TrimStart('-', '/'), "developer"));

		/// <summary>
		/// Null when no file was given.
		/// </summary>
		public static readonly string[] files = filesIn(args);

		/// <summary>
		/// The names that are not options, a relative one taken from the current folder.
		/// </summary>
		internal static string[] filesIn(string[] names) =>
			names.Where(a => !isOption(a)).Select(a => Path.Combine(Environment.CurrentDirectory, a)).ToArray() is var f && f.Length > 0 ? f : null;

		public static readonly string profileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaNo");
	}
}
