using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace DallaNo.Print.Project {
	/// <summary>
	/// Wraps the compiled pixel shader. Register numbers must match the shader: sampler 0 is Input,
	/// c0 is FillColor, c1 and c2 are the dark and light gradients, c3 is PixelSize.
	/// </summary>
	public class ColorEffect : ShaderEffect {
		private static readonly Color defaultFill = Colors.White;
		private static readonly Size defaultSize = ProjectorResolution.size;
		/// <summary>
		/// Gradient centred on the projector resolution with Z 0 and W 90000; a 1920x1080 size
		/// would give (960, 540, 0, 90000).
		/// </summary>
		private static readonly Point4D defaultGradient = new Point4D( defaultSize.Width / 2, defaultSize.Height / 2, 0, 90000 );

		public ColorEffect() {
			// The name must match the embedded compiled shader resource's full namespace path.
			// ColorEffect.cso is ps_2_0 bytecode assembled by hand from its tokens (no fxc, no constant
			// table): the texel times FillColor, its colour then times (1 - c1.z * k1) * (1 + c2.z * k2),
			// where k = saturate(1 - distance / size) and the distance runs from the gradient's centre
			// (xy) to the pixel, the texture coordinate times PixelSize.
			var s = typeof(ColorEffect).Assembly.GetManifestResourceStream( "DallaNo.Print.Project.ColorEffect.cso" );
			PixelShader = new PixelShader();
			PixelShader.SetStreamSource( s );

			//plus initial values
			foreach ( FieldInfo field in typeof(ColorEffect).GetFields( BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Static ) ) {
				if ( field.FieldType != typeof(DependencyProperty) ) continue;
				var prop = (DependencyProperty)field.GetValue(null);
				// Constant callbacks run only when a value changes, so without this push the
				// registers would never receive the default values.
				UpdateShaderValue( prop );
			}
		}

		/// <summary>
		/// Nearest-neighbour sampling keeps layer pixels sharp instead of blending neighbouring
		/// pixels.
		/// </summary>
		public static readonly DependencyProperty InputProperty =
			RegisterPixelShaderSamplerProperty( "Input", typeof(ColorEffect), 0, SamplingMode.NearestNeighbor );

		public Brush Input {
			get { return (Brush)GetValue( InputProperty ); }
			set { SetValue( InputProperty, value ); }
		}

		public static readonly DependencyProperty FillColorProperty = DependencyProperty.Register(
			"FillColor", typeof(Color), typeof(ColorEffect), new UIPropertyMetadata( defaultFill, PixelShaderConstantCallback( 0 ) ) );

		public Color FillColor {
			get { return (Color)GetValue( FillColorProperty ); }
			set { SetValue( FillColorProperty, value ); }
		}

		public static readonly DependencyProperty GradientParamsProperty = DependencyProperty.Register(
			"GradientParams", typeof(Point4D), typeof(ColorEffect), new UIPropertyMetadata( defaultGradient, PixelShaderConstantCallback( 1 ) ) );

		public Point4D GradientParams {
			get { return (Point4D)GetValue( GradientParamsProperty ); }
			set { SetValue( GradientParamsProperty, value ); }
		}

		public static readonly DependencyProperty LightGradientParamsProperty = DependencyProperty.Register(
			"LightGradientParams", typeof(Point4D), typeof(ColorEffect), new UIPropertyMetadata( defaultGradient, PixelShaderConstantCallback( 2 ) ) );

		public Point4D LightGradientParams {
			get { return (Point4D)GetValue( LightGradientParamsProperty ); }
			set { SetValue( LightGradientParamsProperty, value ); }
		}

		public static readonly DependencyProperty PixelSizeProperty = DependencyProperty.Register(
			"PixelSize", typeof(Size), typeof(ColorEffect), new UIPropertyMetadata( defaultSize, PixelShaderConstantCallback( 3 ) ) );

		public Size PixelSize {
			get { return (Size)GetValue( PixelSizeProperty ); }
			set { SetValue( PixelSizeProperty, value ); }
		}

		//set up glow gradient for selected profile settings (even if disabled)
		public void setupGradient( GradientParams dark, GradientParams light ) {
			// A null setting falls back to the default, so a gradient from an earlier profile
			// never stays in the shader.
			GradientParams = dark != null ? (Point4D)dark : defaultGradient;
			LightGradientParams = light != null ? (Point4D)light : defaultGradient;
		}

		//clear glow gradient for thumbnails and previews
		public void clearGradient() {
			GradientParams = defaultGradient;
			LightGradientParams = defaultGradient;
		}
	}
}
