/*
 * Drives the print wizard as a sequence of pages. start begins slicing on the render view, creates
 * the print context with this object as its print client, and launches impl. impl activates each
 * page and awaits its PageTask. A false result from any page closes that page and ends the wizard
 * with false. Progress from slicing and from the printer is forwarded on the UI thread to
 * whichever active page accepts progress.
 */
using System.Threading;
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Print;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace DallaNo.ViewModels
{
    class WizardViewModel : Conductor<iWizardPage>, iPrintClient
    {
        Task<bool> impl_task;

        public static async Task<WizardViewModel> start(Window ownerWindow)
        {
            LogEntrtyVM.ensureInitialized();

            LongTask taskSlicing = new LongTask();
            var vm = new WizardViewModel(taskSlicing);
            var rv = IoC.Get<RenderView>();
            // Slicing starts before the context is awaited, so it runs while the print context is
            // being created and while the first pages are shown.
            rv.StartSlicing(IoC.Get<iModelConfig>().getResolution(false), (byte)Settings.instance.antiAliasing, taskSlicing);

            taskSlicing.evtProgress += vm.setProgress;

            var context = await PrintContext.create(vm);

            vm.m_context = context;

            vm.impl_task = vm.impl();
            return vm;
        }

        readonly IPC m_ipc = new IPC();

        public WizardViewModel()
        {
            // Outside design mode this constructor leaves taskSlicing and the context null; start
            // uses the private constructor instead.
            if (Execute.InDesignMode)
            {
                ActivateItemAsync(new WizardBeginViewModel());
                return;
            }
        }

        private readonly LongTask taskSlicing = null;
        PrintContext m_context;

        protected override async Task OnDeactivateAsync(bool close, CancellationToken ct)
        {
            if (taskSlicing != null)
            {
                // Slicing is cancelled before base deactivation and the context is disposed after
                // it. The context can still be null if start has not reached the assignment.
                taskSlicing.cancel();
            }

            await base.OnDeactivateAsync(close, ct);
            m_context?.Dispose();
        }

        private WizardViewModel(LongTask longTask)
        {
            this.taskSlicing = longTask;
        }
        public Task Task
        {
            get { return this.impl_task; }
        }

        private void setProgress(double f)
        {
            // The target page is chosen at call time, so progress goes to whatever page is active,
            // or is dropped when that page does not take progress.
            iWizzardPageWithProgress p = ActiveItem as iWizzardPageWithProgress;

            if (p == null)
            {
                return;
            }
            Execute.BeginOnUIThread(() =>
            {
                p.setProgress(f);
            });                         
        }
        #region implement iPrintClient
        void iPrintClient.logMessage(eLogLevel level, string message)
        {
            Logger.instance.logMessage(level, eSourceComponent.Printer, eSourceFilter.Default, message);
        }
        void iPrintClient.progress(double complete)
        {
            setProgress(complete);
        }
        Task<System.Windows.MessageBoxResult> iPrintClient.confirm(string question, System.Windows.MessageBoxButton buttons)
        {
            return MiscUtils.OnGuiThread(() =>
            {
                return MiscUtils.showConfirmation(this, question, buttons, MessageBoxImage.Question);
            });
        }
        iIpcForServer iPrintClient.ipc
        {
            get { return m_ipc; }
        }
        #endregion

        IEnumerable<iWizardPage> wizzardPages()
        {
            // Pages are produced lazily, so this check runs again after the run-home page's task
            // finishes. The Home and RunHome pages repeat until homing is reported complete.
            while (!m_context.controller.homingCycleComplete)
            {
                yield return new WizardHomeViewModel();
                yield return new WizardRunHomeViewModel(this.m_context);
            }

            yield return new WizardBeginViewModel();
            yield return new WizardProjectorViewModel(this.m_context);
            // The slicing page appears only while slicing is unfinished, and it yields true only
            // once slicing has completed, before Result is read.
            if (!taskSlicing.Task.IsCompleted)
            {
                yield return new WizardSlicingViewModel(taskSlicing.Task);
            }
            var layers = taskSlicing.Task.Result as iLayers;
            // The same Layers object feeds both the preview page and the printing page.
            var slicedLayers = new Layers(layers);
            yield return new WizardPreviewViewModel(slicedLayers);
            yield return new WizardPrintingViewModel(this.m_ipc, this.m_context, slicedLayers);
        }

        private async Task<bool> impl()
        {
            foreach (iWizardPage page in wizzardPages())
            {
                ActivateItemAsync(page);
                if (false == await page.PageTask)
                {
                    DeactivateItemAsync(ActiveItem, true);
                    return false;
                }
            }
            // After the last page completes with true, it is closed and the wizard returns true.
            DeactivateItemAsync(ActiveItem, true);
            return true;
        }
    }
}
