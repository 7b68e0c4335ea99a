using System.Windows.Controls;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for SupportsControl.xaml
    /// </summary>
    public partial class SupportsControl : UserControl
    {
        /// <summary>
        /// The named buttons have no handlers in this file.
        /// </summary>
        public SupportsControl()
        {
            InitializeComponent();
        }
    }
}
