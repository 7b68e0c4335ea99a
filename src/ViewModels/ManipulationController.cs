/*
 * Turns mouse drags into scaling, rotation or translation of one model, following the manipulation
 * mode received through the event aggregator. A drag is bracketed by start and stop. Start records
 * the target and prepares the ModelManipulated message; stop clears the target and pushes an undo
 * step. Each mouseMove in between applies the change through the target's controller and publishes
 * that message. Receiving a new mode also drops the current target, so a drag in progress ends
 * without an undo push. Translation projects the unit axes to the screen and solves for the world
 * offset that matches the screen delta.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Diagnostics;
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;

namespace DallaNo.ViewModels {
    class ManipulationController : IHandle<eManipulationMode> {
        private readonly RenderView renderView;
        private readonly ViewTransform viewTransform;
        private eManipulationMode m_mode;
        private Model m_target;
        private BoundingBox m_bbox;
        private ModelManipulated manupulateMessage;
        /// <summary>
        /// This limit applies to squared lengths, so one projected axis may be up to three times
        /// longer on screen than the other before the shorter one is treated as degenerate.
        /// </summary>
        private const float maxXyDisparitySq = 9f; // allows arbitrary "squish" depending on view angle

        public ManipulationController(RenderView renderView, ViewTransform viewTransform) {
            this.renderView = renderView;
            this.viewTransform = viewTransform;

            var eventAggregator = IoC.Get<IEventAggregator>();
            eventAggregator.Subscribe(this);
        }

        /// <summary>
        /// The controller subscribes to these in its constructor. Every mode change clears the
        /// target, so active is false until the next start.
        /// </summary>
        async Task IHandle<eManipulationMode>.HandleAsync(eManipulationMode mode, CancellationToken ct) {
            m_mode = mode;
            m_target = null;
        }

        public bool enabled {
            get { return m_mode != eManipulationMode.None; }
        }

        public bool active {
            get { return m_target != null; }
        }

        /// <summary>
        /// The target must not be null, because RawBounds is read at once. The message is prepared
        /// once here and republished on every mouseMove.
        /// </summary>
        public void start(Model target) {
            m_target = target;
            m_bbox = m_target.RawBounds;
            manupulateMessage = ModelManipulated.prepare(target, eManipulationKind.Mouse, m_mode);
        }

        /// <summary>
        /// An undo entry is pushed only when a drag was in progress, so repeated stop calls add at
        /// most one entry.
        /// </summary>
        public void stop() {
            if (m_target == null)
                return;
            m_target = null;
            UndoStack.push();
        }

        /// <summary>
        /// Perspective divide: scales by 1/W to turn a homogeneous point into a 3D one; for
        /// example, (2,4,6,2) becomes (1,2,3).
        /// </summary>
        private static Vector3 v3(Vector4 v4) {
            v4 /= v4.W;
            return new Vector3(v4.X, v4.Y, v4.Z);
        }

        /// <summary>
        /// Returns a perpendicular of equal length; for example, (1,0) becomes (0,-1).
        /// </summary>
        private static Vector2 rotate90(Vector2 vec) {
            return new Vector2(vec.Y, -vec.X);
        }

        // solve vector for:
        //      ux[0] * MV0.x + ux[1] * MV1.x = dx, where
        //      uX = projection of unit X vector
        //      uY = projection of unit Y vector
        //      uZ = projection of unit Z vector
        public static Vector3 moveVectorXY(RenderView renderView, float dx, float dy) {
            // Scales the delta by the render size, and the minus sign on dy flips the vertical
            // axis.
            dx *= renderView.renderWidth;
            dy *= -renderView.renderHeight;

            var uv = renderView.camera.projectUnitVectors();
            Vector2 vX = uv[0], vY = uv[1];

            Vector3 resultX = Vector3.UnitX, resultY = Vector3.UnitY;

            float lenSqX = vX.LengthSquared();
            float lenSqY = vY.LengthSquared();
            // If one projected axis is more than three times longer than the other, the short one
            // is replaced by a perpendicular of the long one so the system stays solvable. Its
            // world result is zeroed, so motion follows only the long axis. Example: lenSqX=100
            // and lenSqY=10 give 90<100, so vY becomes rotate90(vX) and movement along Y is
            // dropped.
            if (lenSqY * maxXyDisparitySq < lenSqX) {
                vY = rotate90(vX);
                resultY = Vector3.Zero;
            } else if (lenSqX * maxXyDisparitySq < lenSqY) {
                vX = rotate90(vY);
                resultX = Vector3.Zero;
            }

            // solution of the linear system
            float vx = vX.X;
            float vy = vX.Y;

            float Vx = vY.X;
            float Vy = vY.Y;

            // Reciprocal of the 2x2 determinant, used by Cramer's rule below.
            float vD = 1 / (vx * Vy - Vx * vy);

            // based on:
            //   b2 * vx + b1 * Vx = delta.X
            //   b2 * vy + b1 * Vy = delta.Y
            float dvx = dx;
            float dvy = dy;

            // Cramer's rule: b2 is the amount along world X and b1 the amount along world Y.
            // Example: vX=(1,0), vY=(0,1) and delta (3,4) give vD=1, b2=3 and b1=4, so the result
            // is (3,4,0)*64.
            float b2 = (dvx * Vy - Vx * dvy) * vD;
            float b1 = (vx * dvy - dvx * vy) * vD;
            // The same constant factor of 64 scales the result in moveVectorZ.
            float bPreScale = 64f;
            return (resultX * b2 + resultY * b1) * bPreScale;
        }

        /// <summary>
        /// Takes the mean of the three axis lengths from their squares; (4,9,16) gives (2+3+4)/3 =
        /// 3.
        /// </summary>
        private static float avgLength(Vector3 lengthSquared) {
            float lx = (float)Math.Sqrt(lengthSquared.X);
            float ly = (float)Math.Sqrt(lengthSquared.Y);
            float lz = (float)Math.Sqrt(lengthSquared.Z);
            return (lx + ly + lz) / 3;
        }

        // solve vector for:
        //      ux[2]*dz = (dx, dy), where
        //      uX = projection of unit X vector
        //      uY = projection of unit Y vector
        //      uZ = projection of unit Z vector

        public static Vector3 moveVectorZ(RenderView renderView, float dx, float dy) {
            dx *= renderView.renderWidth;
            dy *= -renderView.renderHeight;

            var uv = renderView.camera.projectUnitVectors();
            float lix = uv[0].LengthSquared();
            float liy = uv[1].LengthSquared();
            float liz = uv[2].LengthSquared();
            var veclis = new Vector3(lix, liy, liz);

            var vZ = uv[2];
            const float maxError = 9f; // allows arbitrary "squish" depending on view angle
            // When Z projects more than three times shorter than X or Y, it is replaced by a
            // vertical screen vector of average axis length, so vertical drags still move along Z.
            if (veclis.Z * maxError < veclis.X || veclis.Z * maxError < veclis.Y) {
                vZ = new Vector2(0, avgLength(veclis));
            }

            // Example: vZ=(0,10) and delta (0,30) give 300/100 = 3, so the result is (0,0,192).
            float d = vZ.Dot(new Vector2(dx, dy)) / vZ.LengthSquared();
            return new Vector3(0, 0, d) * 64f;
        }

        /// <summary>
        /// Requires an active drag, because every handled mode dereferences m_target.
        /// </summary>
        public void mouseMove(float dx, float dy) {
            Debug.WriteLine("mouseMove( {0}, {1} )", dx, dy);
            // Only rotation uses this value, and the angle per drag shrinks as zoomLevel grows.
            var zoom = 1f / renderView.camera.zoomLevel;
            switch (m_mode) {
                case eManipulationMode.Scale:
                    float fKoeff = 1.7f;
                    // Exponential in dy: dy=1 gives about 0.588 and dy=-1 gives 1.7, so opposite
                    // drags of equal size cancel.
                    float fScale = (float)Math.Pow(fKoeff, -dy);
                    m_target.controller.mouseScale(fScale);
                    break;
                case eManipulationMode.Rotate: {
                        // At zoom level 1, a delta of 1 maps to 3π radians.
                        dx = (float)(dx * Math.PI * 3 * zoom);
                        dy = (float)(dy * Math.PI * 3 * zoom);
                        // With Shift held, the model rotates about screen-aligned axes; otherwise
                        // it rotates about Z using only the horizontal drag.
                        if (MiscUtils.isShiftDown())
                            m_target.controller.mouseRotateXY(renderView.camera, -dx, -dy);
                        else
                            m_target.controller.mouseRotateZ(-dx);
                        break;
                    }
                case eManipulationMode.Move: {
                        // With Shift held, the model moves along Z; otherwise it moves in the XY
                        // plane.
                        if (MiscUtils.isShiftDown())
                            m_target.controller.mouseMove(moveVectorZ(renderView, dx, dy));
                        else
                            m_target.controller.mouseMove(moveVectorXY(renderView, dx, dy));
                        break;
                    }
                // In mode None, nothing changes and no message is published.
                default:
                    return;
            }
            // Republishes the same message instance that start prepared.
            IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(manupulateMessage);
        }
    }
}
