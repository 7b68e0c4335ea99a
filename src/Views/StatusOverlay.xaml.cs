/*
 * Keeps a set of status entries keyed by name and shows them as one line. The entries are updated
 * by StatusValue messages from the Caliburn.Micro event aggregator.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;

using Caliburn.Micro;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for StatusOverlay.xaml
    /// </summary>
    public partial class StatusOverlay : UserControl, IHandle<StatusValue>
    {
        public StatusOverlay()
        {
            InitializeComponent();

            //subscribe to events
            IoC.Get<IEventAggregator>().Subscribe(this);
        }

        //message handler
        async Task IHandle<StatusValue>.HandleAsync(StatusValue up, CancellationToken ct)
        {
            // Messages that arrive while the overlay is hidden are dropped, not queued, so entries
            // set then are lost.
            if (Visibility != System.Windows.Visibility.Visible) return;

            // A null or empty value deletes the key; removing a key that is not there does
            // nothing.
            if (String.IsNullOrEmpty(up.value))
                m_vals.Remove(up.key);
            else
                m_vals[up.key] = up.value;

            var txt = new StringBuilder(256);
            foreach (var val in m_vals)
            {
                // Entries join as key: value pairs split by semicolons, for example fps: 60; mode:
                // edit.
                if (txt.Length > 0) txt.Append("; ");
                txt.Append(val.Key);
                txt.Append(": ");
                txt.Append(val.Value);
            }
            tbStatus.Text = txt.ToString();
        }


        private readonly Dictionary<string, string> m_vals = new Dictionary<string, string>();
    }
}
