/*
 * Draws a preview of how the distortion parameters bend a reference grid over the projector area.
 * The constructor builds the undistorted shapes once: horizontal and vertical lines plus four
 * small squares at the corner cells. Each preview call maps every point through the distortion and
 * replaces the path with a single frozen geometry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaNo.Interop;

namespace DallaNo.Print.Distort
{
	class PreviewGrid
	{
		private readonly double width;
		private readonly double height;
		const double gridFreq = 60;    // Frequency each 60mm
		private readonly int count;
		private readonly PreviewShape[] data;
		private readonly System.Windows.Shapes.Path path;
		private readonly System.Windows.Shapes.Path pathOutline;


		public PreviewGrid(Canvas cv, bool precise)
		{
			width = ProjectorResolution.size.Width;
			height = ProjectorResolution.size.Height;

			// The precise mode only halves the spacing of points along each line. Lines are still
			// spaced gridFreq apart.
			double bigStep = precise ? gridFreq / 2 : gridFreq;	// Each 30/60mm for precise/default

			// Build the shapes
			var l_shapes = new List<PreviewShape>();

			// Lines
			int cyLines = MiscUtils.roundToInt(height / gridFreq);
			// Example: a height of 1080 gives 18 segments, which is 19 horizontal lines with both
			// edges included. A width of 1920 gives 32 segments per line, or 64 in precise mode.
			int cpLines = MiscUtils.roundToInt(width / bigStep);
			foreach (var pt in Utils.pointsInSegment(new Point(0, 0), new Point(0, height), cyLines))
				l_shapes.Add(new PreviewPolyData(pt, new Point(pt.X + width, pt.Y), cpLines));


			int cxLines = MiscUtils.roundToInt(width / gridFreq);
			int cpCols = MiscUtils.roundToInt(height / bigStep);
			foreach (var pt in Utils.pointsInSegment(new Point(0, 0), new Point(width, 0), cxLines))
				l_shapes.Add(new PreviewPolyData(pt, new Point(pt.X, pt.Y + height), cpCols));

			// Squares
			double cxSquare = width / cxLines;
			double cySquare = height / cyLines;
			l_shapes.Add(new PreviewSquare(new Point(0, 0), new Point(cxSquare, cySquare)));
			l_shapes.Add(new PreviewSquare(new Point(width - cxSquare, 0), new Point(width, cySquare)));
			l_shapes.Add(new PreviewSquare(new Point(width - cxSquare, height - cySquare), new Point(width, height)));
			l_shapes.Add(new PreviewSquare(new Point(0, height - cySquare), new Point(cxSquare, height)));


			// Done. Convert them to array
			count = l_shapes.Count;
			data = l_shapes.ToArray();

			// Create the shape
			path = new System.Windows.Shapes.Path();
			// The path goes just beneath the canvas's current last child. An empty canvas inserts
			// at 0.
			int atInsert = cv.Children.Count - 1;   // Preview grid goes under the distorted grid
			if (atInsert < 0)
				atInsert = 0;

			cv.Children.Insert(atInsert, path);

			// Create the check outline
			pathOutline = new System.Windows.Shapes.Path();
			// The outline sits just above the preview path. The preview hides it, and nothing here
			// sets its data.
			cv.Children.Insert(atInsert + 1, pathOutline);
		}


		public void preview(DistortionParams distort)
		{
			var geometry = new StreamGeometry();
			using (var cx = geometry.Open())
			{
				// Calculate the preview lines
				for (int i = 0; i < count; i++)
				{
					var points = data[i].preview(distort);
					// Each shape becomes its own open, unfilled figure. The polylines always have
					// at least two points, so First never meets an empty sequence.
					cx.BeginFigure(points.First(), false, false);
					cx.PolyLineTo(points.Skip(1).ToList(), true, false);
				}
			}

			geometry.Freeze();
			path.Data = geometry;

			// Show the preview, hide the profile outline shape
			pathOutline.Visibility = MiscUtils.visible(false);
			path.Visibility = MiscUtils.visible(true);
		}
	}
}
