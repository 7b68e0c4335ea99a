/*
 * Runs the print as the last wizard page and shows its progress and time estimate. The constructor
 * that takes an IPC starts impl at once. impl prints the layers through Printer.printAsync and, on
 * success, switches the page to the done state. It then waits for the user's final Continue before
 * PageTask completes. Until printing finishes, Continue toggles pause and resume through the IPC
 * object, and Cancel asks it to stop.
 */
using System;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Print;

namespace DallaNo.ViewModels
{
    class WizardPrintingViewModel : SimpleWizardPage , iWizzardPageWithProgress
    {
        public enum eVisualState : byte { Pending, Done }
        private readonly Task<bool> task;

        public PrintTimeEstimate timeEstimate
        {
            get { return m_timeEst;  }
        }

        public double progress { get; private set; }
        void iWizzardPageWithProgress.setProgress(double val)
        {
            this.progress = val * 100.0;
            NotifyOfPropertyChange(() => progress);
            // Example: with 1800 layers and val 0.5, iProgress becomes 901.
            iProgress = (int)Math.Round(val * iTotal) + 1; //iLayer is first. Progress shows complete
            NotifyOfPropertyChange(() => iProgress);
            m_timeEst.progress(val);
        }
        /// <summary>
        /// Returns the print task from impl rather than the base completion source, so it completes
        /// only after printing and the final Continue.
        /// </summary>
        public override Task<bool> PageTask
        {
            get { return this.task; }
        }
        public int iProgress { get; private set; } = 1;
        public int iTotal { get; private set; }

        private readonly IPC m_ipc;

        public WizardPrintingViewModel()
        {
            // This constructor fills in fixed display values and starts no print; task and m_ipc
            // stay null.
            iTotal = 1800;
            iProgress = 105;
            btnContinue = "DONE";
            CanContinue = true;
            progress = 33.3;
            m_timeEst = new PrintTimeEstimate();
        }
        public WizardPrintingViewModel(IPC ipc, PrintContext context, Layers layers)
        {
            m_ipc = ipc;
            btnContinue = "PAUSE";
            containerState = eWizardContainerState.stateCollapsed;
            CanContinue = true;

            task = impl(context, layers);
            
            iTotal = layers.getLayersCount();
        }

        bool m_complete;
        public eVisualState visualState
        {
            get
            {
                if (!m_complete)
                    return eVisualState.Pending;

                return eVisualState.Done;
                
            }
        }

        PrintTimeEstimate m_timeEst;
        private async Task<bool> impl(PrintContext context, Layers layers)
        {
            var iv = IoC.Get<RenderView>();

            // The estimate is created for this print and disposed once printing and printFinished
            // are done. A failed print returns false from inside the using block and never reaches
            // the done state.
            using (m_timeEst = new PrintTimeEstimate(layers.getLayersCount(), layers.umLayerThickness, context.profile, iv.supports))
            {
                NotifyOfPropertyChange(() => timeEstimate);
                PrintTimeProfiler.start();
                bool printed = await Printer.printAsync(layers, context);
                PrintTimeProfiler.finish();

                if (!printed)
                {
                    return false;
                }

                await context.printFinished();
            }

            // After a successful print, Cancel is disabled and the button reads DONE, so the next
            // Continue goes to the base page.
            m_complete = true;

            CanCancel = false;
            btnContinue = "DONE";

            NotifyOfPropertyChange(() => CanCancel);
            NotifyOfPropertyChange(() => btnContinue);
            NotifyOfPropertyChange(() => timeEstimate);
            NotifyOfPropertyChange(() => visualState);

            // Waits on the base completion source, which the final Continue sets to true.
            return await base.PageTask;
        }
        override public async void Cancel()
        {
            CanCancel = false;
            NotifyOfPropertyChange(() => CanCancel);
            // Cancel only disables itself and stops the IPC; the page's result still comes from
            // impl.
            await m_ipc.stop(); 
        }
        bool isPaused = false;
        override public async void Continue()
        {
            // Once printing is complete, Continue finishes the page instead of pausing.
            if (m_complete)
            {  
                base.Continue();
                return;
            }

            if (!CanContinue)
            {
                return;
            }
            if (isPaused)
            {
                m_ipc.resume();
                btnContinue = "PAUSE";
                NotifyOfPropertyChange(() => btnContinue);
                isPaused = false;
                return;
            }

            // The button stays disabled while the pause request is awaited, so further presses are
            // ignored until the pause completes.
            CanContinue = false;
            NotifyOfPropertyChange(() => CanContinue);
            m_timeEst.pause();
            await m_ipc.pause();
            CanContinue = true;
            btnContinue = "RESUME";
            NotifyOfPropertyChange(() => CanContinue);
            NotifyOfPropertyChange(() => btnContinue);
            isPaused = true;
        }
    }
}
