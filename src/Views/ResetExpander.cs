/*
 * An Expander whose header template holds a reset button, with ResetClick handlers forwarded to
 * that button's Click. OnApplyTemplate finds the button inside the HeaderSite's own template and
 * attaches the stored handlers, while add and remove update both the field and the current button.
 */
using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views
{
    public class ResetExpander : Expander
    {
        private RoundVectorIcon resetButton;
        /// <summary>
        /// Holds every handler added, so OnApplyTemplate attaches them to each new button.
        /// </summary>
        private RoutedEventHandler m_ResetClick;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A template without HeaderSite, or without resetButton inside it, throws instead of
            // leaving the event unwired.
            var site = (Control)GetTemplateChild("HeaderSite");
            if(site == null)
                throw new System.ApplicationException("The template must have the 'HeaderSite' child.");

            // Applying the site's template first makes its named parts exist before FindName looks
            // for resetButton.
            site.ApplyTemplate();
            resetButton = (RoundVectorIcon)site.Template.FindName("resetButton", site);
            if(resetButton == null)
                throw new System.ApplicationException("The template for the HeaderSite must have the 'resetButton' child.");

            if(m_ResetClick != null)
            {
                resetButton.Click += m_ResetClick;
            }
        }

        public event RoutedEventHandler ResetClick
        {
            add
            {
                // Before the button exists, handlers are only kept.
                m_ResetClick += value;
                if(resetButton != null)
                    resetButton.Click += value;
            }
            remove
            {
                // Removal also works before any template is applied, since only the stored
                // delegate changes then.
                m_ResetClick -= value;
                if(resetButton != null)
                    resetButton.Click -= value;
            }
        }

    }
}
