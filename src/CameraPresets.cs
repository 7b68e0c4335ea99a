/*
 * Maps each camera preset to a left-handed view matrix aimed at the origin, from five units out
 * along one axis, or 3.5 units above or below for the top and bottom views.
 */
using System;
using Microsoft.Xna.Framework;
using DallaNo.Interop;

namespace DallaNo
{
	static class CameraPresets
	{
		public static Matrix getViewMatrix(this eCameraPreset mode)
		{
			// The side views keep Z as up. Top and bottom look straight along Z, so an up vector
			// parallel to the view direction would give no usable basis; they switch to a Y up
			// vector instead, negated for the bottom view.
			Vector3 absPos, upVec=new Vector3(0,0,1);
			switch( mode )
			{
				case eCameraPreset.Default:
					// This is the front view raised 1.5 units, so the camera looks slightly down
					// at the origin.
					absPos = new Vector3(0, -5, 1.5f);
					break;
				case eCameraPreset.Left:
					absPos = new Vector3(-5, 0, 0);
					break;
				case eCameraPreset.Right:
					absPos = new Vector3(5, 0, 0);
					break;
				case eCameraPreset.Front:
					absPos = new Vector3(0, -5, 0);
					break;
				case eCameraPreset.Back:
					absPos = new Vector3(0, 5, 0);
					break;
				case eCameraPreset.Top:
					absPos = new Vector3(0, 0, 3.5f);
					upVec = new Vector3(0, 1, 0);
					break;
				case eCameraPreset.Bottom:
					absPos = new Vector3(0, 0, -3.5f);
					upVec = new Vector3(0, -1, 0);
					break;
				default:
					throw new ArgumentException("Unexpected eCameraMode value");
			}
			return api.matrixLookAtLH(absPos, Vector3.Zero, upVec);
		}
	}
}
