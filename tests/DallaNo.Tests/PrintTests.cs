using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Print;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.Print.Project;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// The motor board and the projector as the print jobs drive them, each stand-in device behind a
	/// real serial port. The projector window is WPF and stays out. In the Dialogs collection, as the
	/// tests share IoC, Settings and ProjectorModels.
	/// </summary>
	[Collection("Dialogs")]
	public class PrintTests
	{
		/// <summary>
		/// A device stand-in from stubs/devices on a pseudo-terminal; port is the path to open.
		/// </summary>
		internal sealed class Device : IDisposable
		{
			readonly Process process;
			readonly string log = Path.GetTempFileName();
			public readonly string port;

			public Device(string script, params string[] args)
			{
				var psi = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
				foreach (var a in new[] { Path.Combine(repo(), "stubs", "devices", script), "--log", log }.Concat(args))
					psi.ArgumentList.Add(a);
				process = Process.Start(psi);
				port = process.StandardOutput.ReadLine();
			}

			static string repo([CallerFilePath] string src = null) => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(src), "..", ".."));

			/// <summary>
			/// The lines the device received.
			/// </summary>
			public string[] lines => File.ReadAllLines(log);

			public void Dispose()
			{
				process.StandardInput.Close();
				if (!process.WaitForExit(5000))
					process.Kill();
				File.Delete(log);
			}
		}

		/// <summary>
		/// The print client: it drops the messages, and its IPC never pauses.
		/// </summary>
		public class PrintClient : DispatchProxy
		{
			readonly IPC ipc = new IPC();

			protected override object Invoke(MethodInfo method, object[] args) => method.Name == "get_ipc" ? ipc : null;
		}

		/// <summary>
		/// A PrintContext as its constructor makes it, but with the board's port handed in rather than
		/// found through SetupAPI, and without the projector and the sleep blocker.
		/// </summary>
		internal static PrintContext context(string port, iProfile profile)
		{
			var ctx = (PrintContext)RuntimeHelpers.GetUninitializedObject(typeof(PrintContext));
			var client = DispatchProxy.Create<iPrintClient, PrintClient>();
			var fields = new Dictionary<string, object> { ["m_client"] = client, ["m_port"] = new SolusPort(client, new UsbComPort(port, port, null)),
				["m_controller"] = new MotorsController(), ["m_profile"] = profile };
			foreach (var f in fields)
				typeof(PrintContext).GetField(f.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ctx, f.Value);
			return ctx;
		}

		static readonly Dictionary<string, Assembly> wpf = new Dictionary<string, Assembly>();

		static PrintTests()
		{
			var types = new Dictionary<string, string[]> {
				["PresentationFramework"] = new[] { "MessageBoxResult", "MessageBoxButton", "MessageBoxImage", "Window", "MessageBox" },
				["WindowsBase"] = new[] { "DependencyObject", "Size" } };
			AssemblyLoadContext.Default.Resolving += (ctx, name) =>
			{
				lock (wpf)
				{
					if (wpf.TryGetValue(name.Name, out var made) || !types.TryGetValue(name.Name, out var names))
						return made;
					var ab = new PersistedAssemblyBuilder(new AssemblyName(name.Name), typeof(object).Assembly);
					var mb = ab.DefineDynamicModule(name.Name);
					var defined = new Dictionary<string, Type>();
					foreach (var n in names)
						if (n == "MessageBox")
						{
							// The hardware test's error box: MessageBox.Show(owner, text, title, button, image).
							var tb = mb.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
							var show = tb.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, defined["MessageBoxResult"],
								new[] { defined["Window"], typeof(string), typeof(string), defined["MessageBoxButton"], defined["MessageBoxImage"] });
							var il = show.GetILGenerator();
							il.Emit(OpCodes.Ldc_I4_0);
							il.Emit(OpCodes.Ret);
							tb.CreateType();
						}
						else if (n.StartsWith("MessageBox"))
							defined[n] = mb.DefineEnum("System.Windows." + n, TypeAttributes.Public, typeof(int)).CreateType();
						else if (n == "Size")
						{
							// Rez reads the projector's Width and Height.
							var tb = mb.DefineType("System.Windows.Size", TypeAttributes.Public | TypeAttributes.Sealed, typeof(ValueType));
							foreach (var prop in new[] { "Width", "Height" })
							{
								var get = tb.DefineMethod("get_" + prop, MethodAttributes.Public | MethodAttributes.SpecialName, typeof(double), Type.EmptyTypes);
								var il = get.GetILGenerator();
								il.Emit(OpCodes.Ldc_R8, 0.0);
								il.Emit(OpCodes.Ret);
								tb.DefineProperty(prop, PropertyAttributes.None, typeof(double), null).SetGetMethod(get);
							}
							tb.CreateType();
						}
						else
							defined[n] = mb.DefineType("System.Windows." + n, TypeAttributes.Public).CreateType();
					var ms = new MemoryStream();
					ab.Save(ms);
					ms.Position = 0;
					// In a context of its own, apart from the framework's WindowsBase facade.
					return wpf[name.Name] = new AssemblyLoadContext(name.Name).LoadFromStream(ms);
				}
			};
			XmlConfig.read();	// as at start
		}

		const string profileXml = @"<SliceProfile3>
	<misc bottomLayers='2' layerMicrons='50' beforeExposureDelay='0.5' />
	<speed>
		<item key='homeLift' value='30000' /><item key='headerX' value='60000' /><item key='headerZ' value='30000' />
		<item key='printUpX' value='40000' /><item key='printUpZ' value='30000' /><item key='printUpZBottom' value='15000' />
		<item key='printDownX' value='60000' /><item key='printDownXBottom' value='30000' /><item key='printDownZ' value='30000' />
		<item key='manualUpZ' value='30000' /><item key='footerZ' value='30000' />
	</speed>
	<absolute>
		<item key='homeLift' value='5000' /><item key='headerX' value='10000' /><item key='headerZ' value='200' />
		<item key='manualUpZ' value='40000' /><item key='footerZ' value='60000' />
	</absolute>
	<relative><item key='printX' value='20000' /><item key='printZ' value='3000' /></relative>
	<exposure><e xyRes='25' zRes='50' exposure='2' exposureBottom='10' /><e xyRes='42' zRes='50' exposure='2' exposureBottom='10' /></exposure>
