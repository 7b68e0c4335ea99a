// Stands in for the native engine's runner: the factory behind Runner.create and the runner it makes.
// It works on the files it is given through the stand-in's own mesh and support-point code.
using DallaNo.Interop.Engine;
using System;
using System.Collections.Generic;
using System.IO;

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
	/// </summary>
	class EngineRunner : iRunnerBegin
	{
		Mesh m_mesh;
		List<SupportPoint> m_supports = new List<SupportPoint>();

		static bool run(Action act)
		{
			try {
				act();
				return true;
			}
			catch(Exception ex) when(ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is NullReferenceException) {
				return false;
			}
		}

		public eLoadModelStatus LoadModel(string path, byte[] data, int length, eLoadModelFlags flags) =>
			run(() => m_mesh = Mesh.parse(path, length > 0 ? data[..length] : File.ReadAllBytes(path), !flags.HasFlag(eLoadModelFlags.DisableMeshRepair), null)) ? eLoadModelStatus.Success : eLoadModelStatus.Failed;

		public eSaveModelStatus saveModel(string path) =>
			run(() => File.WriteAllBytes(path, m_mesh.toBinary())) ? eSaveModelStatus.Success : eSaveModelStatus.Failed;

		public eLoadModelStatus LoadProject(string path) => run(() => {
			using(var s = new StreamForRead(File.OpenRead(path), true)) {
				m_mesh = Mesh.read(path, s, null);
				m_supports = SupportPoint.read(s);
			}
		}) ? eLoadModelStatus.Success : eLoadModelStatus.Failed;

		public void saveProject(string path)
		{
			using(var fs = File.Create(path)) {
				fs.Write(m_mesh.toBinary());
				fs.Write(SupportPoint.toBytes(m_supports));
			}
		}

		public eLoadSupportsResult LoadSupports(string path, eLoadSupportFlags flags) => run(() => {
			var pts = SupportPoint.read(File.ReadAllBytes(path));
			if(flags.HasFlag(eLoadSupportFlags.Append))
				m_supports.AddRange(pts);
			else
				m_supports = pts;
		}) ? eLoadSupportsResult.Success : eLoadSupportsResult.Failed;

		public eSaveSupportsResult SaveSupports(string path) =>
			run(() => File.WriteAllBytes(path, SupportPoint.toBytes(m_supports))) ? eSaveSupportsResult.Success : eSaveSupportsResult.Failed;

		public void setCfg(iModelConfig cfg) { }
		public void interactiveSetup() { }
		public void setLogging(ILoggingSink sink) { }
		public void setParams(eServerParamID id, byte[] data) { }
		public void startMessaging() { }
		public void BeginCalc() { }
		public void EndCalc() { }
		public void WriteCode(string path, ushort flags, iProgressCallback progress) { }
		public void Dispose() { }
	}
}
