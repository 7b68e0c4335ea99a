using System.Linq;
using System.Windows;

namespace DallaNo
{
	/// <summary>
	/// Pixel size of the projector image: 1920×1080 until initialize reads it from the projector
	/// display.
	/// </summary>
	static class ProjectorResolution
	{
		public static Size size { get; private set; } = new Size(1920, 1080);

		/// <summary>
		/// Distortion markers are 1/54 of the image height, 20 px at 1080.
		/// </summary>
		public static double dragMarkerRadius => size.Height / 54;

		/// <summary>
		/// Takes the display Projector uses when none is configured: the secondary one with the
		/// largest Left+Top.
		/// </summary>
		public static void initialize()
		{
			var scr = System.Windows.Forms.Screen.AllScreens.Where(s => !s.Primary).OrderByDescending(s => s.Bounds.Left + s.Bounds.Top).FirstOrDefault();
			if (scr != null)
				size = new Size(scr.Bounds.Width, scr.Bounds.Height);
		}
	}
}
