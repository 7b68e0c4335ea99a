/*
 * Runs slicing as a LongTask started on the render view, and shows its progress and recent log
 * messages. start creates the task and the view model, starts slicing and routes task progress to
 * setProgress. The private constructor hooks logger messages, and deactivation unhooks them. Each
 * entry is timed from the creation of the view model and inserted newest first on the UI thread.
 */
using System.Threading;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo.ViewModels {
    /// <summary>
    /// Open a dialog view (through view model) with progress and abort buton
    /// </summary>
    internal class SliceProgressViewModel : ProgressViewModel {
        private readonly LongTask task;
        public ObservableCollection<LogEntrtyVM> entries { get; private set; } = new ObservableCollection<LogEntrtyVM>();
        private readonly DateTime m_dtStarted = DateTime.UtcNow;

        /// <summary>
        /// Designer constructor that adds sample entries. It has no task, so cancel returns false.
        /// </summary>
        public SliceProgressViewModel() : base("slicing, please wait…") {
            if (Caliburn.Micro.Execute.InDesignMode) {
                entries.Add(new LogEntrtyVM(eLogLevel.Error, "Error"));
                entries.Add(new LogEntrtyVM(eLogLevel.Warning, "Warn"));
                entries.Add(new LogEntrtyVM(eLogLevel.Info, "Info"));
                entries.Add(new LogEntrtyVM(eLogLevel.Debug, "Debug"));
            }
        }

        public static SliceProgressViewModel start(Window ownerWindow) {
            LogEntrtyVM.ensureInitialized();
            var task = new LongTask();
            // The view model is created before slicing starts, so its logger subscription is in
            // place first.
            var vm = new SliceProgressViewModel(task);

            var res = IoC.Get<iModelConfig>().getResolution(false);

            var view = IoC.Get<RenderView>();
            view.StartSlicing(res, (byte)Settings.instance.antiAliasing, task);

            task.evtProgress += vm.setProgress;

            return vm;
        }

        private SliceProgressViewModel(LongTask task) : base("slicing, please wait…") {
            this.task = task;
            Logger.instance.evtMessage += logger_message;
        }

        public Task<object> Task {
            get { return task.Task; }
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken ct) {
            await base.OnDeactivateAsync(close, ct);
            Logger.instance.evtMessage -= logger_message;
        }

        private void logger_message(eLogLevel level, string message) {
            // Only levels not greater than Info in enum order are kept.
            if (level > eLogLevel.Info)
                return;
            var le = new LogEntrtyVM(level, DateTime.UtcNow - m_dtStarted, message);
            // The bound collection is changed only on the UI thread.
            Execute.BeginOnUIThread(() => {
                entries.Insert(0, le);
            });
        }

        /// <summary>
        /// Returns false when there is no task; otherwise returns LongTask.cancel's result.
        /// </summary>
        public bool cancel() {
            if (task == null)
                return false;
            return task.cancel();
        }
    }
}
