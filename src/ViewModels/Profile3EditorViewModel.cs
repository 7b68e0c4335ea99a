/*
 * An abstract Caliburn.Micro screen for editing a print profile: the constructor builds six
 * editable entries, and their change handlers refresh the bound size, exposure and RGB slider
 * properties. Exposure values come from a dictionary keyed by layer thickness and resolution,
 * which resetToProfile loads from the subclass's selectedProfile. resetToProfile has to run before
 * exposure, isDirty, EditExposure or saveProfile are used, because they read that dictionary.
 * saveProfile writes the edited values back into a Profile, and isDirty compares them with the
 * saved profile.
 */
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Print;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Windows;

namespace DallaNo.ViewModels
{
    internal abstract class Profile3EditorViewModel : Screen
    {
        /// <summary>
        /// Visible only when ProjectColor reports a colour count for the profile at the current
        /// resolution; refreshRgbSlider sets it and notifies the view.
        /// </summary>
        public Visibility visRgbSlider { get; private set; } = Visibility.Collapsed;
        /// <summary>
        /// Fixed at construction; isDirty asks each entry whether it differs from its saved value.
        /// </summary>
        protected readonly Profile2EntryBase[] allEntries;

        public Profile3EditorViewModel()
        {
            var entries = new List<Profile2EntryBase>();

			var rez = Rez.all.Select(r => new ComboItemVM<ePrinterResolution>(r.ToString(), r.res))
                .ToArray();
            // First throws if the resolution stored in settings is not among Rez.all.
            var selectedRez = rez.First(r => r.value == Settings.instance.printProfile.xyRes);

            xyValues = new Profile2EntryCombobox<ComboItemVM<ePrinterResolution>>(rez, selectedRez);
            xyValues.evtChanged += xyValuesChanged;
            entries.Add(xyValues);

            // A starting list and value; resetResolutions later replaces the items with the
            // thicknesses found in the profile's exposure table.
            layerThickness = new Profile2EntryCombobox<int>(s_layers, 25);
            layerThickness.evtChanged += layerThicknessChanged;
            entries.Add(layerThickness);

            // Placeholder defaults, overwritten by resetToProfile.
            beforeExposureDelay = new Profile2EntryTimespan(TimeSpan.FromSeconds(0.5));
            entries.Add(beforeExposureDelay);

            bottomLayers = new Profile2EntryInt(3);
            entries.Add(bottomLayers);

            liftDistance = new Profile2EntryDouble(5);
            entries.Add(liftDistance);

            liftSpeed = new Profile2EntryInt(100);
            entries.Add(liftSpeed);

            allEntries = entries.ToArray();
        }

        public Profile2EntryCombobox<ComboItemVM<ePrinterResolution>> xyValues { get; private set; }

        private void raiseExposureChanged()
        {
            NotifyOfPropertyChange(() => exposure);
            NotifyOfPropertyChange(() => exposureBottom);
        }

        protected void xyValuesChanged()
        {
            NotifyOfPropertyChange(() => sizeX);
            NotifyOfPropertyChange(() => sizeY);
            // The work area is resized from the newly chosen resolution before exposure and the
            // RGB slider are refreshed.
            updateWorkAreaSize(xyValues.profileValue.value);
            raiseExposureChanged();

            refreshRgbSlider();
        }

        /// <summary>
        /// Pushes the resolution's work area size to the render view and the model configuration,
        /// then requests a re-render so the new size is drawn.
        /// </summary>
        public static void updateWorkAreaSize(ePrinterResolution rez)
        {
			var size = rez.workAreaSize();
			IoC.Get<RenderView>().SetWorkAreaSize(size);
			IoC.Get<iModelConfig>().updateWorkAreaSize(size);
			IoC.Get<iRenderThread>().requestRender();
		}

        protected abstract void updateOkEnabled();

        private void layerThicknessChanged()
        {
            raiseExposureChanged();
        }

