/*
 * Left toolbar slider for supports. Expanding it turns support mode on and, once per instance,
 * hooks model right-clicks to open a context menu. Collapsing ends any manual supports in
 * progress, turns support mode off and saves the support sliders to settings.
 */
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using DallaNo.LeftPanel.ViewModels.Supports;
using DallaNo.ViewControllers;
using DallaNo.Views;
using System.Windows;

namespace DallaNo.ViewModels
{
    public class LeftSliderSupportsVM : LeftSliderVM
    {
        public LeftSliderSupportsVM(iLeftToolbar owner) : base(owner, null) { }

        private bool subscribed;

        public override string ToString()
        {
            return "LeftSliderSupportsVM";
        }

        public override void expand()
        {
            base.expand();
            SupportModeChanged.publish(true);
            // The flag keeps repeated expands from adding the right-click handler more than once.
            if(!subscribed)
            {
                IoC.Get<MainWindowViewModel>().viewController.mouseController.modelRightClicked
                    += new ModelRightClickedDelegate(mouseCoutroller_modelRightClicked);
                subscribed = true;
            }
        }

        public override void collapse()
        {
            base.collapse();
            owner.controller.supports.cancelManualSupports();
            SupportModeChanged.publish(false);
            SupportValues.save(owner.controller.supports);
        }

        private void mouseCoutroller_modelRightClicked(FrameworkElement element, Model model)
        {
            // Right-clicks are ignored while this slider is not selected; otherwise the clicked
            // model becomes the menu's data context.
            if (!selected) return;
            element.ContextMenu.DataContext = model;
            element.ContextMenu.PlacementTarget = element;
            element.ContextMenu.IsOpen = true;
        }
    }
}
