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
        /// This class only constructs the view; everything else is declared in the XAML.
        /// </summary>
        public HardwareTestView()
        {
            this.InitializeComponent();
        }
    }
}
