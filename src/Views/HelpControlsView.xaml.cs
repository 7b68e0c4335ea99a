using System.Windows.Controls;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for HelpControlsView.xaml
    /// </summary>
    public partial class HelpControlsView : UserControl
    {
        /// <summary>
        /// Only loads the XAML content. There is no logic here.
        /// </summary>
        public HelpControlsView()
        {
            InitializeComponent();
        }
    }
}
