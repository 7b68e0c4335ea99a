/*
 * Dialog model for scaling a model. It shows the original size, lets the user pick a unit and a
 * scale factor, and previews the result live by setting the model's default transform and
 * requesting a render. The result size is original size × unit multiplier × scale, printed in
 * millimetres, and its text turns red when any dimension exceeds the work area. Changing the unit
 * rescales the factor inversely, so the result size stays put. actOk closes with true and
 * actDefault closes with false.
 */
using System.Windows.Media;
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using Matrix = Microsoft.Xna.Framework.Matrix;

namespace DallaNo.ViewModels {
    public class ScaleModelViewModel : Screen {
        private readonly Model model;
        private readonly Vector3D origSize;
        private readonly BoundingBox m_bbox;
        private readonly Vector3D workAreaSize;
        private Unit m_selectedUnit;
        private double m_scale = 1.0;
        /// <summary>
        /// Slack added to each work-area limit, so a size that equals the limit within rounding
        /// still counts as fitting.
        /// </summary>
        private static readonly double sizeTolerance = 0.0001;
        private static readonly Brush fgOk = MiscUtils.brush(0xBBBBBB);
        private static readonly Brush fgInvalid = Brushes.Red;
        /// <summary>
        /// Starts false, so the first check that finds the size fitting raises a notification.
        /// </summary>
        private bool isWithinBounds;

        internal ScaleModelViewModel(Model mod) {
            var rv = IoC.Get<RenderView>();
            rv.HideSlicePreview();
            this.model = mod;
            m_bbox = model.RawBounds;
            var config = IoC.Get<iModelConfig>();
            workAreaSize = config.getConfig().workAreaSize;
            DisplayName = "Scale a model";
            origSize = mod.RawBounds.Size.asDouble;
            sourceSizeSummary = "Original size: " + printSize(origSize, "");
            double currentScale;
            eMeshUnits units;
            // The scale already stored on the mesh is read only to mention it in the summary; the
            // dialog's own scale starts at 1.
            mod.nativeObject.GetStlProperties(out currentScale, out units);
            if (currentScale != 1) {
                sourceSizeSummary += string.Format(" (scaled × {0})", currentScale);
            }
            m_selectedUnit = mod.units;
            // Passing the same multiplier twice leaves m_scale unchanged while it fills in the
            // summaries and applies the transform.
            unitChanged(m_selectedUnit.mult, m_selectedUnit.mult);
        }

        private static string printSize(Vector3D sz, string suffix) {
            // G4 keeps four significant digits; for example, 12.3456 prints as 12.35.
            return string.Format("{0:G4}{3} x {1:G4}{3} x {2:G4}{3}", sz.x, sz.y, sz.z, suffix);
        }

        /// <summary>
        /// Constructor that fills in sample values; model stays null, so no transform is applied.
        /// </summary>
        public ScaleModelViewModel() {
            origSize = new Vector3D(30, 40, 50);
            m_scale = 1.33333;
            m_selectedUnit = Unit.mm;
            unitChanged(m_selectedUnit.mult, m_selectedUnit.mult);
        }

        public string sourceSizeSummary { get; private set; }

        public Unit[] units {
            get { return Unit.all; }
        }

        public Unit selectedUnit {
            get { return m_selectedUnit; }
            set {
                // Compares by reference, so picking the same Unit instance does nothing.
                if (ReferenceEquals(value, m_selectedUnit))
                    return;
                double old = m_selectedUnit.mult;
                m_selectedUnit = value;
                unitChanged(old, m_selectedUnit.mult);
            }
        }

        public double scale {
            get { return m_scale; }
            set {
                m_scale = value;
                scaleChanged();
            }
        }

        public string modelSummary { get; private set; }

        private void unitChanged(double old, double curr) {
            var size = origSize * (m_selectedUnit.mult);
            modelSummary = printSize(size, "mm");
            // Keeps mult×scale fixed. Switching from mult 1 to mult 25.4 turns scale 2 into about
            // 0.0787, so the result size is unchanged.
            m_scale = m_scale * old / curr;
            NotifyOfPropertyChange(() => modelSummary);
            NotifyOfPropertyChange(() => scale);
            scaleChanged();
        }

        public string resultSizeSummary { get; private set; }

        private void scaleChanged() {
            // Example: original 30 x 40 x 50, mult 1 and scale 2 give 60 x 80 x 100.
            var size = origSize * (m_selectedUnit.mult) * m_scale;
            resultSizeSummary = "Scaled size: " + printSize(size, "mm");
            if (model != null) {
                setTransform();
            }
            // Checked per axis against the work area plus sizeTolerance.
            bool exceeds = size.x > workAreaSize.x + sizeTolerance ||
                size.y > workAreaSize.y + sizeTolerance ||
                size.z > workAreaSize.z + sizeTolerance;
            // summaryForeground is notified only when the fitting state flips.
            if (isWithinBounds != !exceeds) {
                isWithinBounds = !exceeds;
                NotifyOfPropertyChange(() => summaryForeground);
            }
            NotifyOfPropertyChange(() => resultSizeSummary);
        }

        private void setTransform() {
            model.SetDefaultTransform(defaultTransform(m_bbox, m_selectedUnit.mult * m_scale, workAreaSize));
            IoC.Get<iRenderThread>().requestRender();
        }

        internal static Matrix defaultTransform(BoundingBox bbox, double scale, Vector3D workAreaSize) {
            // Centres the box in X and Y and moves its bottom to Z=0 before scaling. Example: a
            // box from (-2,0,5) to (4,6,9) gives offset (-1,-3,-5).
            Vector3 offset = (bbox.Max + bbox.Min) * -0.5f;
            offset.Z = -bbox.Min.Z;
            Matrix Offset = Matrix.CreateTranslation(offset);
            
            var workSize = workAreaSize.asFloat();

            var Scale = Matrix.CreateScale((float)scale);

            var Position = Matrix.CreateTranslation(
                new Vector3(0, 0, -workSize.Z/2));
            var Rotate = Matrix.CreateRotationZ180();
            // XNA multiplies row vectors, so the steps apply left to right: offset, then uniform
            // scale, then the Z rotation, then a move down by half the work-area height.
            return Offset * Scale * Rotate * Position;
        }

        public Brush summaryForeground {
            get { return isWithinBounds ? fgOk : fgInvalid; }
        }

        public void actOk() {
            // True tells the caller the scale was accepted; actDefault closes with false.
            TryCloseAsync(true);
        }

        public void actDefault() {
            TryCloseAsync(false);
        }
    }
}
