/*
 * Reads a profile's projection colour and, only in developer mode, the dark and light glow
 * gradients from settings. It returns them either as out parameters or packed into an
 * sProjectorConfig, with the colour as one 32-bit ARGB word and each gradient as a four-component
 * vector.
 */
using System;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Color = System.Windows.Media.Color;

namespace DallaNo.Print.Project {
	internal static class GradientSettings {
		public static void getGradientSettings( this Profile profile, out Color fill, out bool colorTopOnly, out GradientParams dark, out GradientParams light ) {
			dark = null;
			light = null;
			// White is used when the profile gives no projection colour.
			fill = ProjectColor.getProjectionColor( profile, Settings.instance.printProfile.xyRes ) ?? Colors.White;
			colorTopOnly = profile.misc.colorTopOnly;
			//read developer mode vars if necessary
			if ( CommandLine.developer ) {
				var misc = Settings.instance.miscellaneous;
				dark = (GradientParams)misc.projectorGradient;
				light = (GradientParams)misc.projectorLightGradient;
			}
		}

		private static UInt32 D3DCOLOR_ARGB( UInt32 a, UInt32 r, UInt32 g, UInt32 b ) {
			// Keeps the low byte of each channel, with alpha in the highest byte. For example,
			// a=255, r=0, g=128, b=255 gives 0xFF0080FF.
			return ( ( ( a ) & 0xff ) << 24 ) | ( ( ( r ) & 0xff ) << 16 ) | ( ( ( g ) & 0xff ) << 8 ) | ( ( b ) & 0xff );
		}

		private static Vector4 gradientValue( GradientParams p ) {
			// A gradient that is not set is passed on as (0, 0, 0, -1).
			if ( p == null ) return -Vector4.UnitW;
			var k = (Point4D)p;
			return new Vector4( (float)k.X, (float)k.Y, (float)k.Z, (float)k.W );
		}

		public static sProjectorConfig getGradientSettings( this Profile profile ) {
			profile.getGradientSettings( out Color fill, out bool colorTopOnly, out GradientParams dark, out GradientParams light );
			return new sProjectorConfig {
				constantColor = D3DCOLOR_ARGB( fill.A, fill.R, fill.G, fill.B ),
				gradientDark = gradientValue( dark ),
				gradientLight = gradientValue( light )
			};
		}
	}
}
