/*
 * Produces evenly spaced points along a segment, with both ends included.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DallaNo.Print.Distort
{
	static class Utils
	{
		/// <summary>
		/// Split a given segment into nPoints consecutive points
		/// </summary>
		public static IEnumerable<Point> pointsInSegment(Point start, Point end, int nPoints)
		{
			if (nPoints <= 0)
				throw new ArgumentOutOfRangeException();

			double mul = 1.0 / nPoints;
			// Yields nPoints + 1 points, from start to end. Example: (0,0)-(10,0) with 2 gives x =
			// 0, 5, 10. Because this is an iterator, the range check runs at the first
			// enumeration.
			for (int i=0; i<=nPoints; ++i)
			{
				double m1 = mul * (nPoints - i);
				double m2 = mul * i;

				yield return new Point(
					start.X * m1 + end.X * m2,
					start.Y * m1 + end.Y * m2);
			}
		}
	}
}
