using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views;

/// <summary>
/// Interaction logic for LicenseView.xaml
/// </summary>
public partial class LicenseView : WindowBase
{
    /// <summary>
    /// Its OK button binds by name to a view-model method through Caliburn.Micro.
    /// </summary>
    public LicenseView()
        : base(false)
    {
        InitializeComponent();
    }
}
