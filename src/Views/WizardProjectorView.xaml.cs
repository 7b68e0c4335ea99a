/*
 * Builds this user control from its XAML markup when it is constructed.
 */
using System.Windows.Controls;

namespace DallaNo.Views
{
    public partial class WizardProjectorView : UserControl
    {
        public WizardProjectorView()
        {
            InitializeComponent();
        }
    }
}
