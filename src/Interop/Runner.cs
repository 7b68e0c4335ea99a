/*
 * Wraps the native runner: the constructor reads two settings flags, creates the runner with a
 * service-container factory, hands it the hub's configuration and runs its interactive setup. Load
 * and save calls forward to the runner and keep the returned status in public fields for callers
 * to check afterwards. Window messages from the server pass through a MessageReceiver, and
 * setLicenseState turns on job-list messages. The nested receiver reconciles local job history
 * with the server's list, and the static constructor installs a native exception-expectation
 * callback once per process.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using static DallaNo.Interop.Utils;

namespace DallaNo.Interop
{
	class RunnerWrapper : IDisposable
	{
		class JobListReceiver
		{
			public static readonly JobListReceiver instance = new JobListReceiver();
			public void process(XDataJobList obj)
			{
				var srvEntriesGuids = obj.jobs;

				// remove all local jobs for which we don't have a pending operation
				for (;;)
				{
					// Removes only the newest jobs: the loop stops at the first job that still has
					// pending operations, and older jobs stay even without pending work.
					var localKV = HistoryJobs.instance.mostRecentActiveJobOrNull();
					if (localKV == null)
						break; // both local and and server jobs lists are empty

					var localEntryGuid = localKV.Key;

					if (JobActionService.hasPendingOperations(localEntryGuid) == true)
						break; // found local and server matching entries, stop here as we'll update the rest of them later in this method

					HistoryJobs.instance.Remove(null, localEntryGuid);
				}

				// add server jobs which are different from local jobs
				var localEntriesGuids = HistoryJobs.instance.localActiveJobsIDs().ToList();
				for (;;)
				{
					if (srvEntriesGuids.Length == 0)
						break;

					var srvEntryGuid = srvEntriesGuids[0];

					if (localEntriesGuids.Count == 0)
					{
						HistoryJobs.instance.Add(srvEntryGuid, JobEntry.create(srvEntryGuid));
					}
					else
					{
						var localEntryGuid = localEntriesGuids[0];
						if (localEntryGuid == srvEntryGuid)
						{
							localEntriesGuids.RemoveAt(0);
						}
						else
						{
							HistoryJobs.instance.Add(srvEntryGuid, JobEntry.create(srvEntryGuid));
						}
					}

					// Drops the head by copying the rest into a new array, so each pass costs time
					// linear in the remaining length.
					var temp = new Guid[srvEntriesGuids.Length - 1];
					Array.Copy(srvEntriesGuids, 1, temp, 0, temp.Length);
					srvEntriesGuids = temp;
				}
			}
		}

		/// <summary>
		/// Runs once before RunnerWrapper is first used; a failed install is logged and otherwise
		/// ignored.
		/// </summary>
		static RunnerWrapper()
		{
			try
			{
				Runner.InstallNativeTestExceptionFilter();
			}
			catch (Exception ex)
			{
				Logger.logWarning(ex, "InstallNativeTestExceptionFilter failed, ignoring");
			}
		}

		private iRunnerBegin i;
		/// <summary>
		/// Overwritten by each load call, loadProject included.
		/// </summary>
		public eLoadModelStatus lastLoadModelResult;
		public eSaveModelStatus lastSaveModelResult;
		public eLoadSupportsResult lastLoadSupportsResult;
		public eSaveSupportsResult lastSaveSupportsResult;
		public readonly RenderHub hub;
		public readonly bool jobsViewAllowed = false;
		public readonly bool nativeCalcServer = false;

		public RunnerWrapper(RenderHub hub)
		{
			this.hub = hub;
			// Only the text "true", in any case, enables these flags; any other value, or null,
			// leaves them false.
			this.jobsViewAllowed = string.Equals(Settings.instance.jobsViewAllowed, "true", StringComparison.CurrentCultureIgnoreCase);
			this.nativeCalcServer = string.Equals(Settings.instance.nativeCalcServer, "true", StringComparison.CurrentCultureIgnoreCase);

			this.m_messageReceiver = new MessageReceiver();
			this.m_messageSender = new MessageSender();

			Logger.Info("Runner Instanciating...");
			// The factory wraps a non-null native container in ServiceContainer and passes null
			// through unchanged.
			this.i = Runner.create((ISC iSC) => (iSC != null) ? new ServiceContainer(iSC) : (iServiceContainer)null);
			Logger.Info("Runner Instanciated.");
			this.i.setCfg(hub.cfg.asInterface());
			this.i.interactiveSetup();

			// Pumps pending Windows messages once setup has finished.
			Application.DoEvents();
		}
		public void Dispose()
		{
			this.i.Dispose();
		}
		public void loadModel(string fileName)
		{
			// Blank names are rejected here before reaching native code.
			if (string.IsNullOrWhiteSpace(fileName))
				throw new ArgumentException();

			this.lastLoadModelResult = this.i.LoadModel(fileName, new byte[0], 0, eLoadModelFlags.None);
		}
		public void saveModel(string fileName)
		{
			this.lastSaveModelResult = this.i.saveModel(fileName);
		}
		public void loadProject(String fileName)
		{
			this.lastLoadModelResult = this.i.LoadProject(fileName);
		}
		public void saveProject(String fileName)
		{
			// The project-save result is not stored, unlike the other calls.
			this.i.saveProject(fileName);
		}
		public void loadSupports(string fileName)
		{
			if (string.IsNullOrWhiteSpace(fileName))
				throw new ArgumentException();

			this.lastLoadSupportsResult = this.i.LoadSupports(fileName, eLoadSupportFlags.None);
		}
		public void saveSupports(string fileName)
		{
			this.lastSaveSupportsResult = this.i.SaveSupports(fileName);
		}
		public void loadLog(ILoggingSink sink)
		{
			this.i.setLogging(sink);
		}
		public void setLicenseState(byte status)
		{
			// The status is sent as its decimal text, for example 2 as "2".
			this.i.setParams(eServerParamID.stat_featres, BitConv.toUtf8ZBuff(status.ToString()));

			// Any nonzero status starts messaging and registers the job-list handler; calling
			// again registers it again, replacing the earlier handler.
			if (status > 0)
			{
				this.i.startMessaging();
				this.m_messageReceiver.registerMessage(XDataJobList.ID, (data) => JobListReceiver.instance.process((XDataJobList)data));
			}
		}
		public void setCfg()
		{
			Logger.Developer("setCfg Not Implemented.");
		}

		public void Preview(iModel model)
		{
			model.Preview();
		}
		public void GenerateSupports(iModel model)
		{
			model.GenerateSupports();
		}
		public void RemoveSupports(iModel model)
		{
			model.RemoveSupports();
		}
		/// <summary>
		/// Returns a token whose disposal calls EndCalc, pairing it with the BeginCalc made here;
		/// beginCalc and EndCalc are the unpaired forms.
		/// </summary>
		public IDisposable setBeginCalc()
		{
			this.i.BeginCalc();
			return new ActionOnDispose(this.i.EndCalc);
		}
		public void beginCalc()
		{
			this.i.BeginCalc();
		}
		public void EndCalc()
		{
			this.i.EndCalc();
		}
		public void Write(string path, ushort flags, iProgressCallback progressCallback)
		{
			this.i.WriteCode(path, flags, progressCallback);
		}

		#region Exposing receiver
		private readonly MessageReceiver m_messageReceiver;
		/// <summary>
		/// Forwards to the receiver, including its doIt deferral.
		/// </summary>
		public bool processMessage(IntPtr wParam, IntPtr lParam, bool doIt)
		{
			return this.m_messageReceiver.processMessage(wParam, lParam, doIt);
		}
		#endregion // Exposing receiver
		#region Exposing sender
		private readonly MessageSender m_messageSender;
		#endregion // Exposing sender
	}

	partial class Runner
	{
		public delegate void ExceptionExpectedCallback();
		public delegate void NativeUnhandledExceptionHandler(ExceptionExpectedCallback cb);
		[System.Runtime.InteropServices.DllImport(InternalDllName)]
		private static extern void SetExceptionExpectationCallback(NativeUnhandledExceptionHandler pfn);
		// Held for the process's life, so the native side never calls a collected delegate.
		private static readonly NativeUnhandledExceptionHandler s_expectationHandler = ExceptionExpectedHandler;

		/// <summary>
		/// Runs the callback supplied by native code and logs any managed exception instead of
		/// letting it propagate back into native code.
		/// </summary>
		private static void ExceptionExpectedHandler(ExceptionExpectedCallback cb)
		{
			try
			{
				cb();
			}
			catch (Exception ex)
			{
				Logger.logError(ex, "exception inside the native exception expectation handler");
			}
		}

		/// <returns>Previous <see cref="NativeUnhandledExceptionHandler"/> handler</returns>
		public static NativeUnhandledExceptionHandler InstallNativeTestExceptionFilter()
		{
			// The returned value is read from NativeExceptionRepack before the new callback is
			// set.
			var prev = NativeExceptionRepack.CurrentNativeExceptionHandler;
			SetExceptionExpectationCallback(s_expectationHandler);

			Logger.Debug("Installed exception filter (expectation callback), previous = {0}", prev);

			return prev;
		}
	}
}
