/*
 * Exposes the foregrounds of the logo's two named parts, solus and contour, as brush properties so
 * each part can be recoloured separately. These are plain CLR properties, not dependency
 * properties.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for LogoControl.xaml
    /// </summary>
    public partial class LogoControl : UserControl
    {
        public LogoControl()
        {
            InitializeComponent();
        }

        public Brush brushSolus
        {
            get { return solus.Foreground; }
            set { solus.Foreground = value; }
        }

        public Brush brushContour
        {
            get { return contour.Foreground; }
            set { contour.Foreground = value; }
        }
    }
}
