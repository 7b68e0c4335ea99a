/*
 * Wizard page shown while slicing is still running. Its PageTask races the slicing task against
 * the base Continue and Cancel result.
 */
using System.Threading.Tasks;
using Caliburn.Micro;

namespace DallaNo.ViewModels
{
    public class WizardSlicingViewModel : SimpleWizardPage, iWizzardPageWithProgress
    {
        private readonly Task<bool> m_task;
        
        public WizardSlicingViewModel(Task task)
        {
            this.m_task = impl(task);
            // Continue is disabled, so the page ends either by slicing finishing or by Cancel.
            CanContinue = false;
            this.containerState = eWizardContainerState.stateCollapsed;
        }
        async Task<bool> impl(Task tSlicing)
        {
            var tUser = base.PageTask;
            // If slicing finishes first, the result is true, and a Cancel first gives false. A
            // Continue before slicing finishes reaches the exception.
            Task tFirst = await Task.WhenAny(tSlicing, tUser);
            if (tFirst == tUser)
            {
                if (!tUser.Result)
                {
                    return false;
                }
            }
            if (tFirst == tSlicing)
            {
                return true;
            }
            throw new System.ApplicationException("Unexpected calls sequence");
        }
        public override Task<bool> PageTask
        {
            get { return m_task; }
        }

        public double progress { get; private set; }
        void iWizzardPageWithProgress.setProgress(double val)
        {
            this.progress = val * 100.0;
            NotifyOfPropertyChange(() => progress);
        }
    }
}
