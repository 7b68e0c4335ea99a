using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaNo.Interop
{
	/// <summary>The common root of the messages to and from the server.</summary>
	abstract class XData { }
	partial class XDataFromServer : XData { }
	partial class XDataToServer : XData { }

	class XDataJobAction : XData { }
	class XDataReplyReportFailed : XData { }
	class XDataExitConfirmation : XData { }

	class XDataJobState : XDataFromServer
	{
		public static readonly UInt16 ID = 5;
		public Guid id;
		public double progress;
		public string message;
	}
	class XDataJobList : XDataFromServer
	{
		public static readonly UInt16 ID = 8;
		public Guid[] jobs;
	}
	class XDataWhatsNew : XDataFromServer { }
	class XDataReport : XDataFromServer { }
	class XDataLicenseData : XDataFromServer { }
	class XDataLicenseStatus : XDataFromServer { }
	class XDataLoginData : XDataFromServer { }
	class XDataLoginStatus : XDataFromServer { }
	class XDataExitState : XDataFromServer { }
	class XDataQueryState : XDataFromServer { }
	class XDataGotDataFromProjector : XDataFromServer { }
	class XDataHwAddressTriplets : XDataFromServer { }
	class XDataRequestProjectorData : XDataFromServer { }
	class XDataAnnouncementList : XDataFromServer { }
	class XDataServerConnectionDetails : XDataFromServer { }
	class XDataServerConnection : XDataFromServer { }

	class XDataSendReport : XDataToServer { }
	class XDataReplyReport : XDataToServer { }
	class XDataDidConfigTest : XDataToServer { }
	class XDataRequestWhatsNew : XDataToServer { }
	class XDataLicenseCheck : XDataToServer { }
	class XDataLicenseActivation : XDataToServer { }
	class XDataRequestJobs : XDataToServer { }
	class XDataIHaveDataFromProjector : XDataToServer { }
	class XDataRequestHwAddress : XDataToServer { }
	class XDataForgetCachedProjectorData : XDataToServer { }
	class XDataCancelConnection : XDataToServer { }

	class JobEntry
	{
		public readonly Guid Key;
		JobEntry(Guid key) { Key = key; }
		public static JobEntry create(Guid id) { return new JobEntry(id); }
	}

	/// <summary>The local history of jobs, oldest first.</summary>
	class HistoryJobs
	{
		public static readonly HistoryJobs instance = new HistoryJobs();
		readonly List<JobEntry> m_jobs = new List<JobEntry>();

		public JobEntry mostRecentActiveJobOrNull() { return m_jobs.LastOrDefault(); }
		public IEnumerable<Guid> localActiveJobsIDs() { return m_jobs.Select(j => j.Key); }
		public void Add(Guid id, JobEntry entry) { m_jobs.Add(entry); }
		public void Remove(object sender, Guid id) { m_jobs.RemoveAll(j => j.Key == id); }
	}

	/// <summary>Operations the runner reports on; one is pending until its progress reaches 1.</summary>
	static class JobActionService
	{
		static readonly Dictionary<Guid, string> s_pending = new Dictionary<Guid, string>();

		public static bool hasPendingOperations(Guid id)
		{
			lock(s_pending)
				return s_pending.ContainsKey(id);
		}

		public static void onOperationUpdateFromRunner(Guid id, double progress, string message)
		{
			lock(s_pending)
			{
				if(progress < 1)
					s_pending[id] = message;
				else
					s_pending.Remove(id);
			}
		}
	}
}
