using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DallaNo.Print;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.ViewModels;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// The print wizard's slicing page and the print screen's buttons. The views, the projector window
	/// and the taskbar (which every ProgressViewModel, so the slicing and print dialogs, touches)
	/// need WPF, which doesn't run here.
	/// </summary>
	[Collection("Dialogs")]
	public class SlicingTests
	{
		// BaseCommand names WPF's MessageBoxResult: PrintTests makes it loadable.
		static SlicingTests() => RuntimeHelpers.RunClassConstructor(typeof(PrintTests).TypeHandle);

		[Fact]
		public async Task slicingPageEndsWithTheSlicingOrOnCancel()
		{
			var slicing = new TaskCompletionSource();
			var page = new WizardSlicingViewModel(slicing.Task);
			Assert.False(page.PageTask.IsCompleted);
			slicing.SetResult();
			Assert.True(await page.PageTask);

			// Cancelled while slicing goes on, the page ends the wizard.
			page = new WizardSlicingViewModel(new TaskCompletionSource().Task);
			page.Cancel();
			Assert.False(await page.PageTask);
		}

		static async Task until(Func<bool> done)
		{
			for (int i = 0; i < 500 && !done(); i++)
				await Task.Delay(10);
		}

		[Fact]
		public async Task printIsPausedRaisedResumedAndStopped()
		{
			using var board = new PrintTests.Device("motorboard.py", "--homing", "0");
			var profile = PrintTests.loadProfile();
			using var context = PrintTests.context(board.port, profile);
			Assert.True(await context.run(Controller.home(profile)));
			// The print screen is the print's client: its constructor touches the taskbar and its log
			// WPF's brushes, so it gets only the IPC its buttons use, which the context's client serves.
			var vm = (PrintViewModel)RuntimeHelpers.GetUninitializedObject(typeof(PrintViewModel));
			typeof(PrintViewModel).GetField("m_ipc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, context.client.ipc);

			// Pause: after the move under way the arm goes up to 40 mm and the button reads Resume.
			// Raised to 60 mm, resumed: back to X 10, Z 5 and on to the next move.
			vm.actPauseResume();
			var print = context.run(Controller.header(profile));
			await until(() => vm.pauseResumeLabel == "Resume");
			vm.actManualRaise();
			await until(() => vm.pauseResumeEnabled);
			vm.actPauseResume();
			Assert.True(await print);

			// Stop: the arm goes up after the move under way, and the print ends there.
			vm.actStop();
			Assert.False(await context.run(Controller.header(profile)));

			Assert.Equal(new[] { "G1 X10 F60000", "G1 Z40 F30000", "G1 Z60 F30000", "G1 X10 F60000", "G1 Z5 F30000", "G1 Z0.2 F30000",
				"G1 X10 F60000", "G1 Z40 F30000" }, board.lines.Skip(4));
			Assert.Equal("Pause", vm.pauseResumeLabel);
			Assert.False(vm.pauseResumeEnabled);
		}

		[Fact]
		public async Task pauseEndsInAResumeOrAStopWhateverItMeets()
		{
			using var board = new PrintTests.Device("motorboard.py", "--homing", "0");
			var profile = PrintTests.loadProfile();
			using var context = PrintTests.context(board.port, profile);
			Assert.True(await context.run(Controller.home(profile)));
			var ipc = (IPC)context.client.ipc;
			var move = new[] { new MoveAbsCommand(eMoveAxis.X, 10000, eSpeedKey.headerX) };
			var limit = TimeSpan.FromSeconds(5);

			// Stopped before the print reaches its pause: the arm goes up and the print ends there.
			var lifted = ipc.pause();
			await ipc.stop();
			Assert.False(await context.run(move));
			Assert.True(lifted.IsCompleted);

			// Resumed with no move, then paused again, twice: the raise sent then is made, and resume goes on.
			lifted = ipc.pause();
			var print = context.run(move);
			await lifted;
			ipc.resume();
			Assert.True(await print);
			lifted = ipc.pause();
			print = context.run(move);
			await lifted;
			Assert.Same(lifted, ipc.pause());
			await Task.Delay(100);	// the raise comes while the pause waits for one, as a click would
			Assert.True(await ipc.manualCommand(new MoveAbsCommand(eMoveAxis.Z, 60000, eSpeedKey.manualUpZ)).WaitAsync(limit));
			ipc.resume();
			Assert.True(await print.WaitAsync(limit));
			Assert.Contains("G1 Z60 F30000", board.lines);

			// A lift that fails ends the print with its error, and the stop waiting for it.
			profile.abs[eAbsKey.manualUpZ] = 95000;
			var stop = ipc.stop();
			await Assert.ThrowsAsync<WouldOobException>(() => context.run(move));
			await stop.WaitAsync(limit);
		}
	}
}
