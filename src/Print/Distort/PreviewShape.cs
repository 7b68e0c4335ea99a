/*
 * Defines the shapes for the distortion preview. Each subclass supplies its undistorted points,
 * and the base class maps them through the distortion transform. The mapping is lazy and runs
 * again on every enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DallaNo.Interop;

namespace DallaNo.Print.Distort
{
	abstract class PreviewShape
	{
		protected abstract IEnumerable<Point> origPoints();

		/// <summary>
		/// Returns a deferred sequence, so the distortion is applied while the caller enumerates
		/// it, not here.
		/// </summary>
		public IEnumerable<Point> preview(DistortionParams distort) => origPoints().Select(distort.transform);
	}

	class PreviewPolyData : PreviewShape
	{
		private readonly Point start;
		private readonly Point end;
		private readonly int nPoints;

		/// <summary>
		/// nPoints counts segments, so the line yields nPoints + 1 points. A non-positive value
		/// throws only once the points are enumerated.
		/// </summary>
		public PreviewPolyData(Point start, Point end, int nPoints)
		{
			this.start = start;
			this.end = end;
			this.nPoints = nPoints;
		}

		protected override IEnumerable<Point> origPoints() => Utils.pointsInSegment(start, end, nPoints);
	}

	class PreviewSquare : PreviewShape
	{
		private readonly Point[] points;

		/// <summary>
		/// c = 0 returns p1 and c = 1 returns p2. Values in between blend the two linearly per
		/// coordinate.
		/// </summary>
		private static Point interpolate(Point p1, Point p2, double c)
		{
			double rest = 1 - c;
			return new Point(p1.X * rest + p2.X * c, p1.Y * rest + p2.Y * c);
		}

		// Closed square between 1/4 and 3/4 of the cell
		public PreviewSquare(Point cell1, Point cell2)
		{
			// Example: the cell (0,0)-(60,60) gives the square (15,15)-(45,45). The fifth point
			// repeats the first to close the outline.
			Point topLeft = interpolate(cell1, cell2, 0.25);
			Point bottomRight = interpolate(cell1, cell2, 0.75);

			points = new Point[5];
			points[0] = topLeft;
			points[1] = new Point(bottomRight.X, topLeft.Y);
			points[2] = bottomRight;
			points[3] = new Point(topLeft.X, bottomRight.Y);
			points[4] = topLeft;
		}

		protected override IEnumerable<Point> origPoints() => points;
	}
}
