using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views;

    /// <summary>
/// Interaction logic for PrintView.xaml
/// </summary>
public partial class PrintView : UserControl
{
    /// <summary>
    /// message, progress and the act… buttons bind by name to the view model through Caliburn.Micro.
    /// </summary>
    public PrintView ()
    {
        InitializeComponent();
    }
}
