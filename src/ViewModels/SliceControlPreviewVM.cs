/*
 * Drives the live slice preview from the slider defined in SliceControlVM. Slider values are
 * heights normalized to the work area, with -1 at its bottom and 1 at its top. recalcBoundsImpl
 * narrows the slider to the models' height range and keeps the current and saved positions at the
 * same relative place. Setting the slider starts a background loop if none is running. The loop
 * renders slices until the value it last rendered equals the current one, so fast slider movement
 * collapses into fewer renders. syncRoot guards the value and the running flag shared with that
 * loop.
 */
using System.Threading;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.Interop;

namespace DallaNo.ViewModels {

    public class SliceControlPreviewVM : SliceControlVM,
            IHandle<ModelManipulated>,
            IHandle<Settings>,
            IHandle<SupportModeChanged>,
            IHandle<RefreshSlicePreview> {

        public SliceControlPreviewVM() {
            var config = IoC.Get<iModelConfig>().getConfig();
            workAreaHeight = config.workAreaSize.z;
            var eventAggregator = IoC.Get<IEventAggregator>();
            eventAggregator.Subscribe(this);
            // Hidden until bounds are computed, while the clip-direction toggle is shown.
            visibility = Visibility.Collapsed;
            visClipDirection = Visibility.Visible;
        }

        public override double sliderValue {
            get { return base.sliderValue; }
            set {
                // The lock orders this write against sliderProc's check. A new value is therefore
                // either picked up by the running loop or starts a new one.
                lock (syncRoot) {
                    if (value == base.sliderValue)
                        return;
                    base.sliderValue = value;
                    startSliderProc();
                }
            }
        }

        /// <summary>
        /// bRunning is set under the same lock as the Task.Run call, so concurrent callers start at
        /// most one loop. The loop clears the flag when it exits.
        /// </summary>
        private void startSliderProc() {
            lock (syncRoot) {
                if (!bRunning) {
                    Task.Run(() => sliderProc());
                    bRunning = true;
                }
            }
        }

        private void sliderProc() {
            double? lastRendered = null;
            for (; ; ) {
                double curr;
                bool bRendering = false;
                float fRenderAt;
                lock (syncRoot) {
                    // The loop ends only after it renders a value and then finds that value
                    // unchanged, so each slider change is rendered at least once.
                    if (lastRendered != null && lastRendered.Value == m_value) {
                        bRunning = false;
                        break;
                    }
                    curr = m_value;
                    // Above the model's top, one render at 1.01 replaces the previous slice.
                    // m_bWasSliced then stops further render requests while the value stays above
                    // the top.
                    bool bRenderModel = curr <= m_modelMax;
                    bRendering = bRenderModel || m_bWasSliced;
                    m_bWasSliced = bRenderModel;

                    if (bRenderModel) {
                        fRenderAt = (float)curr;
                    } else {
                        fRenderAt = 1.01f;
                    }

                    // With clipNegative set, the first layer renders at -1.01.
                    if (clipNegative && 1 == intValue) {
                        fRenderAt = -1.01f;
                    }
                }
                // ShowSlice runs outside the lock, so slider updates are not blocked while it
                // works.
                var rv = IoC.Get<RenderView>();
                rv.ShowSlice(fRenderAt, clipNegative, null);
                lastRendered = curr;
                if (bRendering)
                    IoC.Get<iRenderThread>().requestRender();
            }
        }


        private readonly object syncRoot = new object();
        private readonly double workAreaHeight;
        private double m_modelMin;
        private double m_modelMax;
        private bool bRunning;
        private bool m_bWasSliced;

        /// <summary>
        /// Maps a slider value into 0..1 within the current range; for example, min -1, max 1 and
        /// value 0 give 0.5.
        /// </summary>
        private double getRelative(double val) {
            return (val - sliderMin) / (sliderMax - sliderMin);
        }

        private double setRelative(double rel) {
            return sliderMin + (sliderMax - sliderMin) * rel;
        }

        private void recalcBoundsImpl() {
            var bbox = IoC.Get<RenderView>().GetModelsBounds(eBoundsFlags.IncludeSupports);
            var newVisibility = Visibility.Visible;
            double halfHeight = workAreaHeight / 2;
            // When the models lie wholly above or below the work area, the slider is hidden and
            // the bounds are left as they were.
            if (bbox.Max.Z <= -halfHeight || bbox.Min.Z >= halfHeight) {
                newVisibility = Visibility.Collapsed;
            }
            if (newVisibility != visibility) {
                visibility = newVisibility;
                NotifyOfPropertyChange(() => visibility);
            }
            if (newVisibility != Visibility.Visible)
                return;
            double relValue = getRelative(m_value);
            double relSaved = getRelative(m_savedValue);
            m_modelMin = bbox.Min.Z / workAreaHeight * 2;
            m_modelMax = bbox.Max.Z / workAreaHeight * 2;


            // The extra 0.01 above the model top gives the slider a stop just past the model.
            const double stickyZone = 0.01;
            sliderMin = m_modelMin;
            sliderMax = m_modelMax + stickyZone;
            // Both ends are clamped to -1..1.01.
            sliderMin = MiscUtils.clamp(sliderMin, -1, 1.0 + stickyZone);
            sliderMax = MiscUtils.clamp(sliderMax, -1, 1.0 + stickyZone);

            // Restores positions relative to the new range, so a slider halfway up stays halfway
            // up after the model moves or is resized.
            m_value = setRelative(relValue);
            m_savedValue = setRelative(relSaved);

            recalcIntLayers(Settings.instance);
            Refresh();
        }

        public void recalcBounds() {
            recalcBoundsImpl();
            // Unlike the event handlers, this puts the slider at an end: the bottom when clipping
            // negative, otherwise the top.
            sliderValue = clipNegative ? sliderMin : sliderMax;
            NotifyOfPropertyChange(() => sliderValue);
            startSliderProc();
        }

        async Task IHandle<ModelManipulated>.HandleAsync(ModelManipulated message, CancellationToken ct) {
            recalcBoundsImpl();
            if (message.kind == eManipulationKind.ScaleDialog) {
                // after the scale dialog, move the slicer to the top
                m_value = sliderMax;
                NotifyOfPropertyChange(() => sliderValue);
            }
            startSliderProc();
        }

        private double m_savedValue;

        private void recalcIntLayers(Settings settings) {
            var config = IoC.Get<iModelConfig>().getConfig();
            // Height ×1000 / layerMicrons gives the layer count when the height is in millimetres;
            // 100 at 50 µm gives 2000. The full height spans 2 slider units, so a range of width 1
            // holds 1000 layers.
            double heightInLayers = config.workAreaSize.z * 1000 / settings.layerMicrons;
            double totalWidth = sliderMax - sliderMin;
            m_nTotalLayers = heightInLayers * totalWidth / 2;
            // One small change moves one layer, and one large change moves ten.
            sliderSmallChange = totalWidth / m_nTotalLayers;
            sliderLargeChange = totalWidth * 10 / m_nTotalLayers;
        }

        async Task IHandle<Settings>.HandleAsync(Settings message, CancellationToken ct) {
            recalcIntLayers(message);
            NotifyOfPropertyChange(() => intValue);
        }

        /// <summary>
        /// Renders synchronously on the calling thread, bypassing the background loop, and returns
        /// how long ShowSlice took.
        /// </summary>
        public TimeSpan dbgSetRawValue(double raw) {
            m_value = raw;
            NotifyOfPropertyChange(() => intValue);
            NotifyOfPropertyChange(() => sliderValue);
            var sw = Stopwatch.StartNew();
            var rv = IoC.Get<RenderView>();
            rv.ShowSlice((float)raw, clipNegative, null);
            sw.Stop();
            IoC.Get<iRenderThread>().requestRender();
            return sw.Elapsed;
        }

        async Task IHandle<SupportModeChanged>.HandleAsync(SupportModeChanged message, CancellationToken ct) {
            // Only a real change is applied.
            if (clipNegative == message.supportMode)
                return;
            clipNegative = message.supportMode;
            NotifyOfPropertyChange(() => clipNegative);
        }

        async Task IHandle<RefreshSlicePreview>.HandleAsync(RefreshSlicePreview message, CancellationToken ct) {
            recalcBoundsImpl();
            startSliderProc();
        }

        /// <summary>
        /// Turning clipping on saves the slider position and jumps to the bottom; turning it off
        /// restores the saved position. The extra startSliderProc covers the case where the setter
        /// saw an unchanged value and returned early.
        /// </summary>
        protected override void clipNegativeChanged(bool negative) {
            if (negative) {
                m_savedValue = sliderValue;
                sliderValue = sliderMin;
            } else {
                sliderValue = m_savedValue;
            }
            NotifyOfPropertyChange(() => sliderValue);
            startSliderProc();
        }
    }
}
