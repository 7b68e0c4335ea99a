using System.Windows;

namespace DallaNo.Views;

/// <summary>
/// Interaction logic for LicenseUpgradeView.xaml
/// </summary>
public partial class LicenseUpgradeView : WindowBase
{
    /// <summary>
    /// Its Cancel and OK buttons bind by name to view-model methods through Caliburn.Micro.
    /// </summary>
    public LicenseUpgradeView()
        : base(false)
    {
        InitializeComponent();
    }
}
