/*
 * Drives the camera for a native render view. It keeps world, view and projection matrices,
 * changes them for zoom, pan and orbit input, and pushes them back through update after each
 * change. reset picks a preset view and chooses perspective or orthographic projection. zoom and
 * rotateCamera then rebuild the projection from 30 degrees divided by the current scale.
 * m_cameraPan holds radians in perspective mode and view-unit offsets in orthographic mode.
 * setPixelSize must supply the render size before projections and projected vectors make sense.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using DallaNo.ViewModels;
using System;
using static System.Windows.FrameworkElement;

namespace DallaNo.ViewControllers
{
    internal class CameraController
    {
        /// <summary>
        /// Perspective panning is clamped to plus or minus 15 degrees on each axis, which is half
        /// of 30 degrees.
        /// </summary>
        private static readonly Vector2 minCameraRot = new Vector2(-MathHelper.ToRadians(30)/2, -MathHelper.ToRadians(30)/2);
        private static readonly Vector2 maxCameraRot = new Vector2(+MathHelper.ToRadians(30)/2, +MathHelper.ToRadians(30)/2);
        private static readonly float zNear = 1f;      // these values will have to match HeightField::HT_ZNEAR and HT_ZFAR
        private static readonly float zFar = 9.44f;
        
        /// <summary>
        /// The zoom limits are static, so init changes them for every controller; these defaults
        /// hold until init runs.
        /// </summary>
        private static float minScale =   .5f;
        private static float maxScale =  4f;
        private const float defaultFovDegrees = 30f;

        private readonly iRenderView rv;
        private Matrix world, view, viewDefault, projection;
        /// <summary>
        /// The axis that vertical drags tilt the model around, taken into world space through the
        /// inverse of viewDefault.
        /// </summary>
        private Vector3 axisX;
        private float m_scale;
        private readonly static Vector3[] unitVectors = { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        private Vector2 m_cameraPan;
        private bool m_orthographic;
        public int renderWidth { get; private set; }
        public int renderHeight { get; private set; }
        public float zoomLevel => m_scale;

        /// <summary>
        /// Must run before zooming for the configured limits to apply, since zoom clamps m_scale
        /// into [min, max].
        /// </summary>
        public static void init (XmlConfig.ViewController settings)
        {
            minScale = settings.zoom.min;
            maxScale = settings.zoom.max;
        }

        private void resetCamera()
        {
            m_scale = 1;
            m_rotModel = Quaternion.Identity;
            m_cameraPan = Vector2.Zero;
        }

        private Quaternion m_rotModel = Quaternion.Identity;

        /// <summary>
        /// query fills the matrices from the native view, and viewDefault takes the view found
        /// there. axisX is then set to -UnitX and stays so until reset or query recomputes it.
        /// </summary>
        public CameraController(iRenderView rv)
        {
            this.rv = rv;
            query();
            viewDefault = view;
            axisX = -Vector3.UnitX;
            resetCamera();
        }

        public void setPixelSize(int x, int y)
        {
            renderWidth = x;
            renderHeight = y;
        }

        public void query()
        {
            rv.GetViewTransforms(out world, out view, out projection);
            calculateAxisX();
        }

        private void update()
        {
            rv.SetViewTransforms(ref world, ref view, ref projection);
        }

        /// <summary>
        /// Uses viewDefault rather than the panned view, so panning the camera does not move the
        /// axis the model tilts around.
        /// </summary>
        private void calculateAxisX()
        {
            var iview = viewDefault.Inverse();
            axisX = Vector3.TransformNormal(Vector3.UnitX, iview);
        }

        /// <summary>
        /// Example: a portrait target of 600 by 800 widens 30 degrees to 30*800/600 = 40 degrees
        /// vertically, with aspect 0.75. A target of unknown size is treated as 800 by 600.
        /// </summary>
        private void calcFovAngles(float degreeFovY, out float fovAngleY, out float aspectWByH)
        {
            float screenWidth = renderWidth, screenHeight = renderHeight;

            if ((screenWidth <= 0) || (screenHeight <= 0))
            {
                screenWidth = 800; screenHeight = 600;
            }

            if (screenHeight > screenWidth)
            {
                degreeFovY = degreeFovY * screenHeight / screenWidth;
            }

            fovAngleY = MathHelper.ToRadians(degreeFovY);
            aspectWByH = screenWidth / screenHeight;
        }

        private Vector2 orthoViewSize(float degreeFovY)
        {
            // Each degree of field of view maps to 1/15 of a view unit. So 30 degrees gives a view
            // 2 units tall, and its width is 2 times the aspect ratio.
            float degToOrthoSize = .2f * 1f / 3f;
            var vsize = degreeFovY * degToOrthoSize;
            return new Vector2(vsize * renderWidth / renderHeight, vsize);
        }

        private Matrix orthoProjection(float degreeFovY)
        {
            var vsize = orthoViewSize(degreeFovY);
            // In orthographic mode the pan moves the projection window rather than the view
            // matrix, centring the window on m_cameraPan.
            var center = m_cameraPan;
            var min = center - vsize * 0.5f;
            var max = center + vsize * 0.5f;
            return api.matrixOrthographicOffCenterLH(min.X, max.X, min.Y, max.Y, zNear, zFar);
        }

        private Matrix constructProjection(float degreeFovY)
        {
            if (m_orthographic)
                return orthoProjection(degreeFovY);

            float fovAngleY;
            float aspectWByH;
            calcFovAngles(degreeFovY, out fovAngleY, out aspectWByH);
            return api.matrixPerspectiveFovLH(fovAngleY, aspectWByH, zNear, zFar);
        }

        public void reset(eCameraPreset preset)
        {
            // resetCamera runs first so the projection built below sees zero pan and scale 1.
            resetCamera();
            // Any preset other than the enum's default value is shown orthographically.
            m_orthographic = preset != default(eCameraPreset);
            world = Matrix.Identity;
            viewDefault = CameraPresets.getViewMatrix(preset);
            view = viewDefault;
            calculateAxisX();
            projection = constructProjection(defaultFovDegrees);
            update();
        }

        public void rotateModel(float radx, float rady)
        {
            // Divides drag angles by the square root of the zoom scale, so at scale 4 a drag turns
            // the model half as far as at scale 1.
            float k = 1f / (float)Math.Sqrt(m_scale);   // Not quite sure what this does.
            radx *= k;
            rady *= k;

            var rotZ = Quaternion.CreateFromYawPitchRoll(0, 0, radx);
            var rotX = Quaternion.CreateFromAxisAngle(axisX, rady);
            // Vertical drags rotate about axisX and horizontal drags about Z; the two are composed
            // on opposite sides of the accumulated rotation.
            m_rotModel = rotX * m_rotModel * rotZ;

            world = Matrix.CreateFromQuaternion(m_rotModel);
            update();
        }

        public void zoom (float delta, Vector2 relativeAnchor)
        {
            var oldScale = m_scale;
            // Recentres the anchor so the viewport centre is (0,0) and the edges are at plus or
            // minus 0.5.
            relativeAnchor -= new Vector2(0.5f, 0.5f);

            m_scale *= delta;
            if (m_scale < minScale)
                m_scale = minScale;
            else if (m_scale > maxScale)
                m_scale = maxScale;

            // Example: an anchor at the right edge, (0.5,0), with scale going from 1 to 2 gives a
            // scaled anchor of (1,0) and a correction of (-0.5,0). rotateCamera turns that
            // correction into a pan. When the scale is already at a limit, the ratio is 1 and the
            // correction is zero.
            var scaledRelativeAnchor = relativeAnchor * (m_scale / oldScale);
            var correction = relativeAnchor - scaledRelativeAnchor;

            projection = constructProjection(defaultFovDegrees / m_scale);
            rotateCamera(correction.X, correction.Y);
        }

        /// <summary>
        /// dx and dy are fractions of the viewport size.
        /// </summary>
        public void rotateCamera(float dx, float dy)
        {
            if (m_orthographic)
            {
                var orthoFovY = defaultFovDegrees / m_scale;
                var cameraDelta = new Vector2(-dx, dy);
                var vsize = orthoViewSize(orthoFovY);
                // Converts viewport fractions into view units, so a drag across the full height
                // pans by exactly one view height.
                cameraDelta *= vsize;
                m_cameraPan += cameraDelta;
                projection = orthoProjection(orthoFovY);
                update();
                return;
            }

            float degreeFovY = defaultFovDegrees / m_scale;
            float aspectWByH;

            calcFovAngles(degreeFovY, out float fovAngleY, out aspectWByH);

            // Turns viewport fractions into degrees: at scale 1, a dy of 0.1 becomes 3 degrees. dx
            // is also widened by the aspect ratio.
            dy *= degreeFovY;
            dx = dx * degreeFovY * aspectWByH;

            float multiplier = 1f;

            var newCameraPan = m_cameraPan + new Vector2(
                MathHelper.ToRadians(dx * multiplier),
                MathHelper.ToRadians(dy * multiplier));

            m_cameraPan = Vector2.Clamp(newCameraPan, minCameraRot, maxCameraRot);

            // The pan is rebuilt each time from the accumulated, clamped angles on top of the
            // preset view, so it never compounds.
            view = viewDefault * Matrix.CreateFromYawPitchRoll(
                m_cameraPan.X,
                m_cameraPan.Y,
                0);

            calculateAxisX();
            update();
        }

        /// <summary>
        /// Projects a direction by transforming two points: one straight ahead along -Z, and that
        /// point plus v. Their difference cancels the translation part of mvp, and the result is
        /// scaled to pixels.
        /// </summary>
        private Vector2 projectVector (Matrix mvp, Vector3 v)
        {
            var neutral = -Vector3.UnitZ;        // behind the camera but projects to dead center of viewport
            var clipOrigin = Vector3.Transform(neutral, mvp);
            var tip = neutral + v;       // relative vector
            var clipRelative = Vector3.Transform(tip, mvp);
            var clipVector = clipRelative - clipOrigin;  // had clip space been defined with origin instead of zfar plane
            return new Vector2(clipVector.X * renderWidth, clipVector.Y * renderHeight);
        }

        public Vector2[] projectUnitVectors ()
        {
            var mvp = world * view * projection;
            var vecs = new Vector2[3];
            for (int i = 0; i < vecs.Length; ++i)
            {
                var proj = projectVector(mvp, unitVectors[i]);
                vecs[i] = proj;
            }
            return vecs;
        }

        private static float div(double a, double b)
        {
            return (float)(a / b);
        }

        // Convert absolute mouse position into position relative top-left corner of render viewport.
        public Vector2 relativePoint (System.Windows.Point pt)
        {
            var host = IoC.Get<MainWindowViewModel>().renderWindow.renderElement;
            return new Vector2
            (
                div(pt.X, host.ActualWidth),
                div(pt.Y, host.ActualHeight)
            );
        }

        /// <summary>
        /// ModelController inverts this product to find the camera's right and up axes in model
        /// space.
        /// </summary>
        public Matrix getWorldView()
        {
            return world * view;
        }
    }
}
