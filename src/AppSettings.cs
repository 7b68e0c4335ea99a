/*
 * Resolves per-user settings paths under the local application data folder, in a subfolder named
 * by CommandLine.profileDirectory, and creates folders on demand. write sends content to a temp
 * file in the target's directory, then replaces the target with it or moves it into place,
 * retrying on failure, so the old file stays intact until the new one is complete. read opens the
 * target directly. Both hold a named mutex, so any process that opens the same name also waits.
 * readLines and writeLines are Stream extensions for line-based files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DallaNo
{
	static class AppSettings
	{
		/// <summary>
		/// Not owned when created; it is acquired and released only inside read and write.
		/// </summary>
		static readonly Mutex s_mutex = CreateMutex();
		static Mutex CreateMutex( ) {
			return new Mutex(false, @"{5f21d2f8-f888-4903-9b78-88dafddf0df2}");
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern uint GetTempFileName(string lpPathName, string lpPrefixString, uint uUnique, [Out] StringBuilder lpTempFileName);

		static string appDataFolder { get { return CommandLine.profileDirectory; } }

		/// <summary>
		/// Every path getter calls this, so each lookup checks, and may create, both the base
		/// folder and the profile subfolder.
		/// </summary>
		static string appData( Environment.SpecialFolder sf = Environment.SpecialFolder.LocalApplicationData )
		{
			var appData = Environment.GetFolderPath(sf);
			if (!Directory.Exists(appData))
				Directory.CreateDirectory(appData);
			var appDataPath = Path.Combine(appData, appDataFolder);
			if (!Directory.Exists(appDataPath))
				Directory.CreateDirectory(appDataPath);
			return appDataPath;
		}

		public static string appDataFile( string relative )
		{
			return Path.Combine(appData(), relative);
		}
		static string appDataDir( string relative, bool create=true )
		{
			var path = appDataFile(relative);
			if (create && !Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path;
		}
		/// <summary>
		/// Returns null when the folder is absent, so callers must check before using the result.
		/// </summary>
		public static string crashDumpsDir()
		{
			var path = appDataDir("CrashDumps", false);
			if (!Directory.Exists(path))
				return null;
			return path;
		}
		public static string recentFiles() { return appDataFile("RecentFiles.txt"); }
		public static string recentScenes() { return appDataFile("RecentScenes.txt"); }
		public static string prefs() { return appDataFile("Preferences.xml"); }
		public static string autosave() { return appDataFile("Autosave.solus"); }
		public static string dirUserProfiles() { return appDataDir("Profiles"); }
		public static string fileSplashImage { get { return appDataFile("splashScreenImage.jpg"); } }

		public static string fileProfilesUpdate { get { return appDataFile("profile-update.zip"); } }
		public static string dirProfileUpdates( bool create = true ) { return appDataDir("ProfileUpdates", create); }
		public static string supports() { return appDataFile("Supports.xml"); }

		/// <summary>
		/// With unique 0 the API creates an empty, uniquely named file in basePath and returns its
		/// name; a zero result is thrown as a Win32Exception built from the last error.
		/// </summary>
		private static string GetTempFileName( string prefix, uint unique, string basePath )
		{
			const int MAX_PATH = 260;
			var sb = new StringBuilder(MAX_PATH);
			if (0 == GetTempFileName(basePath, prefix, unique, sb))
				throw new Win32Exception();
			return sb.ToString();
		}

		/// <summary>
		/// Six waits, 350 ms in total, separate seven attempts; the seventh attempt comes after the
		/// loop.
		/// </summary>
		private static readonly TimeSpan[] tsRetries = new TimeSpan[] {
			TimeSpan.FromMilliseconds(10),
			TimeSpan.FromMilliseconds(15),
			TimeSpan.FromMilliseconds(25),
			TimeSpan.FromMilliseconds(50),
			TimeSpan.FromMilliseconds(100),
			TimeSpan.FromMilliseconds(150)
		};

		private static void replaceWithRetry( string temp, string dest )
		{
			// Windows could be locking the temp, and then the target file, before it is finally available for our usage when it comes to moving/replacing, so use a retry loop.
			foreach (var wait in tsRetries ) { try {
					// File.Replace requires an existing destination and File.Move requires none;
					// passing null keeps no backup copy.
					if (File.Exists(dest))
						File.Replace(temp, dest, null);
					else
						File.Move(temp, dest);
					return;
				} catch( Exception ex ) { 
					Logger.logWarning(ex, "Unable to replace "+temp+" with "+dest+", retrying.."); }

				Thread.Sleep(wait);
			}

			// This final attempt has no try, so its exception reaches write, which then deletes
			// the temp file.
			if (File.Exists(dest))
				File.Replace(temp, dest, null);
			else
				File.Move(temp, dest);
		}

		/// <summary>
		/// The target is replaced only after actWrite returns, so an exception in actWrite leaves
		/// the existing file unchanged.
		/// </summary>
		public static void write( string p, Action<Stream> actWrite )
		{
			s_mutex.WaitOne();
			try 
			{
				var dir = Path.GetDirectoryName(p);
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);

				string temp = GetTempFileName("tmp", 0, dir); // note: this creates the file on disk, so we have to overwrite it below
				try
				{
					using (var stm = new FileStream(temp, FileMode.Create, FileAccess.Write)) {
						actWrite(stm);
						stm.Flush();
						stm.Close();
					}

					replaceWithRetry(temp, p);
				}
				catch
				{
					// A failed write or replace leaves no temp file behind.
					File.Delete(temp);
					throw;
				}
			}
			finally { s_mutex.ReleaseMutex(); }
		}

		/// <summary>
		/// Returns false for a missing file or for any exception, which is logged. The stream
		/// closes when actRead returns, so lazy readers such as readLines must be fully enumerated
		/// inside actRead.
		/// </summary>
		public static bool read( string p, Action<Stream> actRead )
		{
			s_mutex.WaitOne();
			try
			{
				if (!File.Exists(p))
					return false;
				using (var stm = new FileStream(p, FileMode.Open, FileAccess.Read))
				{
					actRead(stm);
				}
				return true;
			}
			catch (Exception e) { Logger.logWarning(e, "Error reading the settings file " + Path.GetFileName(p)); return false; }
			finally { s_mutex.ReleaseMutex(); }
		}

		/// <summary>
		/// Lazy: nothing is read until enumeration starts. Empty lines are skipped, and disposing
		/// the reader also closes stm.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<string> readLines( this Stream stm )
		{
			using (var sr = new StreamReader(stm, Encoding.UTF8)) {
				for (;;){
					var line = sr.ReadLine();
					if (line == null)
						break;
					if (line.Length == 0)
						continue;
					yield return line;
				}
			}
		}
		/// <summary>
		/// The last argument keeps stm open after the writer is disposed, so the caller still owns
		/// and closes it.
		/// </summary>
		public static void writeLines( this Stream stm, System.Collections.Generic.IEnumerable<string> lines )
		{
			// https://msdn.microsoft.com/en-us/library/9ekh75fe.aspx
			using (var sw = new StreamWriter(stm, Encoding.UTF8, 2048, true))
			{
				foreach (var v in lines)
					sw.WriteLine(v);
				sw.Flush();
			}
		}
	}
}
