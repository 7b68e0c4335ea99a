/*
 * Holds the supports panel state: two tabs of slider entries built from the XML support
 * configuration, and a manual support mode stored in static fields. Entering a manual action saves
 * and clears the model selection, and leaving it restores that selection. Shift swaps add and
 * remove while it is held. Opening the manual tab runs an async preparation step, and tab and
 * visibility changes are ignored until it ends. Before parameters are used, the stem base radius
 * is enlarged if the head radius comes too close to it.
 */
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.LeftPanel.ViewModels;
using DallaNo.LeftPanel.ViewModels.Supports;
using DallaNo.ViewControllers;
using System;

namespace DallaNo.ViewModels
{
    public class SupportPanelVM : PropertyChangedBase, IHandle<ProfileChangedMessage>, IHandle<ShiftChangedMessage>
    {
        public SupportPanelVM()
        {
            createTabsVm();
            SupportValues.read(this);
            IoC.Get<IEventAggregator>().Subscribe(this);
        }

        /// <summary>
        /// Static, so every instance shares one current action, and doingManualSupports and
        /// manualSupportAction can read it without an instance.
        /// </summary>
        private static eManualSupportAction m_action;
        /// <summary>
        /// The model selected when manual mode began; it is reselected when manual mode ends.
        /// </summary>
        private Model savedSelection;
        private bool m_bPreparingManual = false;
        /// <summary>
        /// Tab index: 1 is the manual tab, and 0 is the tab the panel returns to when supports are
        /// hidden.
        /// </summary>
        private int m_selectedTabItem;
        /// <summary>
        /// Set only after a Shift press changed the action, so releasing Shift swaps back only if
        /// the user did not pick another mode meanwhile.
        /// </summary>
        private bool m_switchedBecauseShift;

        private sSupportParams getParams()
        {
            if (Execute.InDesignMode)
                return new sSupportParams();

            XmlConfig.reloadSupportsIfNeeded();
            return new sSupportParams(XmlConfig.instance.supports);
        }

        private void createTabsVm()
        {
            var sp = getParams();

            tabAuto = new SupportPanelTabVM(SupportInterop.autoEntries(ref sp));
            // Ties the touch point size entry to the support thickness entry; the profile-change
            // handler repeats this after rebuilding the entries.
            SliderEntry.limitLessOrEqual(
                tabAuto.findId(eEntry.touchPointSize),
                tabAuto.findId(eEntry.supportThickness));

            tabManual = new SupportPanelTabVM(SupportInterop.manualEntries(ref sp));
        }

        public void supportGenerate()
        {
            IoC.Get<MainWindowViewModel>().menuGenerateSupports();
        }

        public bool manualAdd
        {
            get => m_action.HasFlag(eManualSupportAction.Add);
            set => setManualAction(value, eManualSupportAction.Add);
        }

        public bool manualRemove
        {
            get => m_action.HasFlag(eManualSupportAction.Remove);
            set => setManualAction(value, eManualSupportAction.Remove);
        }

        public bool manualAddRing
        {
            get => m_action.HasFlag(eManualSupportAction.AddRing);
            set => setManualAction(value, eManualSupportAction.AddRing);
        }

        /// <summary>
        /// Only one manual action is active at a time; passing false always turns manual mode off,
        /// whatever act was given. A mode picked here is no longer one that Shift swapped; the
        /// Shift handler sets the flag again after its own call.
        /// </summary>
        private void setManualAction(bool value, eManualSupportAction act)
        {
            m_switchedBecauseShift = false;
            if (!value)
                act = eManualSupportAction.None;

            // Choosing the active action again, or turning off when already off, does nothing.
            if (act == m_action)
                return;

            var selctlr = IoC.Get<iSelectionController>();
            var renderThread = IoC.Get<iRenderThread>();

            // Turning off cancels the render thread's manual operation and restores the saved
            // selection; the toggle buttons are refreshed by cancelManualSupports, not on this
            // path.
            if (!value)
            {
                renderThread.manualSupportCancel();
                if (savedSelection != null)
                {
                    selctlr.selectModel(savedSelection);
                    renderThread.requestRender();
                }

                m_action = act;
                return;
            }

            // The selection is saved only when entering from None, so a swap from Add to Remove
            // keeps the model saved first rather than the empty selection.
            if (m_action == eManualSupportAction.None)
            {
                savedSelection = selctlr.selectedModel;
                if (savedSelection != null)
                {
                    selctlr.selectModel(null);
                    renderThread.requestRender();
                }
            }
            
            m_action = act;
            updateModeToggleButtons();
        }

        public static bool doingManualSupports
        {
            get => m_action != eManualSupportAction.None;
        }

        internal static eManualSupportAction manualSupportAction => m_action;

        internal void cancelManualSupports()
        {
            setManualAction(false, eManualSupportAction.None);
            updateModeToggleButtons();
        }

        private void updateModeToggleButtons()
        {
            NotifyOfPropertyChange(() => manualAdd);
            NotifyOfPropertyChange(() => manualRemove);
            NotifyOfPropertyChange(() => manualAddRing);
        }

