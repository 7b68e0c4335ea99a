using System;
using Caliburn.Micro;
using DallaNo.Interop;
using Microsoft.Xna.Framework;

namespace DallaNo
{
    /// <summary>
    /// Helpers on the MonoGame math types that the view controllers and view models call.
    /// </summary>
    internal static class MathExt
    {
        extension(Matrix m)
        {
            public Matrix Inverse() => Matrix.Invert(m);

            public Vector3 DecomposeScale()
            {
                m.Decompose(out Vector3 scale, out _, out _);
                return scale;
            }

            /// <summary>
            /// A half turn about Z.
            /// </summary>
            public static Matrix CreateRotationZ180() => Matrix.CreateRotationZ(MathHelper.Pi);
        }

        extension(MathHelper)
        {
            public static Vector3 toRadians(Vector3 degrees) => degrees * (MathHelper.Pi / 180);
        }

        /// <summary>
        /// The inverse of Quaternion.CreateFromYawPitchRoll: X is yaw, Y pitch and Z roll, in
        /// degrees.
        /// </summary>
        public static Vector3 toEulerDegrees(this Quaternion q)
        {
            float yaw = (float)Math.Atan2(2 * (q.W * q.Y + q.X * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y));
            float pitch = (float)Math.Asin(MathHelper.Clamp(2 * (q.W * q.X - q.Y * q.Z), -1, 1));
            float roll = (float)Math.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.X * q.X + q.Z * q.Z));
            return new Vector3(yaw, pitch, roll) * (180 / MathHelper.Pi);
        }

        public static float Volume(this Vector3 v) => v.X * v.Y * v.Z;

        /// <summary>
        /// True when any component is less than the other's.
        /// </summary>
        public static bool lessThan(this Vector3 a, Vector3 b) => a.X < b.X || a.Y < b.Y || a.Z < b.Z;

        public static float Dot(this Vector2 a, Vector2 b) => Vector2.Dot(a, b);

        extension(Vector3 v)
        {
            public Vector3D asDouble => new Vector3D(v);
        }

        extension(BoundingBox b)
        {
            public Vector3 Size => b.Max - b.Min;
        }
    }

    /// <summary>
    /// The placement a freshly loaded model gets, the scale dialog's at scale 1: centred in X and
    /// Y, in its file's units, turned 180° about Z, bottom on the floor of the work area.
    /// </summary>
    internal static class DefaultTransform
    {
        public static void setDefaulTransform(Model model)
        {
            model.SetDefaultTransform(ViewModels.ScaleModelViewModel.defaultTransform(model.RawBounds, model.units.mult, IoC.Get<iModelConfig>().getConfig().workAreaSize));
        }
    }
}
