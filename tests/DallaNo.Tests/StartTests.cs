using System.IO;
using Caliburn.Micro;
using DallaNo.Interop;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// These set IoC, as the Dialogs tests do: they run in that collection, alone.
	/// </summary>
	[Collection("Dialogs")]
	public class StartTests
	{
		[Fact]
		public void registerInstanceReplacesAnEarlierRegistration()
		{
			var boot = new AppBootstrapper();
			var later = new EventAggregator();
			// The constructor has registered an IEventAggregator already.
			boot.registerInstance<IEventAggregator>(later);
			Assert.Same(later, IoC.Get<IEventAggregator>());
		}

		[Fact]
		public async System.Threading.Tasks.Task probeSplash()
		{
			new AppBootstrapper();
			bool done = false;
			var splash = new DallaNo.ViewModels.SplashScreenViewModel(() => done = true);
			await ((IActivate)splash).ActivateAsync();
			Assert.Fail(splash.errorMessage);
			Assert.True(done);
		}

		/// <summary>
		/// SplashScreenViewModel.initializeStuff's steps that touch no WPF type, in its order. Its
		/// other steps (the overlays, the camera, the printer's window, the model config) can't load here.
		/// </summary>
		[Fact]
		public void splashStepsLoadTheEngineFromTheConfiguration()
		{
			new AppBootstrapper();
			Settings.loadProfile();
			Assert.NotNull(Settings.instance.printProfile.profile);
			iWELLEVIOApp app;
			using (var xml = XmlViewConfig.readStream())
			using (var stream = new StreamForRead(xml, true))
				app = api.createApplication(stream);
			AppBootstrapper.current.registerInstance(app);
			MiscUtils.loadBaseModelResource(app, "DallaNo.Data.base-block.stl.gz");
			Assert.Same(app, IoC.Get<iWELLEVIOApp>());
		}
	}
}
