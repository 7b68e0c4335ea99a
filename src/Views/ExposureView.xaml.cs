/*
 * A window for editing an exposure table. When the grid loads, it builds its columns from the view
 * model's titles. The Delete key removes the current row as long as more than one row remains.
 */
using DallaNo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace DallaNo.Views;

/// <summary>
/// Interaction logic for ExposureView.xaml
/// </summary>
public partial class ExposureView : WindowBase
{
    public ExposureView ()
        : base(false)
    {
        InitializeComponent();

        this.setupChromeCommands();
    }

    /// <summary>
    /// The layer thickness, then the exposure and bottom exposure of each resolution in
    /// Rez.all order, headed by the view model's titles.
    /// </summary>
    private void dataGrid_Loaded (object sender, RoutedEventArgs e)
    {
        var dg = (DataGrid)sender;
        var titles = ((ExposureViewModel)dg.DataContext).titles;
        dg.Columns.Add(new DataGridTextColumn { Header = "Layer thickness, μm", Binding = new Binding("layerThickness") });
        // Example: with two titles, the loop adds four columns after the thickness column, bound
        // to items[0].exposure, items[0].exposureBottom, items[1].exposure and
        // items[1].exposureBottom.
        for (int i = 0; i < titles.Length; i++)
        {
            dg.Columns.Add(new DataGridTextColumn { Header = titles[i] + " exposure, s", Binding = new Binding($"items[{i}].exposure") });
            dg.Columns.Add(new DataGridTextColumn { Header = titles[i] + " bottom exposure, s", Binding = new Binding($"items[{i}].exposureBottom") });
        }
    }

    private void dataGrid_PreviewKeyDown (object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete)
            return;
        
        if (sender is not DataGrid dg)
            return;

        if (dg.DataContext is not ExposureViewModel vm)
            return;

        // At least one row always stays in the table.
        if (vm.rows.Count <= 1)
            return;

        if (dg.CurrentItem is not ExposureViewModel.RowVM row)
            return;

        // e.Handled stays false, so the key press still continues to the DataGrid afterwards.
        vm.rows.Remove(row);
    }
}
