using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DallaNo.Print;
using DallaNo.Print.Commands;
using DallaNo.ViewModels;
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

		static Profile builtin() => ProfileExt.load(Path.Combine(ProfileExt.dirBuiltin(), "B9R-1-Cherry.xml"));

		/// <summary>
		/// Profile3ViewModel (NewProfile, Apply, DeleteProfile, Reset) can't load here: its editor base holds WPF's
		/// Visibility. The test names a new profile in the popup, saves it and a copy of the default built-in where
		/// Apply saves them, and reads the list that the dialog shows.
		/// </summary>
		[Fact]
		public void newProfileAndAppliedBuiltinAreListed()
		{
			Settings.loadProfile();
			var profiles = new ObservableCollection<ProfileItemVM>(ProfilesIO.all());
			var original = profiles.findDefaultBuiltin();
			// The name must be one not in the list, case aside.
			var popup = new ProfileNewPopupViewModel(profiles) { profileName = original.displayName.ToUpperInvariant() };
			Assert.False(popup.CanOK);
			popup.profileName = "Mine: 6.5 mm";
			Assert.True(popup.CanOK);

			original.ensureLoaded();
			original.profile.misc.extraExposureAppliesToBodies = true;
			var mine = new Profile(original.profile);
			mine.rel[eRelKey.printZ] = 6500;
			var paths = new[] { popup.profileName, original.displayName }
				.Select(n => Path.Combine(AppSettings.dirUserProfiles(), SafeFileNames.file(n) + ".xml")).ToArray();
			SettingsTests.save(mine, paths[0]);
			SettingsTests.save(new Profile(original.profile), paths[1]);
			try
			{
				var all = ProfilesIO.all().ToArray();
				var listed = all.Single(i => i.path == paths[0]);
				listed.ensureLoaded();
				Assert.Equal((eProfileKind.User, "Mine: 6.5 mm", 6500, true),
					(listed.kind, listed.displayName, listed.profile.rel[eRelKey.printZ], listed.profile.misc.extraExposureAppliesToBodies));
				// The applied built-in is listed once, as modified, and the default is still its original.
				var copy = all.Single(i => i.displayName == original.displayName);
				Assert.Equal((eProfileKind.BuiltinModified, paths[1], original.path), (copy.kind, copy.path, copy.original.path));
				Assert.Same(copy.original, all.findDefaultBuiltin());
			}
			finally { Array.ForEach(paths, File.Delete); }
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
			editor.rows.Single(r => r.layerThickness == 25).layerThickness = 30;
			editor.OK();
			profile.exposure.items = exposure.Values.ToArray();
			// The edited row's cells move to its new thickness.
			Assert.Equal(new[] { 30, 35, 50 }, exposure.Keys.Select(k => k.Item1).Distinct().OrderBy(z => z));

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

		/// <summary>
		/// LicenseViewModel.OK with a blank e-mail, then with a key, which the verifier refuses (stubs/licence refuses
		/// every key). Each refusal stops at its message box, whose owner MiscUtils.findWindow looks up through WPF's
		/// Application, before the dialog could close; the status stays NotLicensed.
		/// </summary>
		[Fact]
		public void refusedLicenceLeavesTheDialogOpenAndTheProgramUnlicensed()
		{
			var vm = new LicenseViewModel { license = "KEY" };
			foreach (var user in new[] { " ", "me@example.com" })
			{
				vm.user = user;
				Assert.Throws<TypeLoadException>(vm.OK);
			}
			Assert.Equal(eLicenseStatus.NotLicensed, Registration.licenseStatus);
		}

		[Fact]
		public void controlsHelpReadsItsText()
		{
			Assert.StartsWith("# Controls", new HelpControlsViewModel().markdownSource);
		}
	}
}
