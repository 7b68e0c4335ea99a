using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DallaNo.Interop;
using DallaNo.Print;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.Print.Project;
using DallaNo.ViewModels;
using Microsoft.Xna.Framework;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// The dialogs' view models hold WPF types (Visibility, brushes, DispatcherTimer, MessageBox), which can't load
	/// here: each test goes through the non-WPF part that its dialog's job rests on.
	/// </summary>
	public class DialogsTests
	{
		// BaseCommand's confirm returns WPF's MessageBoxResult: PrintTests makes it loadable.
		static DialogsTests() => RuntimeHelpers.RunClassConstructor(typeof(PrintTests).TypeHandle);

		// Profile saves go through AppSettings.write, whose GetTempFileName is kernel32's (none on Linux): written
		// here with the same serializer.
		static void write(Profile p, string path)
		{
			using (var stm = File.Create(path))
				new XmlSerializerEx(typeof(Profile)).Serialize(stm, p);
		}

		static Profile builtin() => ProfileExt.load(Path.Combine(ProfileExt.dirBuiltin(), "B9R-1-Cherry.xml"));

		[Fact]
		public void newProfileCreatedEditedAppliedAndDeleted()
		{
			Settings.loadProfile();
			var profiles = new ObservableCollection<ProfileItemVM>(ProfilesIO.all());
			var original = profiles.findDefaultBuiltin();

			// New: the name must be one not in the list, case aside.
			var popup = new ProfileNewPopupViewModel(profiles);
			popup.profileName = original.displayName.ToUpperInvariant();
			Assert.False(popup.CanOK);
			popup.profileName = "Mine: 6.5 mm";
			Assert.True(popup.CanOK);

			// Created from the default built-in, edited (the editor's lift distance and speed) and applied.
			original.ensureLoaded();
			var p = new Profile(original.profile);
			p.rel[eRelKey.printZ] = 6500;
			p.speed[eSpeedKey.printUpZ] = 90;
			var path = Path.Combine(AppSettings.dirUserProfiles(), SafeFileNames.file(popup.profileName) + ".xml");
			// Applying a built-in writes a copy under its name in the user folder.
			var modified = Path.Combine(AppSettings.dirUserProfiles(), SafeFileNames.file(original.displayName) + ".xml");
			write(p, path);
			write(new Profile(original.profile), modified);
			try
			{
				var all = ProfilesIO.all().ToArray();
				var mine = all.Single(i => i.path == path);
				Assert.Equal((eProfileKind.User, "Mine: 6.5 mm"), (mine.kind, mine.displayName));
				mine.ensureLoaded();
				Assert.Equal((6500, 90), (mine.profile.rel[eRelKey.printZ], mine.profile.speed[eSpeedKey.printUpZ]));

				var pair = all.Single(i => i.displayName == original.displayName);
				Assert.Equal((eProfileKind.BuiltinModified, modified, original.path), (pair.kind, pair.path, pair.original.path));
				Assert.Same(pair.original, all.findDefaultBuiltin());
			}
			finally
			{
				File.Delete(path);
				File.Delete(modified);
			}
			// Deleted; and the built-in, its copy deleted (Reset), is a built-in again.
			var after = ProfilesIO.all().ToArray();
			Assert.DoesNotContain(after, i => i.path == path);
			Assert.Equal(eProfileKind.Builtin, after.Single(i => i.path == original.path).kind);
		}

		[Fact]
		public void exposureRowAddedAndLookedUp()
		{
			// The editor's table over the profile's exposures, as Profile3EditorViewModel.EditExposure opens it.
			var profile = builtin();
			var exposure = profile.exposure.items.ToDictionary(i => i.getKey());
			var editor = new ExposureViewModel(exposure);
			editor.Add();
			editor.rows.Last().layerThickness = 35;
			editor.OK();
			profile.exposure.items = exposure.Values.ToArray();

			// The new row's defaults, looked up for its thickness at the selected resolution.
			profile.misc.layerMicrons = 35;
			Settings.instance.printProfile.xyRes = ePrinterResolution.r42;
			iProfile p = profile;
			Assert.Equal((TimeSpan.FromSeconds(3.8), TimeSpan.FromSeconds(28)), (p.exposure, p.exposureBottom));
		}

		[Fact]
		public void machineProfileEditorOpensOnTheBuiltin()
		{
			// Edit ▸ Machine profile…: ProfileViewModel's entries, less their WPF view and the file save (AppSettings.write).
			var profile = builtin();
			var entries = (List<ProfileEntryVM>)typeof(ProfileViewModel).GetMethod("constructAllSettings", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { profile });
			var footer = entries.Single(e => e.group == "Absolute moves, mm" && e.label == "Z move at the end of the printing");
			Assert.Equal(90, footer.value);
			footer.value = 80.5;
			entries.ForEach(e => e.save());
			Assert.Equal(80500, profile.abs[eAbsKey.footerZ]);
		}

		[Fact]
		public void distortionExportedAndImported()
		{
			var dp = DistortionParams.disabledParams;
			dp.p4 = new Vector2(0.52f, 0.47f);
			var d = new Utils.Distortion(dp, ePrinterResolution.r25, "optoma");

			// As Distort2ViewModel.btnExport and btnImport, less the file dialogs.
			var path = Path.GetTempFileName();
			try
			{
				using (var s = File.Create(path))
					new XmlSerializerEx(d.GetType()).Serialize(s, d);
				using (var s = File.OpenRead(path))
					Assert.Equal(dp, ((Utils.Distortion)new XmlSerializerEx(typeof(Utils.Distortion)).Deserialize(s)).toParams());
			}
			finally { File.Delete(path); }
		}

		[Fact]
		public async Task hardwareTestHomesAndJogsTheBoard()
		{
			using var board = new PrintTests.Device("motorboard.py", "--homing", "0");
			var profile = PrintTests.loadProfile();
			Settings.instance.printProfile.profile = profile;
			// Connecting finds the board through SetupAPI and opens the projector window, which need Windows: the
			// screen (whose log needs WPF brushes, left out) is handed the connection PrintContext.create makes.
			var vm = (HardwareTestViewModel)RuntimeHelpers.GetUninitializedObject(typeof(HardwareTestViewModel));
			typeof(HardwareTestViewModel).GetField("m_context", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(vm, PrintTests.context(board.port, profile));

			foreach (var act in new Action[] { vm.actHome, new HardwareTestViewModel.ManualAxisVM(vm, eMoveAxis.X).plus10,
				new HardwareTestViewModel.ManualAxisVM(vm, eMoveAxis.Z).minus1 })
			{
				act();
				for (int i = 0; i < 500 && vm.visualState == HardwareTestViewModel.eVisualState.Busy; i++)
					await Task.Delay(10);
			}
			Assert.Equal(new[] { "$h", "G21", "G90", "G1 Z5 F30000", "G91", "G1 X10 F30000", "G1 Z-1 F30000" }, board.lines);
		}

		[Fact]
		public void controlsHelpReadsItsText()
		{
			Assert.StartsWith("# Controls", new HelpControlsViewModel().markdownSource);
		}
	}
}
