/*
 * Wizard page for the automatic shutdown option. The shutdown property starts from the print
 * context's value, and each set writes through to the context.
 */
using DallaNo.Print;

namespace DallaNo.ViewModels
{
    public class WizardProjectorViewModel : SimpleWizardPage
    {
        private PrintContext m_context;
        private bool m_shutdown;
        internal WizardProjectorViewModel(PrintContext context)
        {
            m_context = context;
            m_shutdown = context.automaticShutdown;
        }
        public bool shutdown
        {
            set
            {
                m_shutdown = value;
                m_context.setAutoShutdown(value);
            }
            get
            {
                return m_shutdown;
            }
        }
    }
}