        public double sizeX
        {
            get => xyValues.value.value.mmWidth();
        }

        public double sizeY
        {
            get => xyValues.value.value.mmHeight();
        }

        public Profile2EntryCombobox<int> layerThickness { get; private set; }
        static readonly int[] s_layers = new[] { 10, 15, 20, 25, 30, 50, 70, 100 };

        /// <summary>
        /// Exposure settings keyed by (layer microns, resolution), built by resetToProfile; the
        /// same instance is handed to ExposureViewModel.
        /// </summary>
        Dictionary<Tuple<int, ePrinterResolution>, Profile.ExposureItem> m_exposure;

        /// <summary>
        /// Throws KeyNotFoundException when the current thickness and resolution pair has no entry,
        /// so exposure and exposureBottom throw in that case too.
        /// </summary>
        private Profile.ExposureItem findExposure()
        {
            var key = Tuple.Create(layerThickness.profileValue, xyValues.profileValue.value);

            Profile.ExposureItem rs;
            if (m_exposure.TryGetValue(key, out rs))
                return rs;

            throw new KeyNotFoundException("Requested exposure doesn't exist in the profile.");
        }

        public double exposure
        {
            get => findExposure().exposure.TotalSeconds;
        }

        public double exposureBottom
        {
            get => findExposure().exposureBottom.TotalSeconds;
        }

        public Profile2EntryInt bottomLayers { get; private set; }

        public Profile2EntryTimespan beforeExposureDelay { get; private set; }

        public Profile2EntryDouble liftDistance { get; private set; }

        public Profile2EntryInt liftSpeed { get; private set; }

        private void resetResolutions()
        {
            // Distinct layer thicknesses in ascending order, e.g. keys (25,A), (50,A), (25,B) give
            // [25, 50].
            var allResolutions = m_exposure.Keys.Select(t => t.Item1).OrderBy(t => t).Distinct().ToArray();

            var prevValue = layerThickness.profileValue;
            layerThickness.resetItems(allResolutions);
            layerThickness.reset(selectedProfile, pf => pf.misc.layerMicrons);

            //The above should already apply the most reasonable profile, but if the combobox doesn't contain the current
            //value for some reason (exotic image resolution) then we have to reset the previously selected value by hand
            if (layerThickness.items.Contains(prevValue))
                return;

            // Picks the item closest to the previous value, e.g. items [25, 50] with previous 30
            // give distances 5 and 20, so 25; on a tie the smaller one wins because the items are
            // sorted. Throws if the table is empty.
            var nearest = layerThickness.items.Select(i => Tuple.Create(i, Math.Abs(i - prevValue))).OrderBy(t => t.Item2).First().Item1;
            layerThickness.reset(nearest);
        }

        protected void resetToProfile()
        {
            // Order matters: the dictionary has to exist before resetResolutions reads its keys.
            // ToDictionary throws on duplicate keys.
            layerThickness.reset(selectedProfile, pf => pf.misc.layerMicrons);
            bottomLayers.reset(selectedProfile, pf => pf.misc.bottomLayers);
            beforeExposureDelay.reset(selectedProfile, pf => pf.misc.beforeExposureDelay);
            // The profile stores the lift in thousandths, e.g. 5000 becomes 5.0; saveProfile
            // converts back.
            liftDistance.reset(selectedProfile, pf => pf.rel[eRelKey.printZ] / 1000.0);
            liftSpeed.reset(selectedProfile, pf => pf.speed[eSpeedKey.printUpZ]);

            m_exposure = selectedProfile.profile.exposure.items.Select(i => new Profile.ExposureItem(i)).ToDictionary(i => i.getKey());
            resetResolutions();
            raiseExposureChanged();

            refreshRgbSlider();
        }

