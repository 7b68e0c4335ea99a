/*
 * Routes window messages carrying data from the server to handlers registered by message ID.
 * processMessage checks the wParam kind and the ID of the copied data, then either only reports
 * the message as recognized or reads the payload as its registered type and calls the handler.
 * Job-state messages are registered at construction and passed on to JobActionService.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using static DallaNo.Interop.Utils;

namespace DallaNo.Interop
{
	interface iReceiver
	{
		void process(XDataJobState obj);
	}

	class JobStateReceiver : iReceiver
	{
		public static readonly JobStateReceiver instance = new JobStateReceiver();
		void iReceiver.process(XDataJobState obj)
		{
			JobActionService.onOperationUpdateFromRunner(obj.id, obj.progress, obj.message);
		}
	}

	class MessageReceiver
	{
		public MessageReceiver()
		{
			registerMessage(XDataJobState.ID, processJobState);
		}

		public void registerMessage(UInt16 id, Action<XDataFromServer> fn)
		{
			// Registration uses the indexer, so registering the same ID again replaces the earlier
			// handler.
			this.m_messages[id] = fn;
		}

		private void processJobState(XDataFromServer obj)
		{
			((iReceiver)JobStateReceiver.instance).process((XDataJobState)obj);
		}

		public bool processMessage(IntPtr wParam, IntPtr lParam, bool doIt)
		{
			if (wParam.ToInt32() != eFeedbackMessageKind.DataFromServer.toInt()) return false;
			var copyData = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
			if (MiscUtils.tryGetXDataInstance(copyData.dwData, out var data) == false)
				return false;

			if (doIt == false) // caller might want to defer it till later
				return true;

			// A known data type with no registered handler still counts as handled; the message is
			// consumed after the warning.
			if (!m_messages.TryGetValue(copyData.dwData, out var fn))
			{
				Logger.logWarning("Unknown data received: {0}({1}) ({2} bytes)", copyData.dwData, (int)copyData.dwData, copyData.cbData);
				return true;
			}

			// The payload is read as the runtime type of the instance found for the ID.
			data = copyData.read(data.GetType());
			fn(data);
			return true;
		}

		private readonly Dictionary<UInt16, Action<XDataFromServer>> m_messages = new Dictionary<UInt16, Action<XDataFromServer>>();
	}
}
