/*
 * Supplies an attached bool property, Handled, that makes an element swallow mouse input. Setting
 * it to true subscribes handlers that mark MouseDown, MouseUp, MouseMove and MouseLeave as
 * handled. Setting it to false removes those handlers. Because the button and move events bubble,
 * marking them handled keeps ancestors' ordinary handlers from seeing those events when they start
 * on the element.
 */
using System.Windows;
using System.Windows.Input;

namespace DallaNo.Views
{
    public static class MouseHandler
    {
        /// <summary>
        /// The default is false, so handlers are attached only once an element sets the property to
        /// true.
        /// </summary>
        public static DependencyProperty HandledProperty = DependencyProperty.RegisterAttached(
            "Handled",
            typeof(bool),
            typeof(MouseHandler),
            new PropertyMetadata(false, propChanged));

        public static void SetHandled(UIElement element, bool value)
        {
            element.SetValue(HandledProperty, value);
        }

        public static bool GetHandled(UIElement element)
        {
            return (bool)element.GetValue(HandledProperty);
        }

        private static void propChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool oldval = (bool)e.OldValue;
            bool newval = (bool)e.NewValue;
            // Guards against adding or removing the same handlers twice.
            if (oldval == newval) return;
            // The cast throws if the property is set on a DependencyObject that is not a
            // UIElement.
            UIElement elt = (UIElement)d;
            if (newval)
            { 
                elt.MouseDown += elt_MouseDown;
                elt.MouseUp += elt_MouseUp;
                elt.MouseLeave += elt_MouseLeave;
                elt.MouseMove += elt_MouseMove;
            }
            else
            { 
                elt.MouseDown -= elt_MouseDown;
                elt.MouseUp -= elt_MouseUp;
                elt.MouseLeave -= elt_MouseLeave;
                elt.MouseMove -= elt_MouseMove;
            }
        }

        private static void elt_MouseLeave(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        private static void elt_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private static void elt_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        private static void elt_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