        /// <summary>
        /// The slider range is zero to count minus one, and m_origRgbSlider keeps the loaded
        /// position for isDirty.
        /// </summary>
        private void refreshRgbSlider()
        {
            var rez = xyValues.profileValue.value;
            var numColors = ProjectColor.colorsInProfile(selectedProfile.profile, rez);
            visRgbSlider = MiscUtils.visible(numColors != null);
            NotifyOfPropertyChange(() => visRgbSlider);
            if (numColors != null)
            {
                valRgbSliderMax = numColors.Value - 1;
                NotifyOfPropertyChange(() => valRgbSliderMax);

                var color = ProjectColor.indexInProfile(selectedProfile.profile, rez);
                if (color < 0)
                    color = numColors.Value - 1;     //off by default, but does not mean that we don't have support...look at the count of channels
                valRgbSlider = m_origRgbSlider = color;
                NotifyOfPropertyChange(() => valRgbSlider);
            }
        }
        int m_origRgbSlider;
        double m_valRgbSlider;

        /// <summary>
        /// Dirty if any entry changed, the exposure key set differs, any exposure value differs, or
        /// the visible slider moved.
        /// </summary>
        protected virtual bool isDirty()
        {
            if (allEntries.Any(e => e.differsFromSaved))
                return true;

            var profKeys = selectedProfile.originalOrThis.exposure.items.Select(e => e.getKey()).ToHashSet();
            if (!profKeys.SetEquals(m_exposure.Keys))
                return true;

            foreach (var exposureItem in selectedProfile.originalOrThis.exposure.items)
            {
                if (!exposureItem.sameValue(m_exposure[exposureItem.getKey()]))
                    return true;
            }

            // Compared after rounding, because the slider value is a double.
            if (visRgbSlider == Visibility.Visible && m_origRgbSlider != valRgbSlider.roundToInt())
                return true;

            return false;
        }

        public void EditExposure()
        {
            var wm = IoC.Get<IWindowManager>();
            var exposureVM = new ExposureViewModel(m_exposure);
            dynamic set = new ExpandoObject();
            set.WindowStyle = WindowStyle.ThreeDBorderWindow;
            set.ResizeMode = ResizeMode.NoResize;
            set.ShowInTaskbar = false;
            // Only an accepted dialog refreshes the layer list and exposures, and updateOkEnabled
            // lets the subclass re-evaluate the OK button.
            if (wm.ShowDialog(exposureVM, null, set) != true)
                return;

            resetResolutions();
            raiseExposureChanged();
            updateOkEnabled();
        }

        /// <summary>
        /// The inverse of resetToProfile: copies the entries and exposure table into pf.
        /// </summary>
        protected void saveProfile(Profile pf)
        {
            pf.misc.layerMicrons = layerThickness.profileValue;
            pf.misc.bottomLayers = bottomLayers.profileValue;
            pf.misc.beforeExposureDelay = beforeExposureDelay.profileValue;
            // Converted back to thousandths with rounding, e.g. 5.0004 becomes 5000.
            pf.rel[eRelKey.printZ] = (int)Math.Round(liftDistance.profileValue * 1000.0);
            pf.speed[eSpeedKey.printUpZ] = liftSpeed.profileValue;
            pf.exposure.items = m_exposure.Values.ToArray();

            // The colour index is saved only while the slider is shown.
            if (visRgbSlider == Visibility.Visible)
                ProjectColor.save(pf, xyValues.profileValue.value, valRgbSlider.roundToInt());
        }

        public double valRgbSlider
        {
            get => m_valRgbSlider;
            set
            {
                m_valRgbSlider = value;
                // The label is derived from this value, so it has to be re-notified on every
                // change.
                NotifyOfPropertyChange(() => valRgbSliderLabel);
            }
        }

        public string valRgbSliderLabel
        {
            // One-based display, e.g. slider position 0 shows "1".
            get => (valRgbSlider.roundToInt() + 1).ToString();
        }

        public double valRgbSliderMax { get; set; }
        public abstract ProfileItemVM selectedProfile { get; set; }
    }
}
