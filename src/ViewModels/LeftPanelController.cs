/*
 * Binds the translate, rotate and scale inputs of the left panel to the controller of the current
 * model. User edits reach the model through the try callbacks, which write the whole vector to the
 * model controller, publish a manipulation on the GUI thread and push an undo entry. Changes made
 * elsewhere come back through the iModelManipulatedEvents methods, which refresh the inputs with
 * resetValue. That path does not call the callbacks, so it does not write the model again.
 * Translation X is shown negated relative to the controller.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using DallaNo.ViewControllers;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace DallaNo.ViewModels
{
    public class LeftPanelController : PropertyChangedBase, iModelManipulatedEvents
    {
        /// <summary>
        /// The model being edited, or null when there is none; each try callback and action returns
        /// early on null.
        /// </summary>
        private Model model;
        private Matrix transform;
        private bool updatesDisabled;

        public SupportPanelVM supports { get; private set; } = new SupportPanelVM();
        public LeftPanelController()
        {
            // Translation limits per axis come from the model configuration; rotation and scale
            // inputs use the fixed ranges of their factories.
            var translationMins = IoC.Get<iModelConfig>().translationMin;
            var translationMaxes = IoC.Get<iModelConfig>().translationMax;
            posX = NumericInputVM.translation(tryPosition, translationMins.X, translationMaxes.X);
            posY = NumericInputVM.translation(tryPosition, translationMins.Y, translationMaxes.Y);
            posZ = NumericInputVM.translation(tryPosition, translationMins.Z, translationMaxes.Z);
            rotX = NumericInputVM.degrees(tryRotate);
            rotY = NumericInputVM.degrees(tryRotate);
            rotZ = NumericInputVM.degrees(tryRotate);
            scaleX = NumericInputVM.scale1(tryScaleComponent);
            scaleY = NumericInputVM.scale1(tryScaleComponent);
            scaleZ = NumericInputVM.scale1(tryScaleComponent);
            scaleAll = NumericInputVM.scaleAll(tryScaleUniversal);
        }

        internal void setModel(Model m)
        {
            model = m;
            // Registering as the controller's event sink is what makes changes made elsewhere show
            // up in these inputs.
            if(m != null)
                m.controller.events = this;
            updateView();
        }

        /// <summary>
        /// Returns the geometric mean of the three scale factors, times 100. Scales 2, 4 and 1 give
        /// a product of 8, a cube root of 2 and a result of 200.
        /// </summary>
        private double calcUnivScale()
        {
            var scale = transform.DecomposeScale();
            var product = scale.X * scale.Y * scale.Z;
            var cubeRoot = Math.Pow(product, 1.0 / 3.0);
            return cubeRoot * 100;
        }

        private void updateView()
        {
            if (model == null)
            {
                // With no model every input is set to zero, the scale inputs included.
                translationVector = Vector3.Zero;
                rotationVector = Vector3.Zero;
                scaleVector = Vector3.Zero;
                scaleAll.resetValue(0);
            }
            else
            {
                rotationVector = model.controller.rotate;
                translationVector = model.controller.translate;
                scaleVector = model.controller.scaleComponents;
                scaleAll.resetValue(model.controller.scaleUniversal);
            }
        }

        public NumericInputVM posX { get; private set; }
        public NumericInputVM posY { get; private set; }
        public NumericInputVM posZ { get; private set; }
        private Vector3 translationVector
        {
            // X is read negated, so a displayed X of 10 is -10 for the controller; the setter
            // negates back, keeping the two in step.
            get { return new Vector3((float)-posX.value, (float)posY.value, (float)posZ.value); }
            set { value.X = -value.X; NumericInputVM.resetVector(value, posX, posY, posZ); }
        }

        public NumericInputVM rotX { get; private set; }
        public NumericInputVM rotY { get; private set; }
        public NumericInputVM rotZ { get; private set; }
        private Vector3 rotationVector
        {
            get { return new Vector3((float)rotX.value, (float)rotY.value, (float)rotZ.value); }
            set { NumericInputVM.resetVector(value, rotX, rotY, rotZ); }
        }

        public NumericInputVM scaleX { get; private set; }
        public NumericInputVM scaleY { get; private set; }
        public NumericInputVM scaleZ { get; private set; }
        private Vector3 scaleVector
        {
            get { return new Vector3((float)scaleX.value, (float)scaleY.value, (float)scaleZ.value); }
            set { NumericInputVM.resetVector(value, scaleX, scaleY, scaleZ); }
        }
        public NumericInputVM scaleAll { get; private set; }


        /// <summary>
        /// Arrow-key steps in controller space. Because X is shown negated, Left raises the
        /// controller's X by 1 and lowers the displayed X by 1.
        /// </summary>
        private static readonly Dictionary<Key, Vector3> vecs = new Dictionary<Key, Vector3>
        {
            { Key.Left, new Vector3(1, 0, 0) },
            { Key.Right, new Vector3(-1, 0, 0) },
            { Key.Down, new Vector3(0, -1, 0) },
            { Key.Up, new Vector3(0, 1, 0) }
        };


        private bool tryPosition()
        {
            // Returning true without a model lets the input keep the typed value.
            if (model == null || updatesDisabled)
                return true;

            // The full vector from all three inputs is sent, not only the axis that changed.
            model.controller.translate = translationVector;
            publishManipulated(eManipulationMode.Move);
            return true;
        }

        private bool tryRotate()
        {
            if (model == null || updatesDisabled)
                return true;

            model.controller.rotate = rotationVector;
            publishManipulated(eManipulationMode.Rotate);
            return true;
        }

        private bool tryScaleComponent()
        {
            if (model == null || updatesDisabled)
                return true;

            model.controller.scaleComponents = scaleVector;
            publishManipulated(eManipulationMode.Scale);
            return true;
        }

        private bool tryScaleUniversal()
        {
            if (model == null)
                return true;

            model.controller.scaleUniversal = (float)scaleAll.value;
            publishManipulated(eManipulationMode.Scale);
            return true;
        }

        private void publishManipulated(eManipulationMode what)
        {
            // Each user-driven change is published with kind LeftPanel and recorded as an undo
            // step.
            ModelManipulated.publishOnGuiThread(model, eManipulationKind.LeftPanel, what);
            UndoStack.push();
        }

        private void publishReset(eManipulationMode what)
        {
            // A reset changes the model outside these inputs; a render is requested before it is
            // published like a user edit.
            IoC.Get<iRenderThread>().requestRender();
            publishManipulated(what);
            UndoStack.push();
        }

        public void actResetTranslation()
        {
            if (model == null)
                return;
            model.controller.resetTranslation();
            publishReset(eManipulationMode.Move);
        }
        public void actTranslateToBase()
        {
            if (model == null)
                return;
            model.controller.translateToZ(0);
            publishReset(eManipulationMode.Move);
        }
        public void actResetRotation()
        {
            if (model == null)
                return;
            model.controller.resetRotation();
            publishReset(eManipulationMode.Rotate);
        }
        public void actAutoRotation()
        {
            if (model == null)
                return;

            // If dropping on the base plate throws, the error is logged and shown to the user, and
            // nothing is published or pushed to undo.
            try
            {
                model.DropOnBasePlate();
            }
            catch (Exception ex)
            {

                Logger.logError(ex, "Model.DropOnBasePlate failed");
                MessageBox.Show(Application.Current.MainWindow, "Auto rotation failed:\n" + ExceptionHandler.errorMessage(ex));
                return;
            }
            publishReset(eManipulationMode.Rotate);
        }


        public void actResetScale()
        {
            if (model == null)
                return;
            model.controller.resetScale();
            publishReset(eManipulationMode.Scale);
        }

        void iModelManipulatedEvents.translationChanged(ModelController controller)
        {
            // resetValue only stores the value and raises evtReset, so this does not call
            // tryPosition back.
            translationVector = controller.translate;
        }

        void iModelManipulatedEvents.rotationChanged(ModelController controller)
        {
            rotationVector = controller.rotate;
        }

        void iModelManipulatedEvents.scaleUniversalChanged(ModelController controller)
        {
            scaleAll.resetValue(controller.scaleUniversal);
        }

        void iModelManipulatedEvents.scaleComponentsChanged(ModelController controller)
        {
            scaleVector = controller.scaleComponents;
        }

        /// <summary>
        /// Does nothing without a model; throws when the key is not one of the four arrows.
        /// </summary>
        public void cursorMove(Key k)
        {
            if (model == null)
                return;
            var t = this.translationVector;
            t += vecs[k];
            // The setter updates the inputs without invoking tryPosition, so the controller is
            // written only once, on the next line.
            this.translationVector = t;
            model.controller.translate = t;
            publishManipulated(eManipulationMode.Move);
        }
    }
}