        internal void applyAuto(ref sSupportParams sp)
        {
            tabAuto.apply(ref sp, true);
            fixSupportParams(ref sp);
        }

        /// <summary>
        /// Both tabs write into the parameters, and the head and base check runs last so it sees
        /// the final values.
        /// </summary>
        internal void applyManual(ref sSupportParams sp)
        {
            tabAuto.apply(ref sp, false);
            tabManual.apply(ref sp, true);
            fixSupportParams(ref sp);
        }

        public void supportClear()
        {
            IoC.Get<MainWindowViewModel>().menuClearSupports();
        }

        public static SupportPanelVM instance => IoC.Get<LeftToolbarVM>().controller.supports;

        internal void setSupportsVisible(bool e)
        {
            // Ignored during manual preparation; showing does nothing, while hiding cancels any
            // manual action and returns to the first tab.
            if (m_bPreparingManual)
                return;

            if (e)
            {
                return;
            }

            if (m_action != eManualSupportAction.None)
                cancelManualSupports();

            m_selectedTabItem = 0;
            NotifyOfPropertyChange(() => selectedTabItem);
        }

        public int selectedTabItem
        {
            get => m_selectedTabItem;
            set
            {
                if (m_bPreparingManual)
                    return;

                if (value == m_selectedTabItem)
                    return;

                // Leaving the manual tab while an action is active cancels that action.
                if (m_action != eManualSupportAction.None && 1 != value)
                    cancelManualSupports();

                if (1 == value)
                {
                    // The async void call runs only up to its first await, so the preparing flag
                    // is already set, and m_selectedTabItem becomes 1 below before preparation
                    // finishes.
                    manualSupportsTabClick();
                }

                m_selectedTabItem = value;
                m_switchedBecauseShift = false;
            }
        }

        private async void manualSupportsTabClick()
        {
            m_bPreparingManual = true;
            try
            {
                // Afterwards the tab is set to 1 and announced; Add mode starts only if
                // preparation reports success, and the flag is cleared even if preparation throws.
                bool b = await IoC.Get<MainWindowViewModel>().prepareManualSupports();
                m_selectedTabItem = 1;
                NotifyOfPropertyChange(() => selectedTabItem);
                if (b)
                    setManualAction(true, eManualSupportAction.Add);
            }
            finally
            {
                m_bPreparingManual = false;
            }
        }

        public SupportPanelTabVM tabAuto { get; private set; }
        public SupportPanelTabVM tabManual { get; private set; }

        async Task IHandle<ProfileChangedMessage>.HandleAsync(ProfileChangedMessage message, CancellationToken ct)
        {
            SupportInterop.rebuildEntries();

            var sp = getParams();
            tabAuto.recreate(SupportInterop.autoEntries(ref sp));
            SliderEntry.limitLessOrEqual(
                tabAuto.findId(eEntry.touchPointSize),
                tabAuto.findId(eEntry.supportThickness));

            tabManual.recreate(SupportInterop.manualEntries(ref sp));
        }

        async Task IHandle<ShiftChangedMessage>.HandleAsync(ShiftChangedMessage message, CancellationToken ct)
        {
            // Shift acts only on the manual tab while Add or Remove is active; AddRing and None
            // are left as they are.
            if (m_selectedTabItem != 1)
                return;
            
            eManualSupportAction shiftAction;
            switch(m_action)
            {
                case eManualSupportAction.Add: shiftAction = eManualSupportAction.Remove; break;
                case eManualSupportAction.Remove: shiftAction = eManualSupportAction.Add; break;
                default: return;
            }

            // In Add mode, pressing Shift switches to Remove; on release the action is Remove, so
            // shiftAction is Add and the mode goes back.
            if (message.nowPressed)
            {
                setManualAction(true, shiftAction);
                m_switchedBecauseShift = true;
                return;
            }

            if(m_switchedBecauseShift)
            {
                m_switchedBecauseShift = false;
                setManualAction(true, shiftAction);
            }
        }

        private const float minMul = 0.95f;

        private void fixSupportParams(ref sSupportParams sp)
        {
            // With head 1.0 and base 1.0, 1.0 > 0.95, so the base becomes about 1.053; a base of
            // 1.1 gives a limit of 1.045 and is left as it is.
            if (sp.mmHeadRadius > sp.mmStemBaseRadius * minMul)
            {
                // makes mmHeadRadius / mmStemBaseRadius = 0.95
                sp.mmStemBaseRadius = sp.mmHeadRadius * 1.0526316f;

                // The flag is static, so this warning is logged once per process however often
                // parameters are applied.
                if (!s_loggedSupportSizeWarning)
                {
                    s_loggedSupportSizeWarning = true;
                    Logger.Warning("Inconsistent support parameters, heads are larger than stem bases. Increased bases.");
                }
            }
        }

        public void manualAddLattice()
        {
            // Failures from the lattice call are logged and not rethrown.
            try
            {
                IoC.Get<RenderView>().BasePlateLattice();
            }
            catch(Exception ex)
            {
                Logger.logError(ex, "manualAddLattice failed");
            }
        }

        private static bool s_loggedSupportSizeWarning = false;
    }
}
