using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DallaNo.Utils
{
	/// <summary>
	/// Shortens paths shown in the menus, replacing folders in the middle with "...", so they fit a width in the menu's font.
	/// </summary>
	static class CompactPath
	{
		static Typeface s_typeface;
		static double s_fontSize, s_pixelsPerDip = 1, s_width;

		public static void setup(Menu menu, int width)
		{
			s_typeface = new Typeface(menu.FontFamily, menu.FontStyle, menu.FontWeight, menu.FontStretch);
			s_fontSize = menu.FontSize;
			s_pixelsPerDip = VisualTreeHelper.GetDpi(menu).PixelsPerDip;
			s_width = width;
		}

		static bool fits(string s) => new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, s_typeface, s_fontSize, Brushes.Black, s_pixelsPerDip).WidthIncludingTrailingWhitespace <= s_width;

		/// <summary>
		/// The file name is kept whole; the folders are cut from their right end.
		/// </summary>
		public static string compact(string path)
		{
			int iSep = path.LastIndexOfAny(new[] { '\\', '/' });
			if (s_typeface == null || iSep < 0 || fits(path))
				return path;
			string tail = "..." + path.Substring(iSep);
			for (int keep = iSep - 1; keep > 0; keep--)
				if (fits(path.Substring(0, keep) + tail))
					return path.Substring(0, keep) + tail;
			return tail;
		}
	}
}
