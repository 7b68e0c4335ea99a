/*
 * Runs AppBootstrapper's start after WPF startup, and stops ClipboardMonitor before the base exit
 * handling.
 */
using System.Windows;

namespace DallaNo
{
	public partial class App: Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			new AppBootstrapper().start();
		}

		protected override void OnExit(ExitEventArgs e)
		{
			ClipboardMonitor.Stop();
			base.OnExit(e);
		}
	}
}
