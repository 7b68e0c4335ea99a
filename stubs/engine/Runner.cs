// Stands in for the native engine's runner: the factory behind Runner.create and the runner it makes.
// It works on the files it is given through the stand-in's own mesh, support-point and slicing code.
using DallaNo.Interop.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DallaNo.Interop
{
	partial class Runner
	{
		public static iRunnerBegin create(Func<ISC, iServiceContainer> services)
		{
			services(null);
			return new EngineRunner();
		}
	}
}

namespace DallaNo.Interop.Engine
{
	/// <summary>
	/// One model and its support points. A project file is the model's binary STL followed by its points.
	/// Each operation reports to the logging sink, as UTF-8 text.
	/// </summary>
	class EngineRunner : iRunnerBegin
	{
		Mesh m_mesh;
		List<SupportPoint> m_supports = new List<SupportPoint>();
		iModelConfig m_cfg;
		ILoggingSink m_log;
		iLayers m_layers;

		void log(eLogLevel level, string text)
		{
			var p = Marshal.StringToCoTaskMemUTF8(text);
			m_log?.logMessage(level, eSourceFilter.Default, p);
			Marshal.FreeCoTaskMem(p);
		}

		/// <summary>
		/// Logs what act reports it did, or why it failed.
		/// </summary>
		bool run(Func<string> act)
		{
			try {
				log(eLogLevel.Info, act());
				return true;
			}
			catch(Exception ex) when(ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is NullReferenceException) {
				log(eLogLevel.Error, ex.Message);
				return false;
			}
		}

		static string write(string path, byte[] b)
		{
			File.WriteAllBytes(path, b);
			return $"{path}: {b.Length} bytes written";
		}

		string loaded(string path) => $"{path}: {m_mesh.v.Length / 3} triangles, {m_supports.Count} support points";

		public eLoadModelStatus LoadModel(string path, byte[] data, int length, eLoadModelFlags flags) => run(() => {
			m_mesh = Mesh.parse(path, length > 0 ? data[..length] : File.ReadAllBytes(path), !flags.HasFlag(eLoadModelFlags.DisableMeshRepair), null);
			return loaded(path);
		}) ? eLoadModelStatus.Success : eLoadModelStatus.Failed;

		public eSaveModelStatus saveModel(string path) =>
			run(() => write(path, m_mesh.toBinary())) ? eSaveModelStatus.Success : eSaveModelStatus.Failed;

		public eLoadModelStatus LoadProject(string path) => run(() => {
			using(var s = new StreamForRead(File.OpenRead(path), true)) {
				var mesh = Mesh.read(path, s, null);
				m_supports = SupportPoint.read(s);
				m_mesh = mesh;
			}
			return loaded(path);
		}) ? eLoadModelStatus.Success : eLoadModelStatus.Failed;

		public void saveProject(string path) => run(() => write(path, m_mesh.toBinary().Concat(SupportPoint.toBytes(m_supports)).ToArray()));

		public eLoadSupportsResult LoadSupports(string path, eLoadSupportFlags flags) => run(() => {
			List<SupportPoint> pts;
			using(var s = new StreamForRead(File.OpenRead(path), true))
				pts = SupportPoint.read(s);
			if(flags.HasFlag(eLoadSupportFlags.Append))
				m_supports.AddRange(pts);
			else
				m_supports = pts;
			return $"{path}: {pts.Count} support points";
		}) ? eLoadSupportsResult.Success : eLoadSupportsResult.Failed;

		public eSaveSupportsResult SaveSupports(string path) =>
			run(() => write(path, SupportPoint.toBytes(m_supports))) ? eSaveSupportsResult.Success : eSaveSupportsResult.Failed;

		public void setCfg(iModelConfig cfg) => m_cfg = cfg;
		public void interactiveSetup() { }
		public void setLogging(ILoggingSink sink) => m_log = sink;
		public void setParams(eServerParamID id, byte[] data) { }
		public void startMessaging() { }

		/// <summary>
		/// Slices the model, where its file puts it, with its supports, in the configured work area.
		/// </summary>
		public void BeginCalc() => run(() => {
			var view = new EngineView(m_cfg.getConfig().workAreaSize);
			var model = new EngineModel(m_mesh);
			((iRenderView)view).AddModel(model);
			view.setSupports(model.stencil, m_supports.Select(q => q with { model = model.stencil }));
			var p = new sSlicingParams { resolution = m_cfg.getResolution(false) };
			var task = new LongTask();
			((iRenderView)view).StartSlicing(ref p, null, task, out _);
			m_layers = (iLayers)task.Task.GetAwaiter().GetResult();
			return $"{new Layers(m_layers).getLayersCount()} layers calculated";
		});

		public void EndCalc() => m_layers = null;

		/// <summary>
		/// The calculated job, saved as a sliced job is.
		/// </summary>
		public void WriteCode(string path, ushort flags, iProgressCallback progress) => run(() => {
			var layers = new Layers(m_layers);
			layers.save(path);
			return $"{path}: {layers.getLayersCount()} layers written";
		});

		public void Dispose() { }
	}
}
