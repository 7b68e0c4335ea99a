using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views;

    /// <summary>
/// Interaction logic for PrintView.xaml
/// </summary>
public partial class PrintView : UserControl
{
    /// <summary>
    /// textBlock and pBar bind by name to view-model properties through Caliburn.Micro.
    /// </summary>
    public PrintView ()
    {
        InitializeComponent();
    }
}
