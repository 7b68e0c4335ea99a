/*
 * When a template cell enters edit mode, the first TextBox among the editing element's visual
 * children gets keyboard focus and all of its text selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DallaNo;

internal class MyCustomDataColumn : DataGridTemplateColumn
{
    protected override object PrepareCellForEdit (FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
    {
        var op = editingElement as ContentPresenter;
        var vc = MiscUtils.visualChildren<TextBox>(op);
        var tb = vc.FirstOrDefault();
        if (tb == null)
            return null;
        tb.Focus();
        tb.SelectAll();
        return null;
    }
}
