/*
 * Turns WPF mouse input on a host element into camera moves, model dragging, hover highlighting
 * and clicks. elt_MouseDown picks a drag mode from the button: left drags the model under the
 * cursor when manipulation is enabled, right orbits the camera or pans while Shift is held, and
 * middle pans. elt_MouseMove converts each step into fractions of the host size and forwards it to
 * viewTransform or the manipulation controller. When no drag is active, it asks the render thread
 * for a pick instead. The answer arrives later through mousePickResult, which sets modelUnderMouse
 * and its hover flag.
 */
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DallaNo.ViewControllers
{
    internal class MouseController
    {
        /// <summary>
        /// Pan speed multiplier used while Shift is held during a pan.
        /// </summary>
        private const float shiftPanAcceleration = 3.0f;

        private readonly FrameworkElement host;
        private readonly RenderView renderView;
        public ViewTransform viewTransform;
        private readonly PickerDelegate pickerDelegate;
        private readonly ManipulationController manipulation;

        /// <summary>
        /// Converts WPF device-independent positions into device pixels for the native
        /// manual-support and pick calls.
        /// </summary>
        private readonly Matrix transformToDevice;

        private eDragMode m_dragMode = eDragMode.None;
        /// <summary>
        /// Null except during a right-button drag. Holds the last seen Shift state, so a change
        /// mid-drag can switch between pan and rotate.
        /// </summary>
        private bool? m_wasShiftDown;
        private Point? m_prevPosition;
        /// <summary>
        /// Path length in WPF units summed since the last button press, used to tell a click from a
        /// drag.
        /// </summary>
        private double m_moveDistanceSinceMouseDown;
        /// <summary>
        /// The model under the cursor at the last right press or release. It is cleared by
        /// MouseLeave and when a pick reports a different model.
        /// </summary>
        private Model rightClickedModel;

        public MouseController(FrameworkElement elt, RenderView renderView)
        {
            host = elt;
            var ps = PresentationSource.FromVisual(host);
            transformToDevice = ps.CompositionTarget.TransformToDevice;
            if (Logger.mouse)
                Logger.Info(eSourceFilter.MouseInput, "transformToDevice : {0}", transformToDevice.ToString());
            this.renderView = renderView;
            viewTransform = new ViewTransform(renderView);
            // The one viewTransform is created and registered here for other code to resolve.
            AppBootstrapper.current.registerInstance(viewTransform);

            elt.MouseDown += elt_MouseDown;
            elt.MouseUp += elt_MouseUp;
            elt.MouseLeave += elt_MouseLeave;
            elt.MouseMove += elt_MouseMove;

            pickerDelegate = mousePickResult;   // we must keep the delegate alive as long as we need it
            renderView.PickInitialize(pickerDelegate);
            
            manipulation = new ManipulationController(renderView, viewTransform);
        }

        private void elt_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Logger.Info(eSourceFilter.MouseInput, "MouseUp @ {0}: {1}", e.GetPosition(host), e.ChangedButton.ToString());
            m_dragMode = eDragMode.None;
            // Releases the capture taken in elt_MouseDown.
            Mouse.Capture(null);
            
            if (e.ChangedButton == MouseButton.Left ||  e.ChangedButton == MouseButton.Right)
            {
                manipulation.stop();
                m_wasShiftDown = null;
                m_prevPosition = null;
            }

            if (e.ChangedButton == MouseButton.Right)
            {
                // Mouse button release is only seen as a "click" event if the amount of movement is small
                // This is how Windows Explorer works so the user should be familiar with it.

                if (modelUnderMouse == null)
                {
                    e.Handled = true;
                    return;
                }

                // A release only fires modelRightClicked when a model was recorded at the press
                // and the cursor moved less than 16 units. Example: press on a model, move 10
                // units and release, and the event fires; move 20 units and it was an orbit drag
                // with no event.
                if (rightClickedModel != null && m_moveDistanceSinceMouseDown < 16)
                    onRightClicked(rightClickedModel, e);

                rightClickedModel = modelUnderMouse;
            }
        }

        private void elt_MouseLeave (object sender, MouseEventArgs e)
        {
            Logger.Info(eSourceFilter.MouseInput, "MouseLeave");
            m_dragMode = eDragMode.None;
            m_prevPosition = null;
            // Stops pending picks and clears the hover flag so no model stays highlighted once the
            // cursor leaves.
            IoC.Get<iRenderThread>().mousePickStop();
            if (modelUnderMouse != null)
            {
                modelUnderMouse.mouseHover = false;
                modelUnderMouse = null;
            }
            rightClickedModel = null;
            manipulation.stop();
        }

        private void elt_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Logger.Info(eSourceFilter.MouseInput, "MouseDown @ {0}: {1}", e.GetPosition(host), e.ChangedButton.ToString());
            host.Focus();
            // Capturing keeps move and up events flowing to the host while a button is held, even
            // outside its bounds.
            Mouse.Capture(host);
            m_moveDistanceSinceMouseDown = 0;

            if (e.ChangedButton == MouseButton.Left)
            {
                if (SupportPanelVM.doingManualSupports)
                {
                    var pt = e.GetPosition(host);
                    var dev = transformToDevice.Transform(pt);
                    IoC.Get<iRenderThread>().manualSupportConfirm(dev);
                }
                else if (modelUnderMouse != null)
                {
                    // The click reaches selection before the drag below starts, so dragging a
                    // model also selects it.
                    onLeftClicked(modelUnderMouse);
                }
            }

            //Checking for mouse input
            if(modelUnderMouse != null && e.ChangedButton == MouseButton.Left && manipulation.enabled)
            {
                // A model drag returns early, so none of the camera modes below are set.
                m_dragMode = eDragMode.Manipulation;
                manipulation.start(modelUnderMouse);
                m_prevPosition = e.GetPosition(host);
                return;
            }


            eDragMode? drag = null;
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    m_wasShiftDown = null;
                    break;
                case MouseButton.Right:
                    m_wasShiftDown = MiscUtils.isShiftDown();
                    // Shift at press time chooses pan; elt_MouseMove can switch the mode later.
                    drag = m_wasShiftDown.Value ? eDragMode.Pan : eDragMode.Rotate;
                    if (modelUnderMouse != null)
                        rightClickedModel = modelUnderMouse;
                    break;
                case MouseButton.Middle:
                    drag = eDragMode.Pan;
                    m_wasShiftDown = null;
                    break;
            }

            if (drag.HasValue)
            {
                m_dragMode = drag.Value;
                m_prevPosition = e.GetPosition(host);
            }
        }

        private void elt_MouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(host);
            Logger.Info(eSourceFilter.MouseInput, "MouseMove @ {0}", p);
            var dev = transformToDevice.Transform(p);

            // The manual-support preview follows the cursor only while no drag is running.
            if (SupportPanelVM.doingManualSupports && m_dragMode == eDragMode.None)
                IoC.Get<iRenderThread>().manualSupportPreview(dev);

            if (m_wasShiftDown.HasValue)
            {
                bool wasShift = m_wasShiftDown.Value, isShift = MiscUtils.isShiftDown();
                if (wasShift != isShift)
                {
                    m_dragMode = isShift ? eDragMode.Pan : eDragMode.Rotate;
                    m_wasShiftDown = isShift;
                }
            }
            
            if (m_dragMode == eDragMode.None)
                IoC.Get<iRenderThread>().mousePickUpdate(dev);
            
            // Nothing moves without both a drag mode and a starting point; MouseLeave clears both.
            if (m_dragMode == eDragMode.None || !m_prevPosition.HasValue)
                return;


            // Dividing by the host size makes deltas independent of window size: crossing the full
            // width gives a dx of 1.
            var dx = (float)((p.X - m_prevPosition.Value.X) / host.ActualWidth);
            var dy = (float)((p.Y - m_prevPosition.Value.Y) / host.ActualHeight);

            switch (m_dragMode)
            {
                case eDragMode.Rotate:
                    {
                        var mul = 4.2411504f;
                        viewTransform.rotate(-dx * mul, -dy * mul);
                    }
                    break;
                case eDragMode.Pan:
                    if (MiscUtils.isShiftDown())
                        viewTransform.translate(dx * shiftPanAcceleration, dy * shiftPanAcceleration);
                    else
                        viewTransform.translate(dx, dy);
                    break;
                case eDragMode.Manipulation:
                    manipulation.mouseMove(dx, dy);
                    break;
            }

            // Added after the handlers run; the previous point is then replaced so the next event
            // measures from here.
            m_moveDistanceSinceMouseDown += (m_prevPosition.Value - p).Length;
            m_prevPosition = p;
        }

        private enum eDragMode : byte
        {
            None,
            Rotate,
            Pan,
            Manipulation
        }


        public Model modelUnderMouse
        {
            get;
            private set;
        }

        private void mousePickResult (ref CPoint pt, ePickResult res, iModel model)
        {
            // A pick that finds no model, or a different one, cancels a pending right click.
            if (model is null || rightClickedModel != renderView.GetModel(model))
                rightClickedModel = null;

            Logger.Info(eSourceFilter.MouseInput, "Mouse pick result @ {0},{1}: {2}", pt.x, pt.y, res.ToString());
            if (SupportPanelVM.doingManualSupports)
                return;

            // The hover flag is left alone during a model drag, so the dragged model keeps its
            // highlight.
            if (modelUnderMouse == renderView.GetModel(model) || manipulation.active)
                return;

            if (modelUnderMouse != null)
                modelUnderMouse.mouseHover = false;
            modelUnderMouse = renderView.GetModel(model);
            if (modelUnderMouse != null)
                modelUnderMouse.mouseHover = true;

            IoC.Get<iRenderThread>().requestRender();
        }

        private void onLeftClicked(Model m)
        {
            IoC.Get<iSelectionController>().modelClicked(m);
        }

        private void onRightClicked(Model m, MouseButtonEventArgs e)
        {
            modelRightClicked?.Invoke(host, m);
        }
        
        public event ModelRightClickedDelegate modelRightClicked;

        /// <summary>
        /// Resolved through IoC on each access.
        /// </summary>
        public static MouseController instance => IoC.Get<MainWindowViewModel>().viewController.mouseController;

        /// <summary>
        /// Returns true only when the removed model was the hovered one and the reference has been
        /// cleared.
        /// </summary>
        public bool removingModel(Model m)
        {
            if (m != modelUnderMouse)
                return false;
            modelUnderMouse = null;
            return true;
        }

        public void removingAllModels()
        {
            modelUnderMouse = null;
        }
    }
}
