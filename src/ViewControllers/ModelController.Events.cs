/*
 * Declares the callback contracts for interacting with 3D models. A delegate reports right-clicks
 * with the host element and the model. A selection controller receives forwarded clicks and holds
 * the selected model. Listeners are told when a ModelController's translation, rotation, uniform
 * scale or per-axis scale changes.
 */
using DallaNo.Interop;
using DallaNo.Utils;
using System.Windows;
using static System.FormattableString;

namespace DallaNo.ViewControllers
{
    internal delegate void ModelRightClickedDelegate(FrameworkElement host, Model model);

    internal interface iSelectionController
    {
        /// <summary>
        /// window|viewgroup fwds any clicks on 3D
        /// </summary>
        void modelClicked(Model clicked);

        void selectModel(Model newSelection);

       Model selectedModel { get; }
    }

    internal interface iModelManipulatedEvents
    {
        void translationChanged(ModelController controller);
        void rotationChanged(ModelController controller);
        void scaleUniversalChanged(ModelController controller);
        void scaleComponentsChanged(ModelController controller);
    }
}
