/*
 * Implements iPrintClient for the GUI. Log messages go to Logger under the Printer component, and
 * progress reports are ignored. Confirmations show a MessageBox owned by the window found from the
 * view model. The ipc object's processPause always returns true, so prints run through this client
 * never pause.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using DallaNo.Interop;

using Caliburn.Micro;
using DallaNo.Print.Control;
using DallaNo.Print.Project;
using DallaNo.Print.Commands;

namespace DallaNo.Print
{
    public class PrintClientImpl : iPrintClient
    {
        private readonly iIpcForServer m_ipc = new IpcForServerImpl();
        private readonly Window window;

        public PrintClientImpl(ViewAware vm)
        {
            window = MiscUtils.findWindow(vm);
        }

        void iPrintClient.logMessage(eLogLevel level, string message)
        {
            Logger.instance.logMessage(level, eSourceComponent.Printer, eSourceFilter.Default, message);
        }

        void iPrintClient.progress(double complete) { }

        async Task<MessageBoxResult> iPrintClient.confirm(string question, MessageBoxButton buttons)
        {
            // The box is shown on the GUI thread; the task completes with the button the user
            // chose.
            return await MiscUtils.OnGuiThread(() => MessageBox.Show(window,
                                                    question,
                                                    "confirmation",
                                                    buttons));
        }

        iIpcForServer iPrintClient.ipc => m_ipc;

        private class IpcForServerImpl : iIpcForServer
        {
            Task<bool> iIpcForServer.processPause(iPrintContext context)
            {
                return Task.FromResult(true);
            }

            private readonly TaskCompletionSource<bool> m_tcsStop = new TaskCompletionSource<bool>();
        }
    }
}
