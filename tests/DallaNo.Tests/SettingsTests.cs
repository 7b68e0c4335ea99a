using System;
using System.IO;
using DallaNo.Print;
using Xunit;

namespace DallaNo.Tests
{
	public class SettingsTests
	{
		static readonly string builtin = Path.Combine(ProfileExt.dirBuiltin(), "B9R-1-Cherry.xml");

		/// <summary>
		/// ProfileExt.save to path, or to a new folder. Its AppSettings.write stops at kernel32's GetTempFileName (none
		/// on Linux): there the file gets what write would have written.
		/// </summary>
		internal static string save(Profile p, string path = null)
		{
			path ??= Path.Combine(Directory.CreateTempSubdirectory().FullName, "Mine.xml");
			try { p.save(path); }
			catch (DllNotFoundException) when (!OperatingSystem.IsWindows())
			{
				using (var stm = File.Create(path))
					new XmlSerializerEx(typeof(Profile)).Serialize(stm, p);
			}
			return path;
		}

		[Fact]
		public void printProfileSavedAndLoadedBackGivesItsExposure()
		{
			var p = ProfileExt.load(builtin);
			p.misc.layerMicrons = 25;
			p.exposure.items[0].exposure = TimeSpan.FromSeconds(2.75);
			p.rel.Clear();	// saved as an empty element, the exposure after it still reads back
			iProfile back = ProfileExt.load(save(p));
			Assert.Empty(((Profile)back).rel);

			Settings.instance.printProfile.xyRes = ePrinterResolution.r25;
			Assert.Equal(TimeSpan.FromSeconds(2.75), back.exposure);
			Assert.Equal(TimeSpan.FromSeconds(30), back.exposureBottom);
			Assert.Equal(25, back.layerMicrons);
			// The cached item is looked up again when the XY resolution changes, and a missing pair throws.
			Settings.instance.printProfile.xyRes = ePrinterResolution.r42;
			Assert.Equal(TimeSpan.FromSeconds(4), back.exposure);
			((Profile)back).misc.layerMicrons = 30;
			Assert.Throws<ApplicationException>(() => back.exposure);
		}

		[Fact]
		public void loadProfileFallsBackToTheBuiltinDefault()
		{
			var pp = Settings.instance.printProfile;
			var p = ProfileExt.load(builtin);
			p.misc.bottomLayers = 7;
			pp.path = save(p);
			Settings.loadProfile();
			Assert.Equal(7, pp.profile.misc.bottomLayers);

			pp.path = Path.Combine(Path.GetTempPath(), "no-such-profile.xml");
			Settings.loadProfile();
			Assert.Equal(Path.GetFullPath(builtin), Path.GetFullPath(pp.path));
			Assert.Equal(3, pp.profile.misc.bottomLayers);
		}
	}
}
