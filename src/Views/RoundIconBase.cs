/*
 * Gives derived round icons shared mouse behavior. The mouse handlers move an icon between normal,
 * hover and down visual states through the abstract gotoState, and a left-button release raises
 * Click. When isRadio is set, a release flips the isChecked dependency property, and that
 * property's change callback drives the state. While a radio icon is checked, enter, leave and
 * press leave the state alone. Disabling the control dims it to half opacity and stops hit
 * testing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DallaNo.Views
{
    /// <summary>
    /// Base icon for buttons and other simple clickable icons. Supports Visual States for Hover, Down.
    /// </summary>
    public abstract class RoundIconBase : UserControl
    {
        public RoundIconBase()
        {
            // Skipped in design mode, so the designer never dims the control.
            if (Caliburn.Micro.Execute.InDesignMode) return;

            this.IsEnabledChanged += isEnabledChanged;
        }

        private void isEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                this.Opacity = 1.0;
                this.IsHitTestVisible = true;
            }
            else
            {
                this.Opacity = 0.5;
                this.IsHitTestVisible = false;
            }
        }

        //IsChecked attribute.. for a ToggleButton
        public static DependencyProperty isCheckedProperty = DependencyProperty.Register("isChecked", typeof(bool), typeof(RoundIconBase),
            new PropertyMetadata(IsCheckedChanged));

        public bool isRadio { get; set; }
        public bool isChecked
        {
            get { return (bool)GetValue(isCheckedProperty); }
            set { SetValue(isCheckedProperty, value); }
        }
        static void IsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (RoundIconBase)d;
            var isChecked = (bool)e.NewValue;

            // Any change of isChecked switches the visual state, even when isRadio is false; true
            // maps to down and false to normal.
            ctrl.gotoState(isChecked ? eVisualState.stateDown : eVisualState.stateNormal);
        }

        bool isDown
        {
            // Only a checked radio counts as down; a checked non-radio icon still responds to
            // hover and press.
            get { return isRadio && isChecked; }
        }

        protected enum eVisualState : byte { stateNormal, stateHover, stateDown };
        protected abstract void gotoState(eVisualState s);

        protected void circle_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!isDown)
            {
                gotoState(eVisualState.stateHover);
            }
        }

        protected void circle_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!isDown)
            {
                gotoState(eVisualState.stateNormal);
            }
        }

        protected void circle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!isDown)
            {
                gotoState(eVisualState.stateDown);
            }
        }

        public event RoutedEventHandler Click;

        protected void circle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isRadio)
            {
                if (isChecked)   //if we're the radio and we're checked, toggle checked --> false
                {
                    isChecked = false;
                    // Unchecking has already set the state to normal through the callback; hover
                    // is set after it because the pointer is still over the icon.
                    gotoState(eVisualState.stateHover);
                }
                else
                {
                    isChecked = true;    //radio is being checked off
                }
            }
            else
            {
                gotoState(eVisualState.stateHover);
            }

            Click?.Invoke(this, null);
        }
    }
}
