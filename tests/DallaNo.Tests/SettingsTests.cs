using System;
using System.IO;
using DallaNo.Interop;
using DallaNo.Print;
using Xunit;

namespace DallaNo.Tests
{
	public class SettingsTests
	{
		static readonly string builtin = Path.Combine(ProfileExt.dirBuiltin(), "B9R-1-Cherry.xml");

		// ProfileExt.save and Settings.save write through AppSettings.write, whose GetTempFileName is kernel32's (none on
		// Linux): the tests write with the same serializer and stop short of the file swap.
		static string saveProfile(Profile p)
		{
			string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Mine.xml");
			using (var stm = File.Create(path))
				new XmlSerializerEx(typeof(Profile)).Serialize(stm, p);
			return path;
		}

		[Fact]
		public void PrintProfileSavedAndLoadedBackGivesItsExposure()
		{
			var p = ProfileExt.load(builtin);
			p.misc.layerMicrons = 25;
			p.exposure.items[0].exposure = TimeSpan.FromSeconds(2.75);
			iProfile back = ProfileExt.load(saveProfile(p));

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
		public void PreferencesWrittenAndReadBack()
		{
			var s = new Settings();
			s.printProfile.path = builtin;
			s.printProfile.xyRes = ePrinterResolution.r25;
			s.printProfile.profile = ProfileExt.load(builtin);
			s.projectorId = "optoma";
			s.miscellaneous.disableProjectorWindow = true;
			s.scaleAdjustments.z = 1.02;
			s.displays = new Settings.Displays { main = "A", projector = "B" };
			s.supports.downViewStyle = Settings.eSupportDownViewStyle.TipsTranslucent;
			var dp = DistortionParams.disabledParams;
			dp.p4.X = 0.4f;
			s.distortions.Add(new Utils.Distortion(dp, ePrinterResolution.r25, "optoma"));

			var stm = new MemoryStream();
			Settings.serializer.Serialize(stm, s);
			stm.Position = 0;
			var back = (Settings)Settings.serializer.Deserialize(stm);

			Assert.Equal(builtin, back.printProfile.path);
			Assert.Equal(ePrinterResolution.r25, back.printProfile.xyRes);
			Assert.Null(back.printProfile.profile);
			Assert.Equal("optoma", back.projectorId);
			Assert.True(back.miscellaneous.disableProjectorWindow);
			Assert.Equal(1.02, back.scaleAdjustments.z);
			Assert.Equal("B", back.displays.projector);
			Assert.Equal(Settings.eSupportDownViewStyle.TipsTranslucent, back.supports.downViewStyle);
			Assert.Null(back.customBuildAreaSize);
			Assert.Equal(ePrinterResolution.r25, back.distortions[0].xyRes);
			Assert.Equal(dp, back.distortions[0].toParams());
		}

		[Fact]
		public void LoadProfileFallsBackToTheBuiltinDefault()
		{
			var pp = Settings.instance.printProfile;
			var p = ProfileExt.load(builtin);
			p.misc.bottomLayers = 7;
			pp.path = saveProfile(p);
			Settings.loadProfile();
			Assert.Equal(7, pp.profile.misc.bottomLayers);

			pp.path = Path.Combine(Path.GetTempPath(), "no-such-profile.xml");
			Settings.loadProfile();
			Assert.Equal(Path.GetFullPath(builtin), Path.GetFullPath(pp.path));
			Assert.Equal(3, pp.profile.misc.bottomLayers);
		}
	}
}
