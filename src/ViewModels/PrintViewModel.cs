/*
 * Runs a print job from the UI and acts as the printer's client. print() passes the layers and
 * this object to Printer.printAsync, which calls back through the iPrintClient members for
 * confirmation dialogs, log lines and progress. Those callbacks hop to the UI thread before
 * touching bound state. Pause, stop and manual raise all go through one IPC instance, which is
 * also handed to the printer as iPrintClient.ipc.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Print;
using DallaNo.Print.Commands;

namespace DallaNo.ViewModels
{
    internal class PrintViewModel : ProgressViewModel, iPrintClient
    {
        public  LogVM              log           { get; private set; } = new LogVM();
        public  bool               pauseResumeEnabled { get; private set; } = true;
        private bool               isPaused;

        private readonly Layers    layers;
        public PrintViewModel (Layers layers) : base ("printing, please wait…", false)
        {
            this.layers = layers;
        }

        Task<MessageBoxResult> iPrintClient.confirm (string question, MessageBoxButton buttons)
        {
            return MiscUtils.OnGuiThread (() =>
                                          MiscUtils.showConfirmation (this, question, buttons,
                                                                      MessageBoxImage.Question));
        }

        void iPrintClient.logMessage (eLogLevel level, String message)
        {
            Logger.instance.logMessage (level, eSourceComponent.Printer, eSourceFilter.Default, message);
            // The central logger is written at once, while the bound log is appended on the UI
            // thread.
            Execute.BeginOnUIThread (() => log.append (level, message));
        }

        void iPrintClient.progress (double complete)
        {
            Execute.BeginOnUIThread (() => setProgress (complete));
        }

        public async Task<bool> print()
        {
            try
            {
                PrintTimeProfiler.start();
                // If printAsync throws, the profiler is not finished, the error is shown, and
                // false is returned instead of the exception propagating.
                await Printer.printAsync (layers, this);
                PrintTimeProfiler.finish();
                return true;
            }
            catch (Exception exc)
            {
                MiscUtils.showError (this, exc, "print failed");
                return false;
            }
        }

        public string pauseResumeLabel => isPaused ? "Resume" : "Pause";

        public Visibility visPauseControls => isPaused ? Visibility.Visible : Visibility.Collapsed;

        private readonly IPC  m_ipc = new IPC();
        iIpcForServer iPrintClient.ipc => m_ipc;

        /// <summary>
        /// Resume is sent without awaiting, but pause is awaited with the button disabled until it
        /// completes. isPaused flips after either path, and the label and pause-controls visibility
        /// are refreshed from it.
        /// </summary>
        public async void actPauseResume()
        {
            if (isPaused)
                m_ipc.resume();
            else
            {
                pauseResumeEnabled = false;
                NotifyOfPropertyChange (() => pauseResumeEnabled);
                await m_ipc.pause();
                pauseResumeEnabled = true;
                NotifyOfPropertyChange (() => pauseResumeEnabled);
            }
            isPaused = !isPaused;
            NotifyOfPropertyChange (() => pauseResumeLabel);
            NotifyOfPropertyChange (() => visPauseControls);
        }

        /// <summary>
        /// Nothing here re-enables the pause button after stop returns.
        /// </summary>
        public async void actStop()
        {
            pauseResumeEnabled = false;
            NotifyOfPropertyChange (() => pauseResumeEnabled);
            await m_ipc.stop();
        }

        public async void actManualRaise()
        {
            pauseResumeEnabled = false;
            NotifyOfPropertyChange (() => pauseResumeEnabled);
            // One absolute Z move on the manual-raise speed, sent over the same IPC channel as
            // pause and stop.
            await m_ipc.manualCommand (new MoveAbsCommand (eMoveAxis.Z, 60000, eSpeedKey.manualUpZ, eCommandConfirmation.AskAndRetry));
            pauseResumeEnabled = true;
            NotifyOfPropertyChange (() => pauseResumeEnabled);
        }
    }
}
