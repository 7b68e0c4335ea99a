/*
 * Holds a message and a progress value for a progress screen, and mirrors them on the Windows
 * taskbar button. The constructor sets the taskbar state, and setProgress updates both the bound
 * percentage and the taskbar value. Deactivation stops taskbar updates and clears the state.
 */
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace DallaNo.ViewModels {
    class ProgressViewModel : Screen {
        public ProgressViewModel(string message, bool isIndeterminate = false) {
            this.message = MiscUtils.capitalize(message);
            this.isIndeterminate = isIndeterminate;
            if (isIndeterminate) {
                TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Indeterminate);
            } else {
                TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.Normal);
            }
        }

        public double progress { get; private set; }

        public string message { get; private set; }

        /// <summary>
        /// Takes a fraction from 0 to 1, while the bound property holds a percentage, so 0.25 shows
        /// as 25.
        /// </summary>
        public void setProgress(double val) {
            progress = val * 100;
            NotifyOfPropertyChange(() => progress);
            if (!m_deactivated)
                TaskbarManager.Instance.SetProgressValue(val);
        }

        /// <summary>
        /// Maps val in 0..1 onto 0..to; for example, to=0.5 and val=0.5 give 0.25.
        /// </summary>
        public void setProgressTo(double to, double val) {
            val *= to;
            setProgress(val);
        }

        public void setProgressFrom(double from, double val) {
            // Maps val onto from..1; for example, from=0.5 and val=0.5 give 0.75.
            val = from + (1-from) * val;
            setProgress(val);
        }

        public bool isIndeterminate { get; private set; }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken ct) {
            // Set first, so setProgress calls arriving after deactivation no longer write the
            // taskbar value.
            m_deactivated = true;
            await base.OnDeactivateAsync(close, ct);
            TaskbarManager.Instance.SetProgressState(TaskbarProgressBarState.NoProgress);
        }

        private bool m_deactivated;
    }
}
