/*
 * Builds the outline of a fan of triangular wedges around a centre point, three points per wedge,
 * with the wedges filling every other slice of a full circle.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DallaNo.Print.Project {
	//generate focus polygon shape
	internal static class FocusPolygon {
		private static void addRadius( this PointCollection pc, Point center, double radius, double angle ) {
			double x = center.X + radius * Math.Cos( angle );
			double y = center.Y + radius * Math.Sin( angle );
			pc.Add( new Point( x, y ) );
		}

		public static PointCollection points( Point center, double radius, int nSegments ) {
			var arr = new PointCollection( nSegments * 3 );
			int N = nSegments * 2;
			// A circle is split into 2 × nSegments slices, and only the even slices become wedges.
			// For example, 16 segments gives 32 slices of π/16, which makes 48 points.
			double da = Math.PI * 2 / N;
			for ( int i = 0; i < N; i += 2 ) {
				arr.Add( center );
				arr.addRadius( center, radius, da * i );
				arr.addRadius( center, radius, da * (i + 1) );
			}
			return arr;
		}
		public static PointCollection points() => points( new Point( 960, 540 ), 50, 16 );
	}
}
