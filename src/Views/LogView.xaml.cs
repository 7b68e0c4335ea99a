using System.Windows;

namespace DallaNo.Views
{
    /// <summary>
    ///  A scrolling log to show information to the user
    /// </summary>
    public partial class LogView : Window
    {
        /// <summary>
        /// A plain window; the log's content and layout live in the XAML.
        /// </summary>
        public LogView()
        {
            this.InitializeComponent();
        }
    }
}
