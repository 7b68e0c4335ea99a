using DallaNo.Utils;
using System;
using System.Windows;
using System.Windows.Interop;

namespace DallaNo.Views
{
    /// <summary>
    /// can be implemented either as XAML element, or a window
    /// </summary>
    public interface iRenderWindow
    {
        /// <summary>
        /// The D3DImage through which native rendering is presented in WPF.
        /// </summary>
        System.Windows.Interop.D3DImage interopImage { get; }

        /// <summary>
        /// This window handle is passed to createRenderView, so it must reflect the correct DPI at
        /// the time of the call.
        /// </summary>
        IntPtr hwnd { get; }

        FrameworkElement renderElement { get; }
    }
}
