using Caliburn.Micro;
using DallaNo.Interop;

// In DallaNo so that both DallaNo.ViewControllers and DallaNo.ViewModels see it.
namespace DallaNo
{
    /// <summary>
    /// Mouse drags on the view: rotate turns the scene, translate pans the camera.
    /// </summary>
    internal class ViewTransform
    {
        private readonly RenderView renderView;

        public ViewTransform(RenderView renderView)
        {
            this.renderView = renderView;
        }

        public void rotate(float dx, float dy)
        {
            renderView.camera.rotateModel(dx, dy);
            IoC.Get<iRenderThread>().requestRender();
        }

        public void translate(float dx, float dy)
        {
            renderView.camera.rotateCamera(dx, dy);
            IoC.Get<iRenderThread>().requestRender();
        }
    }
}
