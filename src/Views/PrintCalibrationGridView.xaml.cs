/*
 * A window with the standard caption commands bound; it uses ordinary maximize behaviour because
 * false goes to WindowBase.
 */
using System.Windows;

namespace DallaNo.Views;

/// <summary>
/// Interaction logic for PrintCalibrationGridView.xaml
/// </summary>
public partial class PrintCalibrationGridView : WindowBase
{
    public PrintCalibrationGridView()
        : base(false)
    {
        InitializeComponent();

        this.setupChromeCommands();
    }
}
