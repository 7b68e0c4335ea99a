using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views;
    /// <summary>
/// Interaction logic for HelpDisplaysView.xaml
/// </summary>
public partial class HelpDisplaysView : UserControl
{
    /// <summary>
    /// Its buttons bind by x:Name to view-model actions through Caliburn.Micro conventions.
    /// </summary>
    public HelpDisplaysView ()
    {
        InitializeComponent();
    }
}
