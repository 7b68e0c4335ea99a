using System;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo.ViewControllers
{
    /// <summary>
    /// Joins the render host to the camera: owns the mouse controller, zooms on the mouse wheel
    /// and resets the camera to its preset.
    /// </summary>
    internal class ViewController
    {
        private readonly FrameworkElement host;
        private readonly RenderView renderView;
        public readonly MouseController mouseController;

        public ViewController(FrameworkElement host, RenderView renderView)
        {
            this.host = host;
            this.renderView = renderView;
            mouseController = new MouseController(host, renderView);
            host.MouseWheel += host_MouseWheel;
            reset();
        }

        /// <summary>
        /// One wheel notch (120) zooms by 10%, around the point under the mouse.
        /// </summary>
        private void host_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            renderView.camera.zoom((float)Math.Pow(1.1, e.Delta / 120.0), renderView.camera.relativePoint(e.GetPosition(host)));
            IoC.Get<iRenderThread>().requestRender();
        }

        public void reset()
        {
            renderView.camera.reset(eCameraPreset.Default);
            IoC.Get<iRenderThread>().requestRender();
        }
    }
}
