using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DallaNo.Interop;
using Xunit;

namespace DallaNo.Tests
{
	public class RunnerTests
	{
		// Settings' types name WPF ones: PrintTests makes those loadable.
		static RunnerTests() => RuntimeHelpers.RunClassConstructor(typeof(PrintTests).TypeHandle);

		/// <summary>
		/// The lines the runner logs.
		/// </summary>
		sealed class Log : ILoggingSink
		{
			public readonly List<string> lines = new List<string>();
			public void logMessage(eLogLevel level, eSourceFilter filter, IntPtr u8Message) => lines.Add(Marshal.PtrToStringUTF8(u8Message));
			public void statusMessage(IntPtr u8Label, IntPtr u8Value) { }
			public void loadAsset(IntPtr u8name, out IStreamForRead ppStream) => ppStream = null;
		}

		/// <summary>
		/// The constructor ends in WinForms' Application.DoEvents, which Linux lacks: the wrapper is
		/// made without it and given the runner and the message receiver the constructor would create.
		/// </summary>
		static RunnerWrapper wrapperOf(iRunnerBegin runner)
		{
			var wrapper = (RunnerWrapper)RuntimeHelpers.GetUninitializedObject(typeof(RunnerWrapper));
			var flags = BindingFlags.NonPublic | BindingFlags.Instance;
			typeof(RunnerWrapper).GetField("i", flags).SetValue(wrapper, runner);
			typeof(RunnerWrapper).GetField("m_messageReceiver", flags).SetValue(wrapper, new MessageReceiver());
			return wrapper;
		}

		[Fact]
		public async Task runnerWrapperLoadsAndSavesAModelFile()
		{
			Settings.loadProfile();
			var app = EngineTests.app();
			app.getModelConfig(out ModelConfig cfg);
			var runner = Runner.create(isc => null);
			runner.setCfg(cfg.asInterface());	// as the constructor configures it
			var wrapper = wrapperOf(runner);
			var log = new Log();
			wrapper.loadLog(log);
			// Both float above the build plate, at -40 mm.
			string tall = EngineTests.writeStl(-30, -10), small = EngineTests.writeStl(2, 7), dir = Directory.CreateTempSubdirectory().FullName;
			Func<string, string> file = name => Path.Combine(dir, name);

			// In a scene, supports generated for both models and removed from the small one: the tall one's stay.
			var view = app.createRenderView(IntPtr.Zero);
			iModel a = api.loadModel(app, tall, _ => { }), b = api.loadModel(app, small, _ => { });
			view.AddModel(a);
			view.AddModel(b);
			var rv = new RenderView(view);
			wrapper.Preview(b);
			wrapper.GenerateSupports(a);
			wrapper.GenerateSupports(b);
			Assert.NotNull(rv.saveSupportPoints(a.GetStencilValue()));
			wrapper.RemoveSupports(b);
			Assert.Null(rv.saveSupportPoints(a.GetStencilValue()));
			var points = rv.saveSupportPoints(255);
			File.WriteAllBytes(file("tall.pts"), points);

			// The tall model and its supports make a project; after another model, the project brings both back.
			wrapper.loadModel(tall);
			wrapper.loadSupports(file("tall.pts"));
			Assert.Equal(eLoadSupportsResult.Success, wrapper.lastLoadSupportsResult);
			wrapper.saveProject(file("tall.project"));
			wrapper.loadModel(small);
			wrapper.saveModel(file("small.stl"));
			Assert.Equal(eSaveModelStatus.Success, wrapper.lastSaveModelResult);
			wrapper.loadProject(file("tall.project"));
			Assert.Equal(eLoadModelStatus.Success, wrapper.lastLoadModelResult);
			wrapper.saveSupports(file("back.pts"));
			Assert.Equal(points, File.ReadAllBytes(file("back.pts")));

			// The job is sliced from the build plate to the tall model's top, and opens as a sliced job.
			using(wrapper.setBeginCalc())
				wrapper.Write(file("job.solus"), 0, null);
			var layers = (Layers)await rv.loadSolusFile(file("job.solus"), _ => { });
			Assert.Equal((int)Math.Ceiling(30000.0 / Settings.instance.layerMicrons), layers.getLayersCount());
			Assert.Equal($"{file("job.solus")}: {layers.getLayersCount()} layers written", log.lines[^1]);

			// Wrong files fail, and the runner goes on.
			wrapper.loadProject(small);
			Assert.Equal(eLoadModelStatus.Failed, wrapper.lastLoadModelResult);
			wrapper.loadSupports(small);
			Assert.Equal(eLoadSupportsResult.Failed, wrapper.lastLoadSupportsResult);
			wrapper.loadModel(file("missing.stl"));
			Assert.Equal(eLoadModelStatus.Failed, wrapper.lastLoadModelResult);
			Assert.Throws<ArgumentException>(() => wrapper.loadModel(" "));
			wrapper.loadModel(file("small.stl"));
			Assert.Equal(eLoadModelStatus.Success, wrapper.lastLoadModelResult);
		}

