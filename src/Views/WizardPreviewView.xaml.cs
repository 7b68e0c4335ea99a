using System.Windows;
using System.Windows.Controls;
using DallaNo.ViewModels;

namespace DallaNo.Views
{
    public partial class WizardPreviewView : UserControl
    {
        public WizardPreviewView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the page its D3DImage, on which the layers are presented.
        /// </summary>
        private void image_Loaded(object sender, RoutedEventArgs e)
        {
            ((WizardPreviewViewModel)DataContext).viewLoaded(interopImage);
        }
    }
}
