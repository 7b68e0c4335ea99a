using System.Windows.Media.Media3D;
using Microsoft.Xna.Framework;

namespace DallaNo
{
	/// <summary>
	/// A brightness gradient on the projector image: its centre and size in projector pixels, and
	/// its strength.
	/// </summary>
	public class GradientParams
	{
		public readonly Vector2 pxCenter;
		public readonly double Amount;
		public readonly double pxSize;

		public GradientParams(double x, double y, double amount, double size)
		{
			pxCenter = new Vector2((float)x, (float)y);
			Amount = amount;
			pxSize = size;
		}

		/// <summary>
		/// The shader constant: centre in X and Y, amount in Z, size in W.
		/// </summary>
		public static explicit operator Point4D(GradientParams p) => new Point4D(p.pxCenter.X, p.pxCenter.Y, p.Amount, p.pxSize);
	}
}
