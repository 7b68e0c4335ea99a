/*
 * Holds one native model's placement as a default matrix plus user translation, rotation and
 * per-axis scale. update composes these into the matrix handed to SupportsRestoreController.
 * update also re-derives m_translationOrigin, so a zero translation puts the centre of mass over
 * the origin in X and Y and the lowest point at minus half the work-area height. Setters and mouse
 * methods change one part and then call update; most also notify the optional events listener on
 * the main thread. state bundles all four parts for saving and restoring.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using System;

namespace DallaNo.ViewControllers
{
    internal class ModelController
    {
        private readonly iModel native;
        /// <summary>
        /// Read once from the native model in the constructor; it stays in model space and is
        /// transformed on each update.
        /// </summary>
        private readonly Vector3 centerOfMass;
        /// <summary>
        /// Optional listener; when it is null, raiseEvents does nothing.
        /// </summary>
        public iModelManipulatedEvents events;

        public ModelController(iModel native)
        {
            this.native = native;
            native.GetCenterOfMass(out var com);
            centerOfMass = com;
        }

        public Matrix DefaultTransform
        {
            get;
            private set;
        }

        /// <summary>
        /// Resets every user adjustment to identity, so the new default matrix alone decides the
        /// pose. No events are raised here.
        /// </summary>
        public void SetDefaultTransform(Matrix mat)
        {
            DefaultTransform = mat;
            m_translate = Vector3.Zero;
            m_rotate = Quaternion.Identity;
            m_scale = Vector3.One;
            update();
        }

        private Vector3 m_translate;    // mm
        private Quaternion m_rotate;
        private Vector3 m_scale;
        private Vector3 m_translationOrigin;    // Where the model sits when user "places" it at bed origin.

        public Vector3 translate
        {
            get
            {
                return m_translate;
            }
            set
            {
                // Assigning the current value does nothing. A real change calls update but raises
                // no events.
                if (value == m_translate)
                    return;
                m_translate = value;
                update();
            }
        }

        public Vector3 rotate
        {
            get
            {
                return m_rotate.toEulerDegrees();
            }
            set
            {
                // Takes degrees, with X as yaw, Y as pitch and Z as roll. Like translate, this
                // setter raises no events.
                var rad = MathHelper.toRadians(value);
                var q = Quaternion.CreateFromYawPitchRoll(rad.X, rad.Y, rad.Z);
                if (q == m_rotate)
                    return;
                m_rotate = q;
                update();
            }
        }

        /// <summary>
        /// Exposed as percentages: setting (150,100,100) stores (1.5,1,1).
        /// </summary>
        public Vector3 scaleComponents
        {
            get
            {
                return m_scale * 100;
            }
            set
            {
                value /= 100;
                if (value == m_scale)
                    return;
                m_scale = value;
                update();

                // Changing any component changes the derived uniform value, so only the
                // uniform-scale listener is told.
                raiseEvents(eEvent.scaleUniv);
            }
        }

        public float scaleUniversal
        {
            get
            {
                // Reported as 100 times the cube root of m_scale.Volume().
                return 100f * (float)Math.Pow(m_scale.Volume(), 1.0/3);
            }
            set
            {
                // Multiplies all components by the same ratio, so going from 100 to 200 doubles
                // each one and keeps their proportions.
                var prev = scaleUniversal;
                var k = value / prev;
                m_scale *= k;
                update();

                raiseEvents(eEvent.scaleComponents);
            }
        }

        private void update()
        {
            var rot = Matrix.CreateFromQuaternion(m_rotate);
            var mat = DefaultTransform * rot * Matrix.CreateScale(m_scale);
            Vector3 lowest;
            try
            {
                // If the native query throws, update returns early and the model keeps its
                // previous matrix.
                native.GetLowestPoint(ref mat, out lowest);
            }
            catch (Exception)
            {
                return;
            }
            lowest = Vector3.Transform(lowest, mat);    // make invariant of rotation

            var com = Vector3.Transform(centerOfMass, mat);
            // Example: a transformed lowest point at Z 5 in a work area 100 deep gives an origin Z
            // of -55. That puts the lowest point at -50 when m_translate.Z is zero.
            var bedHalf = IoC.Get<iModelConfig>().workAreaSizeAsFloat.Z * 0.5f;

            m_translationOrigin = new Vector3(-com.X, -com.Y, -lowest.Z - bedHalf);
            // The user translation is added after rotation and scale, so it is in world units and
            // unaffected by them.
            mat *= Matrix.CreateTranslation(m_translate + m_translationOrigin);

            SupportsRestoreController.instance.manupulateModel(native, mat);
        }

        public void resetTranslation()
        {
            m_translate = Vector3.Zero;
            update();
            raiseEvents(eEvent.translation);
        }

        public void translateToZ(float z=0)
        {
            m_translate.Z = z;
            update();
            raiseEvents(eEvent.translation);

            // But this is a hack to fix the overlay handles until i fix this controller.
            var m = IoC.Get<iSelectionController>().selectedModel;
            // Runs only when this controller belongs to the currently selected model.
            if (m is Model mo && mo.controller == this)
                ModelManipulated.publishOnGuiThread(mo, eManipulationKind.Mouse, eManipulationMode.Move);
        }

        public void resetRotation()
        {
            m_rotate = Quaternion.Identity;
            update();
            raiseEvents(eEvent.rotation);
        }

        public void resetScale()
        {
            m_scale = Vector3.One;
            update();
            raiseEvents(eEvent.scaleUniv | eEvent.scaleComponents);
        }

        public void mouseScale(float factor)
        {
            // The scaleUniversal setter already updates and raises scaleComponents; this method
            // then raises both scale flags again.
            scaleUniversal *= factor;
            update();
            raiseEvents(eEvent.scaleUniv | eEvent.scaleComponents);
        }


        public void mouseMove(Vector3 worldTranslation)
        {
            // Each component is clamped separately into the configured [translationMin,
            // translationMax] box. If nothing changes, no update or event follows.
            Vector3 desired = translate + worldTranslation;
            var config = IoC.Get<iModelConfig>();
            desired = Vector3.Min(config.translationMax, desired);
            desired = Vector3.Max(config.translationMin, desired);
            if (translate == desired)
                return;
            translate = desired;
            update();
            raiseEvents(eEvent.translation);
        }

        public void mouseRotateZ(float radAngle)
        {
            // The Z rotation is composed on the right of the stored rotation.
            m_rotate *= Quaternion.CreateFromAxisAngle(Vector3.UnitZ, radAngle);
            update();
            raiseEvents(eEvent.rotation);
        }

        public void mouseRotateXY(CameraController camera, float radX, float radY)
        {
            // The inverse world-view gives the camera's right and up directions in model space.
            // Horizontal drags then turn the model about the screen's up axis and vertical drags
            // about its right axis.
            var axes = camera.getWorldView().Inverse();
            var right = Vector3.TransformNormal(Vector3.UnitX, axes);
            var up = Vector3.TransformNormal(Vector3.UnitY, axes);
            right.Normalize();
            up.Normalize();
            var r1 = Quaternion.CreateFromAxisAngle(up, radX);
            var r2 = Quaternion.CreateFromAxisAngle(right, radY);
            m_rotate = r2 * r1 * m_rotate;
            update();
            raiseEvents(eEvent.rotation);
        }
        
        /// <summary>
        /// Flags, so one call can report several kinds of change at once.
        /// </summary>
        [Flags]
        private enum eEvent : byte
        {
            None =                0,
            translation =       1<<0,
            rotation =          1<<1,
            scaleUniv =         1<<2,
            scaleComponents =   1<<3,
        }

        public State state
        {
            get
            {
                return new State(m_translate, m_rotate, m_scale, DefaultTransform);
            }
            set
            {
                // Changes are detected before assigning, so the events below match what actually
                // changed. A new default transform counts as a change to all three parts.
                bool transformChanged = DefaultTransform != value.defaultTransform;
                bool translateChanged = m_translate != value.translate;
                bool rotateChanged = m_rotate != value.rotate;
                bool scaleChanged = m_scale != value.scale;

                DefaultTransform = value.defaultTransform;
                m_translate = value.translate;
                m_rotate = value.rotate;
                m_scale = value.scale;
                update();

                var done = eEvent.None;

                if (transformChanged || translateChanged)
                    done |= eEvent.translation;
                if (transformChanged || rotateChanged)
                    done |= eEvent.rotation;
                if (transformChanged || scaleChanged)
                {
                    done |= eEvent.scaleComponents;
                    done |= eEvent.scaleUniv;
                }

                raiseEvents(done);
            }
        }

        private void raiseEvents(eEvent e)
        {
            // Copies the listener so the dispatched callback uses the one present at this call.
            // Callbacks run in order: translation, rotation, component scale, uniform scale.
            var listener = events;
            if (listener is null)
                return;
            MiscUtils.onMainThread(() =>
            {
                if (e.HasFlag(eEvent.translation))
                    listener.translationChanged(this);
                if (e.HasFlag(eEvent.rotation))
                    listener.rotationChanged(this);
                if (e.HasFlag(eEvent.scaleComponents))
                    listener.scaleComponentsChanged(this);
                if (e.HasFlag(eEvent.scaleUniv))
                    listener.scaleUniversalChanged(this);
            });
        }

        public void SetAbsoluteTransform (Matrix autopos)
        {
            // Removes the default transform by multiplying with its inverse, then splits the
            // remainder into scale, rotation and translation.
            Matrix nonDefault = DefaultTransform.Inverse() * autopos;
            nonDefault.Decompose(out Vector3 scale, out Quaternion rot, out Vector3 trans);
            // Subtracts the m_translationOrigin from the last update, because update adds it back
            // when the state is applied.
            trans -= m_translationOrigin;
            var state = new State(
                trans,
                rot,
                scale,
                DefaultTransform
                );
            this.state = state;
        }
        
        /// <summary>
        /// Immutable snapshot of the four parts that fix a model's pose, read and written through
        /// the state property.
        /// </summary>
        public struct State
        {
            public readonly Vector3 translate;
            public readonly Quaternion rotate;
            public readonly Vector3 scale;
            public readonly Matrix defaultTransform;
            public State(Vector3 translate, Quaternion rotate, Vector3 scale, Matrix defaultTransform)
            {
                this.translate = translate;
                this.rotate = rotate;
                this.scale = scale;
                this.defaultTransform = defaultTransform;
            }
        }
    }

}
