using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.Print.Project;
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

		/// <summary>
		/// SplashScreenViewModel.initializeStuff's steps that touch no WPF type, in its order. The others
		/// (the overlays, the camera, the printer's window, the model config's Vector3D) can't load here, so
		/// neither can initializeStuff itself.
		/// </summary>
		[Fact]
		public void splashStepsLoadTheEngineFromTheConfiguration()
		{
			new AppBootstrapper();
			var config = XmlConfig.instance;
			MotorsController.setConfig(config.hardware);
			ProjectorModels.init(config.projectors.projectors);
			ProjectCommand.setPostExposureDelay(config.projectors.msPostExposureDelay);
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
