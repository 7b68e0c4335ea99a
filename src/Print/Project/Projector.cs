/*
 * Owns the single projector output. It picks the projector display, either by the saved name or as
 * the rightmost non-primary screen, and runs a ProjectThread on it. When Windows reports a display
 * change that loses that screen, it shuts the thread down. The thread reference is shared between
 * UI calls and the asynchronous display-change handler. It is read and swapped through
 * Interlocked.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using xmlconf=DallaNo.XmlConfig;
using DallaNo.Interop;
using System.Drawing;

namespace DallaNo.Print.Project
{
	internal static class Projector
	{
		static volatile Screen s_screen;
		static ProjectThread s_projector;
		/// <summary>
		/// These delays add up to 2 s. The display is re-checked after each one, and the first
		/// failed check shuts the projector down.
		/// </summary>
		static readonly TimeSpan[] s_tsDisplaySettingDelays = new TimeSpan[]
		{
			TimeSpan.FromMilliseconds(20),
			TimeSpan.FromMilliseconds(30),
			TimeSpan.FromMilliseconds(40),
			TimeSpan.FromMilliseconds(60),
			TimeSpan.FromMilliseconds(100),
			TimeSpan.FromMilliseconds(250),
			TimeSpan.FromMilliseconds(500),
			TimeSpan.FromSeconds(1),
		};


		/// <summary>
		/// A compare-exchange of null with null never changes the field, so it works as an atomic
		/// read.
		/// </summary>
		static ProjectThread getThread() => Interlocked.CompareExchange(ref s_projector, null, null);

		static Projector()
		{
			// The subscription happens once, when the class is first used.
			ClipboardMonitor.OnDisplayChange += displaySettingsChanged;
		}

		static async void displaySettingsChanged()
		{
			Logger.Info("WM_DISPLAYCHANGE received");

			if (null == s_projector)
				return;

			// The projector survives only if all eight checks pass.
			foreach (var ts in s_tsDisplaySettingDelays)
			{
				await Task.Delay(ts);
				if (verifyStillOK())
					continue;

				terminate();
				return;
			}

			Logger.Info("WM_DISPLAYCHANGE: projector is not affected");
		}


		static bool verifyStillOK()
		{
			// check the projector screen is still present
			var all = Screen.AllScreens;
			if (all.Length < 2)
			{
				Logger.Error("The projector isn't OK: Windows reports only one display is present.");
				return false;
			}

			var pt = getThread();
			if (null == pt)
			{
				Logger.Error("The projector thread isn't running.");
				return false;
			}

			var names = new MonitorNames();
			return all.Any(scr =>
			{
				// A screen with a resolved friendly name is compared by that name. Any other
				// screen is compared by its device name.
				if (!names.tryGetName(scr.DeviceName, out var displayName))
					return pt.displayId == scr.DeviceName;
				else
					return pt.displayName == displayName;
			});
		}


		static void logScreenRectangles(Screen[] all, MonitorNames names)
		{
			var sb = new StringBuilder();
			foreach (var scr in all)
			{
				var bounds = scr.Bounds;
				sb.AppendFormat("\r\n[{0}, {1}] - [{2}, {3}], {4}×{5}: \"{6}\"",
					bounds.Left, bounds.Top, bounds.Right, bounds.Bottom,
					bounds.Width, bounds.Height, names[scr.DeviceName]);
			}

			Logger.Debug("Found {0}:{1}", MiscUtils.pluralString(all.Length, "monitor"), sb.ToString());
		}



		public static bool initialize(iPrintClient client)
		{
			// Calling this again while the window runs does nothing and reports success.
			if (isRunning())
				return true;

			ProjectorResolution.initialize();
			s_screen = null;

			Screen[] all = Screen.AllScreens;
			if (all.Length < 2)
			{
				client.logMessage(eLogLevel.Error, "Projector initialization failed: Windows only reports a single display.");
				return false;
			}

			var names = new MonitorNames();
			logScreenRectangles(all, names);

			// If the preference file contains display name, use it regardless the number of displays
			// attached to the system
			string config = Settings.instance.displays?.projector;
			if (null != config)
			{
				// The saved name must equal a screen's friendly name exactly. Otherwise
				// initialization fails, even if other displays are present.
				s_screen = all.FirstOrDefault(scr => names[scr.DeviceName] == config);
				if (null == s_screen)
				{
					client.logMessage(eLogLevel.Error, "Projector initialization failed: preference say \"" + config + "\" but it's not connected.");
					return false;
				}
			}
			else
			{
				// Using the rightmost secondary display as the projector one
				if (all.Length > 2)
					client.Warning("More than 2 displays: using rightmost secondary one");

				// Sorts by Left + Top, largest first. Example: screens at (1920,0) and (-1280,0)
				// give 1920 and -1280, so the first is chosen.
				s_screen = all.Where(scr => !scr.Primary)
					.OrderByDescending(scr => scr.Bounds.Left + scr.Bounds.Top)
					.First();
			}

			// Success: remeber the projector
			string displayName = names[s_screen.DeviceName];
			client.Info("Selected the projector: \"{0}\"", displayName);
			s_projector = new ProjectThread(s_screen, displayName);

			return true;
		}


		public static void terminate()
		{
			// The exchange lets only one caller get the thread and dispose it. Later calls see
			// null and return.
			var ct = Interlocked.Exchange(ref s_projector, null);
			if (null == ct)
				return;


			Logger.Info("Shutting down the projector");
			ct.Dispose();
		}



		public static Project.iProjector instance => getThread();
		/// <summary>
		/// True only when the thread exists and it reports a window.
		/// </summary>
		public static bool isRunning() => (null != getThread()?.window);
		public static Size? projectorMonitorSize => s_screen?.Bounds.Size;
	}
}