		// A WM_COPYDATA message from the server: COPYDATASTRUCT { dwData = id, cbData, lpData = the object's XML }.
		static bool send(RunnerWrapper wrapper, UInt16 id, XDataFromServer obj, bool doIt = true)
		{
			var xml = new MemoryStream();
			new XmlSerializer(typeof(XDataFromServer)).Serialize(xml, obj);
			byte[] payload = xml.ToArray();
			IntPtr data = Marshal.AllocHGlobal(payload.Length), copyData = Marshal.AllocHGlobal(3 * IntPtr.Size);
			try
			{
				Marshal.Copy(payload, 0, data, payload.Length);
				Marshal.WriteIntPtr(copyData, (IntPtr)id);
				Marshal.WriteInt32(copyData, IntPtr.Size, payload.Length);
				Marshal.WriteIntPtr(copyData, 2 * IntPtr.Size, data);
				return wrapper.processMessage((IntPtr)1, copyData, doIt);
			}
			finally { Marshal.FreeHGlobal(data); Marshal.FreeHGlobal(copyData); }
		}

		[Fact]
		public void jobMessagesReachTheirHandlersWithTheirData()
		{
			var wrapper = wrapperOf(Runner.create(isc => null));
			wrapper.setLicenseState(2);
			Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
			var history = HistoryJobs.instance;

			// Local [A, B] with an operation pending on B, server [A, C, B]: A matches, C is added, B matches.
			history.Add(a, JobEntry.create(a));
			history.Add(b, JobEntry.create(b));
			Assert.True(send(wrapper, XDataJobState.ID, new XDataJobState { id = b, progress = 0.5, message = "slicing" }));
			Assert.True(JobActionService.hasPendingOperations(b));
			Assert.True(send(wrapper, XDataJobList.ID, new XDataJobList { jobs = new[] { a, c, b } }));
			Assert.Equal(new[] { a, b, c }, history.localActiveJobsIDs().ToArray());

			// Once no local job has a pending operation, the local list is dropped and the server's taken.
			Assert.True(send(wrapper, XDataJobState.ID, new XDataJobState { id = b, progress = 1, message = "done" }));
			Assert.False(JobActionService.hasPendingOperations(b));
			Assert.True(send(wrapper, XDataJobList.ID, new XDataJobList { jobs = new[] { c, a } }));
			Assert.Equal(new[] { c, a }, history.localActiveJobsIDs().ToArray());

			// Deferred messages are recognized but not dispatched; an unknown id is left to the caller.
			Assert.True(send(wrapper, XDataJobList.ID, new XDataJobList { jobs = new Guid[0] }, doIt: false));
			Assert.Equal(new[] { c, a }, history.localActiveJobsIDs().ToArray());
			Assert.False(send(wrapper, 999, new XDataJobList()));
		}
	}
}
