/*
 * Base for wizard pages whose PageTask completes through a shared TaskCompletionSource: Continue
 * completes it with true and Cancel with false. TrySetResult means only the first of these calls
 * sets the result, and later calls do nothing.
 */
using Caliburn.Micro;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace DallaNo.ViewModels
{
    public abstract class SimpleWizardPage : PropertyChangedBase, iWizardPage
    {
        public eWizardContainerState containerState { get; protected set; }
        public string btnContinue { get; protected set; } = "CONTINUE";
        public bool CanCancel { get; protected set; } = true;

        bool m_CanContinue = true;
        protected readonly TaskCompletionSource<bool> m_tcs = new TaskCompletionSource<bool>();

        public bool CanContinue
        {
            get { return m_CanContinue; }
            // Raises a change notification only when the value actually changes.
            protected set
            {
                if (value == m_CanContinue)
                {
                    return;
                }
                m_CanContinue = value;
                NotifyOfPropertyChange(() => CanContinue);
            }
        }

        public virtual Task<bool> PageTask
        {
            get
            {
                return m_tcs.Task;
            }
        }
        public virtual void Continue()
        {
            m_tcs.TrySetResult(true);
        }
        public virtual void Cancel()
        {
            m_tcs.TrySetResult(false);
        }
    }
}
