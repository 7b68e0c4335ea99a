using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DallaNo.Interop
{
	/// <summary>
	/// A pixel position or size, as two ints.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CPoint
	{
		public int x;
		public int y;

		public CPoint(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		public CPoint(System.Windows.Point pt) : this((int)pt.X, (int)pt.Y) { }
	}

	/// <summary>
	/// Parameters of the support detection and builder; the panel sliders then overwrite some of them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	struct sSupportParams
	{
		public float mmSupportedRadius;
		public float mmSupportMinDistance;
		public float mmHeadRadius;
		public float mmStemBallConeLength;
		public float mmBodyRadius;
		public float mmStemBaseRadius;
		public Vector3 mmBaseRadius;
		public float degMaxStemAngle;
		public float mmMinBranchZ;
		public float headBallTip;
		public float rEmbedHeads;

		public sSupportParams(XmlConfig.Supports s)
		{
			var b = s.builder;
			mmSupportedRadius = s.placement.mmSupportedRadius;
			mmSupportMinDistance = s.placement.mmMinDistance;
			mmHeadRadius = b.mmHeadRadius;
			mmStemBallConeLength = b.rStemBallConeLength * b.mmHeadRadius;
			mmBodyRadius = b.mmBodyRadius;
			mmStemBaseRadius = b.mmBodyRadius * b.stemBaseRadiusMul;
			mmBaseRadius = b.mmBaseRadius.asFloat();
			degMaxStemAngle = b.degMaxStemAngle;
			headBallTip = b.stemBallTipFactor;
			rEmbedHeads = b.rEmbedNormal;
		}
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	struct sRingSupportParams
	{
		public float mmMaxHeight, degSupportAreas, mmEmbedDepth, mmExpandBottom, vxSmoothTolerance, mmVerticalSegment, mmHorizontalSegment, expandPower;

		public sRingSupportParams(XmlConfig.Supports s)
		{
			var r = s.ringSupports;
			mmMaxHeight = r.mmMaxHeight;
			degSupportAreas = r.degSupportAreas;
			mmEmbedDepth = r.mmEmbedDepth;
			mmExpandBottom = r.mmExpandBottom;
			vxSmoothTolerance = r.vxSmoothTolerance;
			mmVerticalSegment = r.mmVerticalSegment;
			mmHorizontalSegment = r.mmHorizontalSegment;
			expandPower = r.expandPower;
		}
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	struct sBaseLatticeParams
	{
		public float mmHeight, mmGrid, mmGridThickness, mmMargins;

		public sBaseLatticeParams(XmlConfig.Supports s)
		{
			var b = s.basePlateLattice;
			mmHeight = b.mmHeight;
			mmGrid = b.mmGrid;
			mmGridThickness = b.mmGridThickness;
			mmMargins = b.mmMargins;
		}
	}

	/// <summary>
	/// Edge colouring of the slices; a field of the Pack = 1 sSlicingParams.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct sEdgeColors
	{
		public eEdgeDetection detection;
		public byte brightnessInner;
		public byte brightnessEdges;
		public int nBottomLayers;

		public static readonly sEdgeColors disabled = new sEdgeColors { detection = eEdgeDetection.None, brightnessInner = 255, brightnessEdges = 255 };
	}

	/// <summary>
	/// Projector distortion compensation: nine control points, as fractions of the projector image, where the
	/// undistorted image puts its top row, bottom row and middle row, each from left to right.
	/// The image is mapped through the biquadratic surface they span.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct DistortionParams
	{
		public Vector2 p0, p1, p2, p3, p4, p5, p6, p7, p8;

		static readonly float[] s_u = { 0, .5f, 1, 0, .5f, 1, 0, .5f, 1 };
		static readonly float[] s_v = { 0, 0, 0, 1, 1, 1, .5f, .5f, .5f };

		static DistortionParams fromUnits(IEnumerable<Vector2> pts)
		{
			var a = pts.ToArray();
			return new DistortionParams { p0 = a[0], p1 = a[1], p2 = a[2], p3 = a[3], p4 = a[4], p5 = a[5], p6 = a[6], p7 = a[7], p8 = a[8] };
		}

		Vector2[] units() => new[] { p0, p1, p2, p3, p4, p5, p6, p7, p8 };

		public static readonly DistortionParams disabledParams = fromUnits(s_u.Zip(s_v, (u, v) => new Vector2(u, v)));

		/// <summary>
		/// No projector here has a measured default, so it is the undistorted grid.
		/// </summary>
		public static readonly DistortionParams defaultParams = disabledParams;

		static Vector2 imageSize => new Vector2((float)ProjectorResolution.size.Width, (float)ProjectorResolution.size.Height);

		public static DistortionParams fromPoints(IEnumerable<System.Windows.Point> points)
		{
			var sz = imageSize;
			return fromUnits(points.Select(p => new Vector2((float)p.X, (float)p.Y) / sz));
		}

		/// <summary>
		/// The nine points in projector pixels.
		/// </summary>
		public IEnumerable<Vector2> controlPoints()
		{
			var sz = imageSize;
			return units().Select(u => u * sz);
		}

		/// <summary>
		/// Lagrange weight of the grid line at n (0, 0.5 or 1) at t.
		/// </summary>
		static float weight(float t, float n)
		{
			float w = 1;
			foreach(var m in new[] { 0, .5f, 1 })
				if(m != n)
					w *= (t - m) / (n - m);
			return w;
		}

		/// <summary>
		/// Where a point of the undistorted image, in projector pixels, lands.
		/// </summary>
		public System.Windows.Point transform(System.Windows.Point pt)
		{
			var sz = imageSize;
			float u = (float)pt.X / sz.X, v = (float)pt.Y / sz.Y;
			var a = units();
			var r = Vector2.Zero;
			for(int i = 0; i < 9; i++)
				r += a[i] * (weight(u, s_u[i]) * weight(v, s_v[i]));
			return new System.Windows.Point(r.X * sz.X, r.Y * sz.Y);
		}
	}

	/// <summary>
	/// The areas the detection found unsupported; only handed back to the engine.
	/// </summary>
	[Guid("0b7c9a4e-52d1-4f0e-9c3a-6d2e8f41a7b5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface iUnsupportedSet
	{
	}
}
