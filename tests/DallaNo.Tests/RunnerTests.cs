using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DallaNo.Interop;
using Xunit;

namespace DallaNo.Tests
{
	public class RunnerTests
	{
		[Fact]
		public void RunnerWrapperLoadsAndSavesAModelFile()
		{
			// The constructor ends in WinForms' Application.DoEvents, which Linux lacks: the wrapper is
			// made without it and given the runner the constructor would create.
			var wrapper = (RunnerWrapper)RuntimeHelpers.GetUninitializedObject(typeof(RunnerWrapper));
			typeof(RunnerWrapper).GetField("i", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(wrapper, Runner.create(isc => null));
			string dir = Directory.CreateTempSubdirectory().FullName;
			string stl = Path.Combine(dir, "cube.stl"), saved = Path.Combine(dir, "saved.stl");
			File.WriteAllText(stl, "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 10 0 0\nvertex 0 10 5\nendloop\nendfacet\nendsolid t\n");

			wrapper.loadModel(stl);
			Assert.Equal(eLoadModelStatus.Success, wrapper.lastLoadModelResult);
			wrapper.saveModel(saved);
			Assert.Equal(eSaveModelStatus.Success, wrapper.lastSaveModelResult);
			wrapper.loadModel(saved);
			Assert.Equal(eLoadModelStatus.Success, wrapper.lastLoadModelResult);

			wrapper.loadModel(Path.Combine(dir, "missing.stl"));
			Assert.Equal(eLoadModelStatus.Failed, wrapper.lastLoadModelResult);
			Assert.Throws<ArgumentException>(() => wrapper.loadModel(" "));
		}

		static void reconcile(Guid[] server)
		{
			var receiver = typeof(RunnerWrapper).GetNestedType("JobListReceiver", BindingFlags.NonPublic);
			var instance = receiver.GetField("instance").GetValue(null);
			receiver.GetMethod("process").Invoke(instance, new object[] { new XDataJobList { jobs = server } });
		}

		[Fact]
		public void JobListReconciliation()
		{
			Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
			var history = HistoryJobs.instance;

			// Local [A, B] with an operation pending on B, server [A, C, B]: A matches, C is added, B matches.
			history.Add(a, JobEntry.create(a));
			history.Add(b, JobEntry.create(b));
			JobActionService.onOperationUpdateFromRunner(b, 0.5, "slicing");
			reconcile(new[] { a, c, b });
			Assert.Equal(new[] { a, b, c }, history.localActiveJobsIDs().ToArray());

			// Once no local job has a pending operation, the local list is dropped and the server's taken.
			JobActionService.onOperationUpdateFromRunner(b, 1, "done");
			reconcile(new[] { c, a });
			Assert.Equal(new[] { c, a }, history.localActiveJobsIDs().ToArray());
			reconcile(new Guid[0]);
			Assert.Empty(history.localActiveJobsIDs());
		}
	}
}
