/*
 * Only loads the content declared in its XAML through InitializeComponent, adding no behaviour in
 * code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for ProfileButtonView.xaml
    /// </summary>
    public partial class ProfileButtonView : UserControl
    {
        public ProfileButtonView()
        {
            this.InitializeComponent();
        }
    }
}
