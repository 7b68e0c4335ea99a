/*
 * Builds this splash screen window from its XAML markup on construction.
 */
using System.Windows;

namespace DallaNo.Views
{
    public partial class SplashScreenView : Window
    {
        public SplashScreenView()
        {
            InitializeComponent();
        }
    }
}
