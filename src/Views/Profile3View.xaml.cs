/*
 * Only loads the content declared in its XAML through InitializeComponent, adding no behaviour in
 * code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DallaNo.Views;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for Profile3View.xaml
    /// </summary>
    public partial class Profile3View : UserControl
    {
        public Profile3View()
        {
            this.InitializeComponent();
        }
    }
}
