/*
 * Hosts a native 3D render view inside a WPF window whose view implements iRenderWindow. When the
 * view loads, the handle of the render element's parent window is passed to the native app to
 * create the render view, and on failure the process exits with code 1. A RenderThread then draws
 * into the view's D3DImage. Size changes and front-buffer changes each flush that thread, update
 * the render view and request a new frame. The render view and a selection controller are
 * registered with the bootstrapper so other code can resolve them.
 */
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.ViewControllers;
using DallaNo.Views;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace DallaNo.ViewModels
{
    /// <summary>
    /// Common base class for windows with render view
    /// </summary>
    public abstract class RenderWindowVM : Conductor<object>.Collection.OneActive
    {
        private RenderThread renderThread;
        private RenderView m_renderView;
        private SelectionController m_selection;
        private ViewController m_viewController;

        protected override void OnViewLoaded(object objView)
        {
            base.OnViewLoaded(objView);

            // Throws ApplicationException if the view does not implement iRenderWindow, so
            // subclasses must supply such a view.
            var view = getRenderWindow(objView);
            var ihelp = new WindowInteropHelper(Window.GetWindow(view.renderElement));
            // On false the error dialog has already been shown inside createRenderView; the app is
            // shut down and the process exits with code 1.
            if (!createRenderView(ihelp.Handle))
            {
                Application.Current.Shutdown();
                Environment.Exit(1);
                return;
            }
            m_renderView.SetWorkAreaSize(Settings.instance.workAreaSize);

            initializeRendering(view);

            // Registration comes after initializeRendering, so code resolving RenderView through
            // IoC gets a view that already has a render thread and a pixel size.
            AppBootstrapper.current.registerInstance(m_renderView);

            // create controllers
            m_selection = new SelectionController();
            AppBootstrapper.current.registerInstance<iSelectionController>(m_selection);

            m_viewController = new ViewController(view.renderElement, m_renderView);

            // Focus lets the element receive keyboard input; each KeyDown is handed to
            // RenderViewCursorKey.post.
            view.renderElement.Focus();
            view.renderElement.KeyDown += RenderElement_KeyDown;
        }

        private bool createRenderView(IntPtr hWnd)
        {
            try
            {
                // Both the app lookup and the native creation are inside the try, so a failure in
                // either becomes the error dialog and a false result.
                var wellevioApp = IoC.Get<iWELLEVIOApp>();
                m_renderView = new RenderView(wellevioApp.createRenderView(hWnd));
                return true;
            }
            catch (Exception ex)
            {
                string message = MiscUtils.formatWith("Unable to initialize 3D graphics due to the following error:\r\n{0}\r\n\r\nThe application can’t continue, and will now quit.\r\nTry updating device drivers for your video card.\r\nTry running dxdiag.exe, ensure it says you have DirectX 11 or 12, and that Direct3D acceleration is enabled.", new object[] { ExceptionHandler.errorMessage(ex) });
                MiscUtils.showError(this, message, "Initialization failed", MessageBoxImage.Error);
                return false;
            }
        }
        
        private void RenderElement_KeyDown(object sender, KeyEventArgs e)
        {
            RenderViewCursorKey.post(e);
        }

        public iRenderWindow renderWindow
        {
            get { return getRenderWindow(GetView()); }
        }

        private iRenderWindow getRenderWindow(object objView)
        {
            var result = objView as iRenderWindow;
            if (result == null)
            {
                throw new ApplicationException("The view must implement iRenderView");
            }
            return result;
        }
        private void initializeRendering(iRenderWindow view)
        {
            view.interopImage.IsFrontBufferAvailableChanged += interopImage_IsFrontBufferAvailableChanged;

            renderThread = new RenderThread(view.interopImage, renderView);

            // Called directly with null arguments, which the handler does not read, so the render
            // view gets its pixel size before the first frame is requested; later resizes arrive
            // through the event.
            renderElement_SizeChanged(null, null);
            renderThread.requestRender();
            view.renderElement.SizeChanged += renderElement_SizeChanged;
        }
        private void interopImage_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Pending rendering is flushed before the render view learns the new availability, and
            // a fresh frame is requested afterwards.
            bool newValue = (bool)e.NewValue;
            renderThread.flush();
            renderView.SetFrontBufferAvailable(newValue);
            renderThread.requestRender();
        }
        private void renderElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double dpiScale = 1.0;  // default value for scale if what we want isn't available

            var src = renderWindow.renderElement;

            PresentationSource presentationSource = PresentationSource.FromVisual(src);
            // With no presentation source the element is not yet connected to a window, and the
            // pixel size is left unchanged.
            if (presentationSource == null)
            {
                return;
            }

            // M11 of TransformToDevice is the horizontal device-pixel scale; it is applied to both
            // width and height.
            var hwndTarget = presentationSource.CompositionTarget as HwndTarget;
            if (hwndTarget != null)
            {
                dpiScale = hwndTarget.TransformToDevice.M11;
            }

            // Render at the actual number of pixels available 
            var elementWidth = (int)(src.ActualWidth < 0 ? 0 : Math.Ceiling(src.ActualWidth * dpiScale));
            // Example: an actual size of 801.3 at scale 1.5 gives 1201.95, rounded up to 1202
            // pixels; a negative size becomes 0. The width above follows the same rule.
            var elementHeight = (int)(src.ActualHeight < 0 ? 0 : Math.Ceiling(src.ActualHeight * dpiScale));

            // The thread is flushed before SetPixelSize and asked to render after it; the null
            // checks let the handler run before renderThread exists.
            if (renderThread != null)
            {
                renderThread.flush();
            }
            renderView.SetPixelSize(elementWidth, elementHeight);
            if (renderThread != null)
            {
                renderThread.requestRender();
            }
        }
        internal RenderView renderView
        {
            get { return m_renderView; }
        }
        internal ViewController viewController
        {
            get { return m_viewController; }
        }
    }
}
