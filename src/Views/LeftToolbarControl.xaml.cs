/*
 * Binds the left toolbar's layout to the LeftToolbarVM from the IoC container, and routes button
 * clicks to view-model methods named after each button. While SupportsRestoreController reports
 * that a restore is possible, the last icon on the supports slider becomes a restore button with
 * red foreground and the label RESTORE. When no restore is possible, the icon goes back to its
 * normal colour and label. The icon and its text block are looked up on the first restore-state
 * change, once the visual tree exists.
 */
using Caliburn.Micro;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaNo.ViewControllers;
using DallaNo.ViewModels;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for LeftToolbarControl.xaml
    /// </summary>
    public partial class LeftToolbarControl : UserControl
    {
        private RoundVectorIcon iconSupports;
        private TextBlock tbSupports;

        private static readonly Color brushNormal = "#FF818181".parseColor();
        private static readonly Color brushRestore = "#FFA33A3A".parseColor();

        public LeftToolbarControl()
        {
            InitializeComponent();
            // Design-time instances stop here, skipping the view-model lookup and the controller
            // subscription.
            if (Execute.InDesignMode) return;
            layoutRoot.DataContext = IoC.Get<LeftToolbarVM>();

            SupportsRestoreController.instance.canRestoreChanged += supportRestoreChanged;
        }

        /// <summary>
        /// The conventions bind only a view's own names, so these buttons call their method as
        /// the conventions would.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            var b = (FrameworkElement)sender;
            // The button's Name is the method invoked on its DataContext, so renaming a button in
            // XAML changes which method it calls.
            Message.Invoke(b.DataContext, b.Name);
        }

        private void supportRestoreChanged(bool canRestore)
        {
            // Looked up on the first call rather than in the constructor, because the slider's
            // visual children exist only after it is rendered. The icon is the slider's last
            // RoundVectorIcon and the label is that icon's first TextBlock.
            if (tbSupports == null)
            {
                iconSupports = sliderSupports.visualChildren<RoundVectorIcon>().Last();
                tbSupports = iconSupports.visualChildren<TextBlock>().First();
            }
            if (canRestore)
            {
                // Supports editing is ended before the icon's click is switched over to restore.
                IoC.Get<LeftToolbarVM>().supports.deselectAndRetract();
                iconSupports.Click += SupportsRestoreController.instance.restore;
                iconSupports.iconForeground = brushRestore;
                tbSupports.Text = "RESTORE";
            }
            else
            {
                iconSupports.iconForeground = brushNormal;
                tbSupports.Text = "SUPPORT";
                // Removing the handler keeps a later click from restoring once a restore is no
                // longer offered.
                iconSupports.Click -= SupportsRestoreController.instance.restore;
            }
        }
    }
}
