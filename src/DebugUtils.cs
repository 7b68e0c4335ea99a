/*
 * Debug helpers: dbgModelPos is empty, and the static constructor builds a box from the configured
 * work area.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using System.Windows;

namespace DallaNo
{
	static class DebugUtils
	{
		public static void dbgModelPos( this RenderView renderView, Matrix model, System.Windows.Point wPoint )
		{
		}
		static readonly StatusValue worldPos = new StatusValue("world anchor");
		static readonly BoundingBox bbBuildArea;
		static DebugUtils()
		{
			var workArea = IoC.Get<iModelConfig>().workAreaSizeAsFloat;
			// Normalised by depth: a work area of 100×60×80 gives xn 1.25 and yn 0.75, so the box
			// spans (-1.25,-0.75,-1) to (1.25,0.75,1).
			var xn = workArea.X / workArea.Z;
			var yn = workArea.Y / workArea.Z;
			bbBuildArea = new BoundingBox(new Vector3(-xn, -yn, -1), new Vector3(xn, yn, 1));
		}
	}
}
