using System.Reflection;
using DallaNo.Interop;
using DallaNo.Print.Project;
using DallaNo.ViewModels;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// These set IoC, as the Dialogs tests do: they run in that collection, alone.
	/// </summary>
	[Collection("Dialogs")]
	public class StartTests
	{
		/// <summary>
		/// SplashScreenViewModel.initializeStuff can't run here: its readConfig starts with the main window's overlays
		/// (PresentationCore), and Printer.initialize looks for the displays (WinForms). The test runs readConfig's
		/// other steps and the profile's load, then starts the engine on the shipped config.xml with the base block.
		/// </summary>
		[Fact]
		public void startLoadsTheShippedProjectorsProfileAndEngine()
		{
			new AppBootstrapper();	// reads config.xml
			var config = XmlConfig.instance;
			foreach (var (step, part) in new (string, object)[] {
				("initHardware", config.hardware), ("initViewController", config.viewController), ("initProjectors", config.projectors) })
				typeof(SplashScreenViewModel).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { part });
			Settings.loadProfile();
			Assert.Equal("Optoma HD37", ProjectorModels.name(ProjectorModels.defaultProjectorId));
			Assert.NotNull(Settings.instance.printProfile.profile);

			using (var xml = XmlViewConfig.readStream())
			using (var stream = new StreamForRead(xml, true))
				MiscUtils.loadBaseModelResource(api.createApplication(stream), "DallaNo.Data.base-block.stl.gz");
		}
	}
}
