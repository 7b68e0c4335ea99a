/*
 * Shows rendering timings from RenderStatValue messages as one line of text. The control
 * subscribes to the Caliburn.Micro event aggregator once its grid has loaded.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using DallaNo.Interop;
using Caliburn.Micro;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for PerformanceOverlay.xaml
    /// </summary>
    public partial class PerformanceOverlay : UserControl, IHandle<RenderStatValue>
    {
        public PerformanceOverlay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Subscribing here rather than in the constructor means no messages arrive before the
        /// control is loaded.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            //subscribe to events
            IoC.Get<IEventAggregator>().Subscribe(this);
        }

        //message handler
        async Task IHandle<RenderStatValue>.HandleAsync(RenderStatValue message, CancellationToken ct)
        {
            var sb = new StringBuilder(64);
            // Both times print with one decimal, so 16.666 and 33.33 become 16.7 and 33.3.
            sb.AppendFormat("Rendering: {0:F1} ms average, {1:F1} ms worst", message.msAverage, message.msWorst);
            tbFPS.Text = sb.ToString();
        }
    }
}
