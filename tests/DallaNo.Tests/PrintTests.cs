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
using DallaNo.Interop;
using DallaNo.Interop.Engine;
using DallaNo.Print;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.Print.Project;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// The motor board and the projector as the print jobs drive them, each stand-in device behind a
	/// real serial port. The projector window is WPF: one that records what it is asked to show
	/// stands in. In the Dialogs collection, as the tests share IoC, Settings and ProjectorModels.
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
		/// The print client: it drops the messages and the progress, and serves its IPC.
		/// </summary>
		public class PrintClient : DispatchProxy
		{
			readonly IPC ipc = new IPC();

			protected override object Invoke(MethodInfo method, object[] args) => method.Name == "get_ipc" ? ipc : null;
		}

		/// <summary>
		/// A PrintContext as PrintContext.create makes it, but with the board's port handed in rather
		/// than found through SetupAPI, the projector window (WPF) replaced, and without the
		/// projector's serial control and the sleep blocker.
		/// </summary>
		internal static PrintContext context(string port, iProfile profile, iProjectWindow projector = null)
		{
			var ctx = (PrintContext)RuntimeHelpers.GetUninitializedObject(typeof(PrintContext));
			var client = DispatchProxy.Create<iPrintClient, PrintClient>();
			var fields = new Dictionary<string, object> { ["m_client"] = client, ["m_port"] = new SolusPort(client, new UsbComPort(port, port, null)),
				["m_controller"] = new MotorsController(), ["m_profile"] = profile, ["m_projector"] = projector };
			foreach (var f in fields)
				typeof(PrintContext).GetField(f.Key, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ctx, f.Value);
			return ctx;
		}

		/// <summary>
		/// The projector window as the print drives it: the job it was handed and what it showed.
		/// </summary>
		sealed class Projection : iProjectWindow
		{
			public Layers layers;
			public readonly List<string> shown = new List<string>();

			public void setLayers(Layers layers) => this.layers = layers;
			public int totalSlices => layers.getLayersCount();
			public void showBlack() => shown.Add("black");
			public bool showSlice(int i, bool onlyTips)
			{
				shown.Add(onlyTips ? "tips " + i : i.ToString());
				return true;
			}
		}

		static readonly Dictionary<string, Assembly> wpf = new Dictionary<string, Assembly>();

		static PrintTests()
		{
			var types = new Dictionary<string, string[]> {
				["PresentationFramework"] = new[] { "MessageBoxResult", "MessageBoxButton", "MessageBoxImage", "Window", "MessageBox" },
				["PresentationCore"] = new[] { "Visibility" },
				["WindowsBase"] = new[] { "DependencyObject", "Size", "Point", "Media.Matrix", "Input.Key", "Threading.DispatcherPriority", "Threading.DispatcherOperation", "Threading.Dispatcher" } };
			var enums = new[] { "MessageBoxResult", "MessageBoxButton", "MessageBoxImage", "Visibility", "Threading.DispatcherPriority", "Input.Key" };
			AssemblyLoadContext.Default.Resolving += (ctx, name) =>
			{
				lock (wpf)
				{
					if (wpf.TryGetValue(name.Name, out var made) || !types.TryGetValue(name.Name, out var names))
						return made;
					var ab = new PersistedAssemblyBuilder(new AssemblyName(name.Name), typeof(object).Assembly);
					var mb = ab.DefineDynamicModule(name.Name);
					var defined = new Dictionary<string, Type>();
					ConstructorInfo operation = null;
					foreach (var n in names)
					{
						var value = n == "Size" || n == "Point" || n == "Media.Matrix";
						var tb = enums.Contains(n) ? null : mb.DefineType("System.Windows." + n, TypeAttributes.Public | (value ? TypeAttributes.Sealed : 0), value ? typeof(ValueType) : null);
						ILGenerator method(string mn, MethodAttributes attrs, Type ret, params Type[] args)
						{
							var m = tb.DefineMethod(mn, MethodAttributes.Public | attrs, ret, args);
							if (attrs.HasFlag(MethodAttributes.SpecialName))
								tb.DefineProperty(mn.Substring(4), PropertyAttributes.None, ret, null).SetGetMethod(m);
							return m.GetILGenerator();
						}
						if (tb == null)
							defined[n] = mb.DefineEnum("System.Windows." + n, TypeAttributes.Public, typeof(int)).CreateType();
						else if (n == "MessageBox")
						{
							// The hardware test's error box: MessageBox.Show(owner, text, title, button, image).
							var il = method("Show", MethodAttributes.Static, defined["MessageBoxResult"], defined["Window"], typeof(string), typeof(string), defined["MessageBoxButton"], defined["MessageBoxImage"]);
							il.Emit(OpCodes.Ldc_I4_0);
							il.Emit(OpCodes.Ret);
						}
						else if (n == "Size")
							// Rez reads the projector's Width and Height.
							foreach (var prop in new[] { "Width", "Height" })
							{
								var il = method("get_" + prop, MethodAttributes.SpecialName, typeof(double));
								il.Emit(OpCodes.Ldc_R8, 0.0);
								il.Emit(OpCodes.Ret);
							}
						else if (n == "Threading.DispatcherOperation")
						{
							// ProjectCommand yields to the dispatcher after showing black (MiscUtils.YieldEx): done at once.
							operation = tb.DefineDefaultConstructor(MethodAttributes.Public);
							var il = method("GetAwaiter", 0, typeof(TaskAwaiter));
							il.Emit(OpCodes.Call, typeof(Task).GetProperty("CompletedTask").GetMethod);
							il.Emit(OpCodes.Callvirt, typeof(Task).GetMethod("GetAwaiter"));
							il.Emit(OpCodes.Ret);
						}
						else if (n == "Threading.Dispatcher")
						{
							var ctor = tb.DefineDefaultConstructor(MethodAttributes.Public);
							var il = method("FromThread", MethodAttributes.Static, tb, typeof(System.Threading.Thread));
							il.Emit(OpCodes.Newobj, ctor);
							il.Emit(OpCodes.Ret);
							il = method("InvokeAsync", 0, defined["Threading.DispatcherOperation"], typeof(Action), defined["Threading.DispatcherPriority"]);
							il.Emit(OpCodes.Newobj, operation);
							il.Emit(OpCodes.Ret);
						}
						if (tb != null)
							defined[n] = tb.CreateType();
					}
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
	<misc bottomLayers='2' layerMicrons='50' beforeExposureDelay='0.1' />
	<speed>
		<item key='homeLift' value='30000' /><item key='headerX' value='60000' /><item key='headerZ' value='30000' />
		<item key='printUpX' value='40000' /><item key='printUpZ' value='30000' /><item key='printUpZBottom' value='15000' />
		<item key='printDownX' value='60000' /><item key='printDownXBottom' value='30000' /><item key='printDownZ' value='30000' />
		<item key='manualUpZ' value='30000' /><item key='manualRestoreX' value='60000' /><item key='manualRestoreZ' value='30000' />
		<item key='footerZ' value='30000' />
	</speed>
	<absolute>
		<item key='homeLift' value='5000' /><item key='headerX' value='10000' /><item key='headerZ' value='200' />
		<item key='manualUpZ' value='40000' /><item key='footerZ' value='60000' />
	</absolute>
	<relative><item key='printX' value='20000' /><item key='printZ' value='3000' /></relative>
	<exposure><e xyRes='25' zRes='50' exposure='0.2' exposureBottom='0.5' /><e xyRes='42' zRes='50' exposure='0.2' exposureBottom='0.5' /></exposure>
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
		public async Task printHomesMovesAndProjectsOnlyItsLayers()
		{
			// Printer.printAsync runs printImpl on the projector window's thread, which is WPF.
			using var board = new Device("motorboard.py", "--homing", "0");
			var projection = new Projection();
			using var ctx = context(board.port, loadProfile(), projection);
			var print = typeof(Printer).GetMethod("printImpl", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(Layers), typeof(PrintContext) });
			Layers job(int count) => new Layers(new EngineLayers(new sLayersMetadata { totalLayers = count, nominalLayerMicrons = 50 }));

			// Under a profile of 2 bottom layers: a job of 3 layers, homed first, then one of 1 layer.
			var three = job(3);
			Assert.True(await (Task<bool>)print.Invoke(null, new object[] { three, ctx }));
			Assert.Same(three, projection.layers);
			Assert.True(await (Task<bool>)print.Invoke(null, new object[] { job(1), ctx }));

			string[] header = { "G1 X10 F60000", "G1 Z0.2 F30000", "G91" }, footer = { "G90", "G1 Z60 F30000" };
			string[] bottom = { "G1 X20 F30000", "G1 Z3 F15000", "G1 X-20 F40000", "G1 Z-2.95 F30000" };
			string[] regular = { "G1 X20 F60000", "G1 Z3 F30000", "G1 X-20 F40000", "G1 Z-2.95 F30000" };
			var expected = new[] { "$h", "G21", "G90", "G1 Z5 F30000" }.Concat(header).Concat(bottom).Concat(bottom).Concat(regular).Concat(footer)
				.Concat(header).Concat(bottom).Concat(footer);
			Assert.Equal(expected, board.lines);
			Assert.Equal(new[] { "0", "black", "1", "black", "2", "black", "0", "black" }, projection.shown);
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
			// exposure, the 0.1 s delay before it and its four lift moves, each 0.1 s over its
			// travel time.
			var ts = PrintTimeEstimate.estimate(0.99f, loadProfile());
			Assert.Equal(2 * (0.5 + 0.1 + 0.4879) + 18 * (0.2 + 0.1 + 0.4619) + 20 * perLayer, ts.TotalSeconds, 2);
		}
	}
}
