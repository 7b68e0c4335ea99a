using System;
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

		/// <summary>
		/// What the hardware test's connection holds, with the board's port handed in: PrintContext.create finds it
		/// through SetupAPI and opens the projector window, which need Windows.
		/// </summary>
		sealed class Context : iPrintContext
		{
			public Context(string port, iProfile profile)
			{
				this.profile = profile;
				this.port = new SolusPort(client, new UsbComPort(port, port, null));
			}
			public iPrintClient client { get; } = DispatchProxy.Create<iPrintClient, PrintTests.PrintClient>();
			public iProfile profile { get; }
			public iBeldelinPort port { get; }
			public MotorsController controller { get; } = new MotorsController();
			public iProjectWindow projector => null;
			public void Dispose() => port.Dispose();
		}

		[Fact]
		public async Task hardwareTestHomesAndJogsTheBoard()
		{
			var log = Path.GetTempFileName();
			var psi = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
			foreach (var a in new[] { Path.Combine(repo(), "stubs", "devices", "motorboard.py"), "--log", log, "--homing", "0" })
				psi.ArgumentList.Add(a);
			using var board = Process.Start(psi);
			var profile = builtin();
			profile.speed[eSpeedKey.homeLift] = profile.speed[eSpeedKey.manualUpZ] = 6000;
			using (var ctx = new Context(board.StandardOutput.ReadLine(), profile))
			{
				// actHome runs Controller.home; each jog button is a relative move of its mm at the manual speed.
				foreach (var cmd in Controller.home(profile))
					Assert.True(await cmd.exec(ctx));
				Assert.True(await new MoveRelCommand(eMoveAxis.X, 10 * 1000, eSpeedKey.manualUpZ, eCommandConfirmation.AskAndRetry).exec(ctx));
				Assert.True(await new MoveRelCommand(eMoveAxis.Z, -1 * 1000, eSpeedKey.manualUpZ, eCommandConfirmation.AskAndRetry).exec(ctx));
			}
			board.StandardInput.Close();
			board.WaitForExit();
			Assert.Equal(new[] { "$h", "G21", "G90", "G1 Z5 F6000", "G91", "G1 X10 F6000", "G1 Z-1 F6000" }, File.ReadAllLines(log));
			File.Delete(log);
		}

		static string repo([CallerFilePath] string src = null) => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(src), "..", ".."));

		[Fact]
		public void controlsHelpReadsItsText()
		{
			Assert.StartsWith("# Controls", new HelpControlsViewModel().markdownSource);
		}
	}
}
