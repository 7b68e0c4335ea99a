/*
 * Wizard page for homing that the user cannot continue. Each read of PageTask calls
 * Printer.homeAsync with the print context and returns that new task.
 */
using Caliburn.Micro;
using DallaNo.Print;
using System.Threading.Tasks;

namespace DallaNo.ViewModels
{
    class WizardRunHomeViewModel : SimpleWizardPage
    {
        private readonly PrintContext context;

        public WizardRunHomeViewModel(PrintContext context)
        {
            this.context = context;
            this.CanContinue = false;
            this.containerState = eWizardContainerState.stateCollapsed;
        }

        public override Task<bool> PageTask
        {
            get
            {
                return Printer.homeAsync(context);
            }
        }
    }
}
