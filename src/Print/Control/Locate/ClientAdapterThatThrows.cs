using System;
using System.Threading.Tasks;
using System.Windows;
using DallaNo.Interop;

namespace DallaNo.Print
{
	/// <summary>
	/// Forwards to the wrapped client, but a warning or an error becomes an exception.
	/// </summary>
	class ClientAdapterThatThrows : iPrintClient
	{
		readonly iPrintClient m_client;

		public ClientAdapterThatThrows(iPrintClient client) { m_client = client; }

		void iPrintClient.logMessage(eLogLevel level, string message)
		{
			if (level <= eLogLevel.Warning)
				throw new ApplicationException(message);
			m_client.logMessage(level, message);
		}

		Task<MessageBoxResult> iPrintClient.confirm(string question, MessageBoxButton buttons) => m_client.confirm(question, buttons);

		void iPrintClient.progress(double complete) => m_client.progress(complete);

		iIpcForServer iPrintClient.ipc => m_client.ipc;
	}
}
