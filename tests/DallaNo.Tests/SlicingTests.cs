using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using DallaNo.Interop;
using DallaNo.Print;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.ViewModels;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// Slicing and printing as the print wizard joins them, with the engine and motor board stand-ins.
	/// The views, the projector window and the taskbar (which every ProgressViewModel, so the slicing
	/// and print dialogs, touches) need WPF, which doesn't run here: the tests take the wizard's
	/// WPF-free pages and the PrintContext the wizard prints through.
	/// </summary>
	[Collection("Dialogs")]
	public class SlicingTests
	{
		// BaseCommand names WPF's MessageBoxResult: PrintTests makes it loadable.
		static SlicingTests() => RuntimeHelpers.RunClassConstructor(typeof(PrintTests).TypeHandle);

		/// <summary>
		/// The motor board stand-in on a pseudo-terminal; lines are those it received.
		/// </summary>
		sealed class Board : IDisposable
		{
			readonly Process process;
			readonly string log = Path.GetTempFileName();
			public readonly string port;

			public Board([CallerFilePath] string src = null)
			{
				var psi = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
				foreach (var a in new[] { Path.Combine(Path.GetDirectoryName(src), "..", "..", "stubs", "devices", "motorboard.py"), "--log", log, "--homing", "0.05" })
					psi.ArgumentList.Add(a);
				process = Process.Start(psi);
				port = process.StandardOutput.ReadLine();
			}

			public string[] lines => File.ReadAllLines(log);

			public void Dispose()
			{
				process.StandardInput.Close();
				process.WaitForExit(5000);
				File.Delete(log);
			}
		}

		/// <summary>
		/// The print context of a wizard made as WizardViewModel.start makes it, short of its slicing.
		/// The context's constructor finds the ports through SetupAPI and PrintContext.create opens the
		/// projector window: here it holds the wizard as its client, the board's port, a motors
		/// controller and a profile of fast moves whose pause lift goes to 10 mm.
		/// </summary>
		static PrintContext wizardContext(string port)
		{
			var vm = (WizardViewModel)Activator.CreateInstance(typeof(WizardViewModel), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null);
			var profile = ProfileExt.load(Path.Combine(ProfileExt.dirBuiltin(), "B9R-1-Cherry.xml"));
			foreach (var k in profile.speed.Keys.ToList())
				profile.speed[k] = 60000;
			profile.abs[eAbsKey.manualUpZ] = 10000;
			var context = (PrintContext)RuntimeHelpers.GetUninitializedObject(typeof(PrintContext));
			var fields = new Dictionary<string, object> { ["m_client"] = vm, ["m_port"] = new SolusPort(vm, new UsbComPort(port, port, null)),
				["m_controller"] = new MotorsController(), ["m_profile"] = profile };
			foreach (var f in fields)
				typeof(PrintContext).GetField(f.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(context, f.Value);
			return context;
		}

		[Fact]
		public async Task slicingPageEndsWithTheSlicingOrOnCancel()
		{
			// A tetrahedron 10 mm tall standing on the build plate, at -40 mm, sliced as WizardViewModel.start slices.
			Settings.loadProfile();
			DallaNo.Print.Project.ProjectorModels.init(XmlConfig.instance.projectors.projectors);
			var app = api.createApplication(new StreamForRead(new MemoryStream(Encoding.UTF8.GetBytes(
				"<config><model-config workArea=\"80 45 80\" slicing=\"1920 1080\" supports=\"960 540\"/></config>"))));
			var stl = Path.Combine(Directory.CreateTempSubdirectory().FullName, "part.stl");
			var v = new[] { "0 0 -40", "10 0 -40", "0 20 -40", "0 0 -30" };
			var sb = new StringBuilder("solid part\n");
			foreach (var f in new[] { (0, 2, 1), (0, 1, 3), (1, 2, 3), (0, 3, 2) })
				sb.Append($"facet normal 0 0 0\nouter loop\nvertex {v[f.Item1]}\nvertex {v[f.Item2]}\nvertex {v[f.Item3]}\nendloop\nendfacet\n");
			File.WriteAllText(stl, sb.Append("endsolid part\n").ToString());
			var view = app.createRenderView(IntPtr.Zero);
			view.AddModel(api.loadModel(app, stl, _ => { }));
			app.getModelConfig(out ModelConfig cfg);
			var slicing = new LongTask();
			new RenderView(view).StartSlicing(cfg.asInterface().getResolution(false), (byte)Settings.instance.antiAliasing, slicing);

			var page = new WizardSlicingViewModel(slicing.Task);
			Assert.True(await page.PageTask);
			var layers = new Layers(await slicing.Task as iLayers);
			Assert.Equal(10000 / Settings.instance.layerMicrons, layers.getLayersCount());

			// Cancelled while slicing goes on, the page ends the wizard.
			page = new WizardSlicingViewModel(new TaskCompletionSource().Task);
			page.Cancel();
			Assert.False(await page.PageTask);
		}

		/// <summary>
		/// The wizard's pages (WizardViewModel.wizzardPages) repeat Home and RunHome until the
		/// controller is homed; the preview page they go on to holds WPF's Thickness, so the pages
		/// can't be walked here. RunHome's PageTask, Printer.homeAsync, runs the homing on the
		/// projector window's thread.
		/// </summary>
		[Fact]
		public async Task wizardHomingReachesTheBoard()
		{
			using var board = new Board();
			using var context = wizardContext(board.port);
			Assert.False(context.controller.homingCycleComplete);

			Assert.True(await context.run(Controller.home(context.profile)));
			Assert.Equal(new[] { "$h", "G21", "G90", "G1 Z5 F60000" }, board.lines);
			Assert.True(context.controller.homingCycleComplete);
		}

		[Fact]
		public async Task printIsPausedResumedAndStoppedThroughIpc()
		{
			using var board = new Board();
			using var context = wizardContext(board.port);
			var ipc = (IPC)context.client.ipc;
			Assert.True(await context.run(Controller.home(context.profile)));

			// Pause (the printing page's Continue): after the move under way the arm goes up, and
			// pause returns. A manual raise, then resume goes back to X 0, Z 5 and on to the next move.
			var paused = ipc.pause();
			var print = context.run(Controller.header(context.profile));
			await paused;
			Assert.True(await ipc.manualCommand(new MoveAbsCommand(eMoveAxis.Z, 15000, eSpeedKey.manualUpZ)));
			ipc.resume();
			Assert.True(await print);

			// Stop (Cancel): the arm goes up after the move under way, and the print ends there.
			var stopped = ipc.stop();
			Assert.False(await context.run(Controller.header(context.profile)));
			await stopped;

			Assert.Equal(new[] { "G1 X0 F60000", "G1 Z10 F60000", "G1 Z15 F60000", "G1 X0 F60000", "G1 Z5 F60000", "G1 Z0 F60000",
				"G1 X0 F60000", "G1 Z10 F60000" }, board.lines.Skip(4));
		}
	}
}
