/*
 * Defines the XML message classes exchanged with the server, plus in-memory job bookkeeping. A
 * server message class that carries a static UInt16 ID can be created from a WM_COPYDATA id by
 * MiscUtils.tryGetXDataInstance. HistoryJobs keeps job entries in insertion order.
 * JobActionService treats each job's operation as pending until its progress reaches 1, and guards
 * its dictionary with a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaNo.Interop
{
	/// <summary>The common root of the messages to and from the server.</summary>
	public abstract class XData { }
	public partial class XDataFromServer : XData { }
	partial class XDataToServer : XData { }

	public class XDataJobAction : XData { }
	public class XDataReplyReportFailed : XData { }
	public class XDataExitConfirmation : XData { }

	public class XDataJobState : XDataFromServer
	{
		/// <summary>
		/// Read by reflection as a public static UInt16 field named ID; a property, or a field of
		/// another type, would not be found.
		/// </summary>
		public static readonly UInt16 ID = 5;
		public Guid id;
		public double progress;
		public string message;
	}
	public class XDataJobList : XDataFromServer
	{
		/// <summary>
		/// When two listed classes share an ID, the one earlier in XDataFromServer's XmlInclude
		/// list is created.
		/// </summary>
		public static readonly UInt16 ID = 8;
		public Guid[] jobs;
	}
	public class XDataWhatsNew : XDataFromServer { }
	public class XDataReport : XDataFromServer { }
	public class XDataLicenseData : XDataFromServer { }
	public class XDataLicenseStatus : XDataFromServer { }
	public class XDataLoginData : XDataFromServer { }
	public class XDataLoginStatus : XDataFromServer { }
	public class XDataExitState : XDataFromServer { }
	public class XDataQueryState : XDataFromServer { }
	public class XDataGotDataFromProjector : XDataFromServer { }
	public class XDataHwAddressTriplets : XDataFromServer { }
	public class XDataRequestProjectorData : XDataFromServer { }
	public class XDataAnnouncementList : XDataFromServer { }
	public class XDataServerConnectionDetails : XDataFromServer { }
	public class XDataServerConnection : XDataFromServer { }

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
		/// <summary>
		/// The constructor is private, so create is the only way to make an entry.
		/// </summary>
		public static JobEntry create(Guid id) { return new JobEntry(id); }
	}

	/// <summary>The local history of jobs, oldest first.</summary>
	class HistoryJobs
	{
		public static readonly HistoryJobs instance = new HistoryJobs();
		readonly List<JobEntry> m_jobs = new List<JobEntry>();

		/// <summary>
		/// Returns the last entry added, or null when the list is empty.
		/// </summary>
		public JobEntry mostRecentActiveJobOrNull() { return m_jobs.LastOrDefault(); }
		public IEnumerable<Guid> localActiveJobsIDs() { return m_jobs.Select(j => j.Key); }
		public void Add(Guid id, JobEntry entry) { m_jobs.Add(entry); }
		/// <summary>
		/// Removes every entry whose Key is id, duplicates included; when nothing matches, the list
		/// is left unchanged.
		/// </summary>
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
				// A progress of 0.4 stores or replaces the message and keeps the id pending. A
				// progress of 1 or more removes the id, and removing an unknown id does nothing.
				// NaN compares false here, so it also removes.
				if(progress < 1)
					s_pending[id] = message;
				else
					s_pending.Remove(id);
			}
		}
	}
}
