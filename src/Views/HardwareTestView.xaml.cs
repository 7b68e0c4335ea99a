using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for HardwareTestView.xaml
    /// </summary>
    public partial class HardwareTestView : UserControl
    {
        /// <summary>
        /// This class constructs the view, and calls the jog buttons' methods on their axis; everything else is
        /// declared in the XAML.
        /// </summary>
        public HardwareTestView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A jog button's Tag names the method of its axis (manualX or manualZ, its DataContext).
        /// </summary>
        private void jog_Click(object sender, RoutedEventArgs e)
        {
            var b = (FrameworkElement)sender;
            Caliburn.Micro.Message.Invoke(b.DataContext, (string)b.Tag);
        }
    }
}
