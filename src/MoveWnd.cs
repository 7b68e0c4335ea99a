using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DallaNo
{
	/// <summary>
	/// Places a window at a rectangle in screen pixels, through Win32.
	/// </summary>
	static class MoveWnd
	{
		[DllImport("user32.dll", SetLastError = true)]
		static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

		public static void moveWithWinApi(Window window, System.Drawing.Rectangle rc)
		{
			MoveWindow(new WindowInteropHelper(window).Handle, rc.Left, rc.Top, rc.Width, rc.Height, true);
		}
	}
}
