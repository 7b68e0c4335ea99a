/*
 * Runs the four sliding panels of the left toolbar so that only one slider stays selected. Setting
 * a slider's selected property reports to LeftToolbarVM, which collapses and deselects the others.
 * It expands the chosen slider only when a model is selected, then publishes the resulting
 * manipulation mode. Event-aggregator messages handle the rest: a newly selected model expands the
 * slider that is already selected, cursor keys reach the controller only in move mode, and losing
 * focus on the main panel collapses every slider.
 */
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.ViewControllers;
using System;
using System.Diagnostics;

namespace DallaNo.ViewModels
{
    /// <summary>
    /// Callback through which a slider reports its selection changes and reaches the shared panel
    /// controller.
    /// </summary>
    public interface iLeftToolbar
    {
        void selected(LeftSliderVM vm, bool nowSelected);
        LeftPanelController controller { get; }
    }

    public class LeftSliderVM : PropertyChangedBase
    {
        protected readonly iLeftToolbar owner;
        public readonly eManipulationMode? mode;
        private bool m_selected;

        public LeftSliderVM(iLeftToolbar owner, eManipulationMode? mode)
        {
            this.owner = owner;
            this.mode = mode;
            // m_selected is already false, so the setter returns before calling owner.selected
            // while the owner is still in its constructor and its sliders array is unset.
            selected = false;
            visualState = Execute.InDesignMode ? eVisualState.stateExpanded : eVisualState.stateCollapsed;
        }

        public override string ToString()
        {
            return "LeftSliderVM: " + mode.ToString();
        }

        public enum eVisualState
        {
            stateCollapsed,
            stateExpanded,
        }

        public eVisualState visualState { get; private set; }

        /// <summary>
        /// A changed value notifies the owner, which then sets the visual state of this slider and
        /// every other slider; assigning the current value does nothing.
        /// </summary>
        public bool selected
        {
            get => m_selected;
            set
            {
                if (value == m_selected)
                    return;

                m_selected = value;
                owner.selected(this, value);
            }
        }

        /// <summary>
        /// Writes the field directly rather than through the setter, so the owner is not called
        /// back while it loops over the sliders; it raises the change notification itself.
        /// </summary>
        public void deselect()
        {
            if (!m_selected)
                return;
            
            m_selected = false;
            NotifyOfPropertyChange(() => selected);
        }

        public void deselectAndRetract()
        {
            if (!m_selected)
                return;

            deselect();
            setState(eVisualState.stateCollapsed);
        }

        private void setState(eVisualState state)
        {
            if (visualState == state)
                return;

            visualState = state;
            NotifyOfPropertyChange(() => visualState);
        }

        public virtual void collapse()
        {
            visualState = eVisualState.stateCollapsed;
            NotifyOfPropertyChange(() => visualState);
        }

        public virtual void expand()
        {
            setState(eVisualState.stateExpanded);
        }

        public LeftPanelController controller => owner.controller;
    }


    public class LeftToolbarVM : iLeftToolbar,
        IHandle<ModelSelected>, IHandle<RenderViewCursorKey>, IHandle<MainPanelLostFocus>
    {
        private readonly LeftSliderVM[] sliders;

        public LeftToolbarVM()
        {
            controller = new LeftPanelController();
            move = new LeftSliderVM(this, eManipulationMode.Move);
            rotate = new LeftSliderVM(this, eManipulationMode.Rotate);
            scale = new LeftSliderVM(this, eManipulationMode.Scale);
            supports = new LeftSliderSupportsVM(this);
            sliders = new[] { move, rotate, scale, supports };


            IoC.Get<IEventAggregator>().Subscribe(this);
        }

        public LeftSliderVM move { get; private set; }
        public LeftSliderVM rotate { get; private set; }
        public LeftSliderVM scale { get; private set; }

        public LeftSliderVM supports { get; private set; }

        public LeftPanelController controller { get; private set; }

        void iLeftToolbar.selected(LeftSliderVM vm, bool nowSelected)
        {
            Debug.WriteLine("iLeftToolbar.selected: {0}, {1}", vm, nowSelected);

            // Other sliders are collapsed and deselected first; their deselect does not re-enter
            // this method.
            foreach (var sl in sliders)
            {
                if (sl == vm)
                    continue;

                sl.collapse();
                sl.deselect();
            }

            // A slider selected with no model loaded stays collapsed until the ModelSelected
            // handler expands it.
            if (nowSelected && IoC.Get<iSelectionController>().selectedModel != null)
            {
                vm.expand();
            }
            else
            {
                vm.collapse();
            }

            // Deselecting, or selecting a slider whose mode is null, publishes None; selecting
            // rotate publishes Rotate.
            eManipulationMode emm = nowSelected ? vm.mode ?? eManipulationMode.None : eManipulationMode.None;
            IoC.Get<IEventAggregator>().PublishOnCurrentThreadAsync(emm);
        }

        async Task IHandle<ModelSelected>.HandleAsync(ModelSelected model, CancellationToken ct)
        {
            Debug.WriteLine("ModelSelected: {0}", model);

            // A null model clears the controller and leaves every slider in its current state.
            if(model.model == null)
            {
                controller.setModel(null);
                return;
            }

            if (model.model != null)
                controller.setModel(model.model);

            var selectedSlider = Array.Find(sliders, v => v.selected);
            if (selectedSlider != null && model.model != null)
                selectedSlider.expand();
        }

        public MainWindowViewModel mainWindowVm => IoC.Get<MainWindowViewModel>();

        async Task IHandle<RenderViewCursorKey>.HandleAsync(RenderViewCursorKey message, CancellationToken ct)
        {
            if (!move.selected)
                return;

            controller.cursorMove(message.key);
        }

        async Task IHandle<MainPanelLostFocus>.HandleAsync(MainPanelLostFocus message, CancellationToken ct)
        {
            // Collapses and deselects every slider without calling the owner, so no new
            // manipulation mode is published.
            foreach (var vm in sliders)
            {
                vm.collapse();
                vm.deselect();
            }
        }
    }
}
