using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views;
    /// <summary>
/// Interaction logic for DistortView.xaml
/// </summary>
public partial class DistortView : UserControl
{
    /// <summary>
    /// Its buttons bind by x:Name to view-model actions through Caliburn.Micro conventions.
    /// </summary>
    public DistortView ()
    {
        InitializeComponent();
    }
}