</SliceProfile3>";

		/// <summary>
		/// The profile as the program loads it from a file.
		/// </summary>
		internal static Profile loadProfile()
		{
			var path = Path.GetTempFileName();
			File.WriteAllText(path, profileXml);
			try { return ProfileExt.load(path); }
			finally { File.Delete(path); }
		}

		[Fact]
		public async Task homingThenRelativeAndAbsoluteMoves()
		{
			using var board = new Device("motorboard.py", "--homing", "0.05");
			var profile = loadProfile();
			using var ctx = context(board.port, profile);

			Assert.True(await ctx.run(Controller.home(profile)));
			Assert.True(await ctx.run(new iPrintCommand[] {
				new MoveRelCommand(eMoveAxis.Z, 1500, eSpeedKey.manualUpZ),
				new MoveAbsCommand(eMoveAxis.X, 2500, eSpeedKey.headerX) }));

			Assert.True(ctx.controller.homingCycleComplete);
			Assert.Equal(new[] { "$h", "G21", "G90", "G1 Z5 F30000", "G91", "G1 Z1.5 F30000", "G90", "G1 X2.5 F60000" }, board.lines);
		}

		[Fact]
		public async Task printMovesReachTheBoard()
		{
			using var board = new Device("motorboard.py", "--homing", "0");
			iProfile profile = loadProfile();
			using var ctx = context(board.port, profile);
			Assert.True(await ctx.run(Controller.home(profile)));

			// The moves of Printer.printCommands, without the projection: 2 bottom layers and 1 more.
			var moves = new List<iPrintCommand> { new CommandBatch(Controller.header(profile)) };
			for (int i = 0; i < 3; i++)
				moves.Add(new CommandBatch(Controller.liftSequence(profile, 50, i < profile.bottomLayers)));
			moves.Add(Controller.footer(profile));
			Assert.True(await ctx.run(moves));

			string[] bottom = { "G1 X20 F30000", "G1 Z3 F15000", "G1 X-20 F40000", "G1 Z-2.95 F30000" };
			string[] regular = { "G1 X20 F60000", "G1 Z3 F30000", "G1 X-20 F40000", "G1 Z-2.95 F30000" };
			var expected = new[] { "G1 X10 F60000", "G1 Z0.2 F30000", "G91" }.Concat(bottom).Concat(bottom).Concat(regular)
				.Concat(new[] { "G90", "G1 Z60 F30000" });
			Assert.Equal(expected, board.lines.Skip(4));
		}

		[Fact]
		public void shortJobProjectsOnlyItsLayers()
		{
			// What the print run runs for a job of one layer under a profile of two bottom layers: the
			// header, that one layer, and the footer.
			using var board = new Device("motorboard.py");
			using var ctx = context(board.port, loadProfile());
			var commands = (IEnumerable<iPrintCommand>)typeof(Printer).GetMethod("printCommands", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { ctx, 1, 50 });
			Assert.Equal(3, commands.Count());
		}

		[Fact]
		public async Task moveBeyondSoftLimitIsRefusedBeforeSending()
		{
			using var board = new Device("motorboard.py");
			using var ctx = context(board.port, loadProfile());

			await Assert.ThrowsAsync<WouldOobException>(() => new MoveAbsCommand(eMoveAxis.Z, 94001, eSpeedKey.manualUpZ).exec(ctx));
			Assert.Empty(board.lines);
		}

		[Fact]
		public async Task boardErrorBecomesTheError()
		{
			using var board = new Device("motorboard.py", "--homing", "0", "--travel-z", "50");
			var profile = loadProfile();
			using var ctx = context(board.port, profile);
			Assert.True(await ctx.run(Controller.home(profile)));

			// Within the soft limits, beyond the board's travel: the position is lost, so homing is due.
			var ex = await Assert.ThrowsAsync<ApplicationException>(() => ctx.run(new[] { Controller.footer(profile) }));
			Assert.Equal("Z travel exceeded", ex.Message);
			Assert.False(ctx.controller.homingCycleComplete);
		}

		[Fact]
		public async Task projectorPowerSetupAndLampHours()
		{
			using var projector = new Device("projector.py", "--lamp-hours", "321");
			ProjectorModels.init(XmlConfig.instance.projectors.projectors);	// the shipped config.xml, read as at start
			Settings.instance.projectorId = "optoma";

			using (var pc = new ProjectorController(new UsbComPort(projector.port, projector.port, null)))
			{
				Assert.True(pc.power(ePowerCommand.On));
				Assert.True(pc.hasSetup);
				await pc.setup();
				Assert.Equal(321, await pc.queryLampHours());
				Assert.True(pc.power(ePowerCommand.Off));
			}
			Assert.Equal(new[] { "~0000 1", "~0066 0", "~00110 1", "~00108 1", "~0000 0" }, projector.lines);
		}

		[Fact]
		public void printTimeEstimate()
		{
			IoC.GetInstance = (t, key) => RuntimeHelpers.GetUninitializedObject(t);	// a scene without supports
			var perLayer = ProjectCommand.postExposureDelay.TotalSeconds + XmlConfig.instance.hardware.printTimeEstimate.msExtraLayerTime / 1000.0;

			// 0.99 mm is 19.8 layers of 50 µm, counted as 20: 2 bottom and 18 regular. A layer is its
			// exposure, the 0.5 s delay before it and its four lift moves, each 0.1 s over its
			// travel time.
			var ts = PrintTimeEstimate.estimate(0.99f, loadProfile());
			Assert.Equal(2 * (10 + 0.5 + 0.4879) + 18 * (2 + 0.5 + 0.4619) + 20 * perLayer, ts.TotalSeconds, 2);
		}
	}
}
