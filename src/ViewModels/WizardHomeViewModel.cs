/*
 * Wizard page that relies entirely on SimpleWizardPage for its Continue and Cancel result.
 */
namespace DallaNo.ViewModels
{
    public class WizardHomeViewModel : SimpleWizardPage
    {
        public WizardHomeViewModel()
        {
        }
    }
}
