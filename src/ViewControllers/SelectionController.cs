/*
 * Keeps at most one selected model, holding its selected flag in step with selectedModel.
 * ModelSelected is published after each change.
 */
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo.ViewControllers
{
    internal class SelectionController : iSelectionController
    {
        public Model selectedModel
        {
            get;
            private set;
        }

        private void clear()
        {
            if (selectedModel != null)
                selectedModel.selected = false;
            selectedModel = null;
        }

        private void add(Model m)
        {
            if (m == selectedModel)
                return;
            clear();
            selectedModel = m;
            if (selectedModel != null)
                selectedModel.selected = true;
        }

        private void raise (bool repaint)
        {
            if (repaint)
                IoC.Get<iRenderThread>().requestRender();
            ModelSelected.publish(selectedModel);
        }

        /// <summary>
        /// Clicking the model that is already selected does nothing. Otherwise the new choice is
        /// published and a render is requested.
        /// </summary>
        public void modelClicked (Model clicked)
        {
            if (selectedModel == clicked)
                return;
            clear();
            add(clicked);
            raise(true);
        }

        /// <summary>
        /// Always publishes, even when the selection is unchanged, and requests no render. Passing
        /// null clears the selection.
        /// </summary>
        public void selectModel(Model newSelection)
        {
            clear();
            add(newSelection);
            raise(false);
        }
    }
}
