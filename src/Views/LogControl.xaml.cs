/*
 * Keeps the log list scrolled to each newly added entry, and copies the log through the view model
 * when the Copy command runs. On load, the ItemsControl's ItemsSource property is watched. Each
 * new source gets a Capture that subscribes to its collection changes, and the previous Capture is
 * disposed so only the current source is followed. Each Add notification passes the added item
 * back to onItemAdded, which scrolls to that item's index.
 */
using Caliburn.Micro;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for LogControl.xaml
    /// </summary>
    public partial class LogControl : UserControl
    {
        private ScrollViewer scrollViewer;
        private Capture m_capture;

        public LogControl()
        {
            this.InitializeComponent();
        }

        private void ItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            var control = (ItemsControl)sender;
            control.Focus();
            // Taken as the first ScrollViewer in the control's visual tree. onItemAdded relies on
            // it, so scrolling to new entries starts only after Loaded.
            scrollViewer = control.visualChildren<ScrollViewer>().First();

            var dpd = TypeDescriptor.GetProperties(control)["ItemsSource"];
            // Loaded comes again each time the control is shown: the handler is added once.
            dpd.RemoveValueChanged(control, control_ItemsSourceChanged);
            dpd.AddValueChanged(control, control_ItemsSourceChanged);
            // Called directly so that a source already present at load time is captured, not only
            // sources set later.
            control_ItemsSourceChanged(control, null);
        }

        void control_ItemsSourceChanged(object sender, EventArgs e)
        {
            // Dispose any existing capture, then capture - if possible - anew.
            if (m_capture != null) 
            {
                m_capture.Dispose();
                m_capture = null;
            }
            var control = (ItemsControl)sender;
            // A source that does not implement INotifyCollectionChanged still gets a Capture, but
            // that Capture subscribes to nothing.
            m_capture = new Capture(this, control);
        }

        private void onItemAdded(ItemsControl control, object newItem)
        {
            int idx = control.Items.IndexOf(newItem);
            // A missing item gives -1 and no scroll. Otherwise the index is used as the vertical
            // offset, e.g. the item at index 42 scrolls to offset 42.
            if (-1 != idx)
                scrollViewer.ScrollToVerticalOffset(idx);
        }

        private void AlwaysCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ApplicationCommandsCopy(object sender, ExecutedRoutedEventArgs e)
        {
            // Copy the logs to the clipboard
            dynamic dc = this.DataContext;
            // Resolved at run time: the DataContext needs a parameterless actCopy method, or the
            // call throws.
            dc.actCopy();
        }

        /// <summary>
        /// Holds one subscription to a collection's changes; Dispose removes it.
        /// </summary>
        private class Capture: IDisposable
        {
            private readonly ItemsControl control;
            private readonly INotifyCollectionChanged incc;
            private readonly LogControl owner; 

            public Capture(LogControl owner, ItemsControl control)
            {
                this.owner = owner;
                this.control = control;
                this.incc = control.ItemsSource as INotifyCollectionChanged;
                if (null != incc)
                {
                    incc.CollectionChanged += incc_CollectionChanged;
                }
            }

            void incc_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                switch (e.Action)
                { 
                    case NotifyCollectionChangedAction.Add:
                        // Only the first item of an Add notification is scrolled to; all other
                        // actions are ignored.
                        var newItem = e.NewItems[0];
                        owner.onItemAdded(control, newItem);
                        break;
                }
            }

            public void Dispose()
            {
                if (null != incc)
                {
                    incc.CollectionChanged -= incc_CollectionChanged;
                }
            }
        }
    }
}
