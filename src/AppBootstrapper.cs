using System.Windows;
using Caliburn.Micro;
using DallaNo.ViewModels;

namespace DallaNo
{
	/// <summary>
	/// Reads the configuration and holds the container behind IoC; start shows the splash, the
	/// licence gate and the main window.
	/// </summary>
	class AppBootstrapper
	{
		public static AppBootstrapper current { get; private set; }

		readonly SimpleContainer m_container = new SimpleContainer();

		public AppBootstrapper()
		{
			current = this;
			XmlConfig.read();
			IoC.GetInstance = m_container.GetInstance;
			registerInstance<IEventAggregator>(new EventAggregator());
		}

		/// <summary>
		/// Registering a type again replaces the earlier instance.
		/// </summary>
		public void registerInstance<T>(T instance)
		{
			m_container.UnregisterHandler<T>();
			m_container.Instance(instance);
		}

		/// <summary>
		/// The view models of the main window need the engine and the settings, so they are made
		/// once the splash has loaded them. The program ends when the splash fails or no licence is
		/// entered.
		/// </summary>
		public void start()
		{
			PlatformProvider.Current = new WpfPlatformProvider();
			var wm = new WindowManager();
			registerInstance<IWindowManager>(wm);
			bool ok = wm.ShowDialog(new SplashScreenViewModel(() => {
				registerInstance(new LeftToolbarVM());
				registerInstance(new MainWindowViewModel());
			})) == true;
			while (ok && Registration.licenseStatus == eLicenseStatus.NotLicensed)
				ok = wm.ShowDialog(new LicenseViewModel()) == true;
			if (!ok)
			{
				Application.Current.Shutdown();
				return;
			}
			// Its view makes itself the main window, whose closing ends the program.
			wm.ShowWindow(IoC.Get<MainWindowViewModel>());
		}
	}
}
