/*
 * Shows a user control whose hyperlink clicks are handed to the operating system shell.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the shell open the URI with its default handler.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
