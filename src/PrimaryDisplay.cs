/*
 * Window extensions that position a WPF window using the primary screen size from
 * SystemParameters.
 */
using System.Windows;

namespace DallaNo
{
	static class PrimaryDisplay
	{
		public static void centerOnPrimaryDisplay( this Window window )
		{
			double width = System.Windows.SystemParameters.PrimaryScreenWidth;
			double height = System.Windows.SystemParameters.PrimaryScreenHeight;
			double w = window.Width;
			double h = window.Height;

			// Uses the window's Width and Height, so both must be set. For example, a 1920-wide
			// screen and an 800-wide window give Left 560.
			window.Left = (width/2) - (w/2);
			window.Top = (height/2) - (h/2);
		}

		public static void maxOnPrimaryDisplay( this Window window )
		{
			// The bounds are set in Normal state first, so the window is on the primary screen
			// when it is maximized.
			window.WindowState = WindowState.Normal;
			window.Left = 0;
			window.Top = 0;
			window.Width = System.Windows.SystemParameters.PrimaryScreenWidth;
			window.Height = System.Windows.SystemParameters.PrimaryScreenHeight;
			window.WindowState = WindowState.Maximized;
		}
	}
}
