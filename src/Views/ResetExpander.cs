using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views
{
    public class ResetExpander : Expander
    {
        private RoundVectorIcon resetButton;
        /// <summary>
        /// Holds handlers added before the template is applied; OnApplyTemplate moves them onto the
        /// button.
        /// </summary>
        private RoutedEventHandler m_ResetClick;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            var site = (Control)GetTemplateChild("HeaderSite");
            if(site == null)
                throw new System.ApplicationException("The template must have the 'HeaderSite' child.");

            // The header's own template must be applied before FindName can see the button inside
            // it.
            site.ApplyTemplate();
            resetButton = (RoundVectorIcon)site.Template.FindName("resetButton", site);
            if(resetButton == null)
                throw new System.ApplicationException("The template for the HeaderSite must have the 'resetButton' child.");

            if(m_ResetClick != null)
            {
                resetButton.Click += m_ResetClick;
                m_ResetClick = null;
            }
        }

        public event RoutedEventHandler ResetClick
        {
            add
            {
                // Before the button exists, handlers are queued instead of attached.
                if(resetButton == null)
                    m_ResetClick += value;
                else
                    resetButton.Click += value;
            }
            remove
            {
                if(resetButton == null)
                    m_ResetClick -= value;
                else
                    resetButton.Click -= value;
            }
        }

    }
}
