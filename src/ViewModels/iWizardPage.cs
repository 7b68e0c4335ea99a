using System.ComponentModel;
using System.Threading.Tasks;

namespace DallaNo.ViewModels
{
    public enum eWizardContainerState: byte
    {
        /// <summary>
        /// A byte-backed enum holding the two layout states of the wizard container.
        /// </summary>
        stateNormal, stateCollapsed
    }

    public interface iWizardPage : INotifyPropertyChanged
    {
        /// <summary>
        /// either throws (closing the session) or true if the next page can be open, false -otherwise
        /// </summary>
        Task<bool> PageTask { get; }

        bool CanContinue { get; }

        void Continue();

        bool CanCancel { get; }

        void Cancel();

        string btnContinue { get; }

        eWizardContainerState containerState { get; }
    }

    interface iWizzardPageWithProgress
    {
        void setProgress(double val);
    }
}
