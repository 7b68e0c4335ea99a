/*
 * Gives iRenderWindow the XAML host element to render into and its interopImage, while reporting a
 * zero window handle instead of a native window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for LayersView.xaml
    /// </summary>
    public partial class LayersView:UserControl, iRenderWindow
    {
        public LayersView()
        {
            InitializeComponent();
        }

        IntPtr iRenderWindow.hwnd => IntPtr.Zero;
        public FrameworkElement renderElement => host;
        D3DImage iRenderWindow.interopImage => interopImage;
    }
}
