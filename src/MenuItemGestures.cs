/*
 * Lets a PreviewKeyDown handler trigger menu commands by the shortcut text shown on menu items.
 * RaiseMenuItemClickOnKeyGesture walks the menu tree depth-first and compares each parsed
 * InputGestureText with the pressed keys. The first match goes to simulateClick, which calls
 * methods on the item's DataContext through Caliburn.Micro's Message, and the key event is marked
 * handled.
 */
using Caliburn.Micro;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DallaNo {
    internal static class MenuItemGestures {
        /// <summary>
        /// Executed on PreviewKeyDown it find MenuItem 
        /// with InputGestureText matching key combination 
        /// in args, calls Action on menuitem.DataContext 
        /// with name of menuitem's Click event handler
        /// </summary>
        /// <param name="control">parent control for sub items of menu</param>
        /// <param name="args">args from PreviewKeyDown</param>
        /// <returns>true if found matching menu item</returns>
        public static bool RaiseMenuItemClickOnKeyGesture(
                this ItemsControl control, KeyEventArgs args) {
            // Passes true, so gesture text that KeyGestureConverter cannot parse throws instead of
            // being skipped.
            return RaiseMenuItemClickOnKeyGesture(control, args, true);
        }
        public static bool RaiseMenuItemClickOnKeyGesture(
                    this ItemsControl control, KeyEventArgs args, 
                    bool throwOnError) {
            if(args == null) { throw new ArgumentNullException("e"); }
            if(control == null || control.Items == null) { return false; }
            KeyGestureConverter kgc = new KeyGestureConverter();
            // Items that are not MenuItem objects, such as separators, are skipped, and their
            // children are not searched either.
            foreach(MenuItem mi in control.Items.OfType<MenuItem>()) {
                if(!String.IsNullOrWhiteSpace(mi.InputGestureText)) {
                    KeyGesture kgt = null;
                    if(throwOnError) {
                        kgt = kgc.ConvertFrom(mi.InputGestureText) as KeyGesture;
                    } else {
                        try {
                            kgt = kgc.ConvertFrom(mi.InputGestureText) 
                                as KeyGesture;
                        } catch {
                        }
                    }
                    // Only the key and modifiers in args are compared with the gesture, so no
                    // target element is given.
                    if(kgt != null && kgt.Matches(null, args)) {
                        simulateClick(mi);
                        args.Handled = true;
                        return true;
                    }
                }

                // Submenus are searched after the item's own gesture, so a parent's match wins
                // over its children.
                if(RaiseMenuItemClickOnKeyGesture(mi, args, throwOnError)) {
                    return true;
                }
            }
            return false;
        }

        private static void simulateClick(this MenuItem mi) {
            // A hidden or collapsed item invokes nothing, yet the caller still marks the key as
            // handled.
            if(mi.Visibility != Visibility.Visible) { return; }

            string message = Message.GetAttach(mi);
            if(!MiscUtils.isEmpty(message)) {
                // Example: the attach text "[Event Click] = [Action Save]" becomes "Click = Action
                // Save" and splits into Click, =, Action, Save; the last token, Save, is invoked
                // on the DataContext.
                string[] prms = message.Replace("[", String.Empty)
                    .Replace("]", String.Empty).Replace("Event", String.Empty)
                    .Trim().Split(new[] { ' ' }, 
                        StringSplitOptions.RemoveEmptyEntries);

                if(prms.Length >= 2 && !MiscUtils.notEqual(prms[0], "Click")) {
                    string method = prms.Last();
                    Message.Invoke(mi.DataContext, method);
                }
            }

            // Runs in addition to the attach-based call above, so an item with both a name and a
            // Click attach text invokes two methods.
            string miName = mi.Name;
            if(!String.IsNullOrEmpty(miName)) {
                Message.Invoke(mi.DataContext, miName);
            }
        }
    }
}
