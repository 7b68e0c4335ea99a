/*
 * View models for editing printer profiles. A popup accepts a new profile name only if it is
 * unused. The Profile2Entry classes each wrap one setting: the value is held in a storage type,
 * converted for display, and tracked against original and saved copies, so the label colour shows
 * whether it differs from the original. The exposure editor groups profile exposure items by layer
 * thickness into rows with one cell per resolution, validates them, and on OK rewrites the
 * dictionary it was given. ProfileEntryVM shows dictionary entries and misc parameters as labelled
 * doubles, and writes each one back through a stored delegate on save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using DallaNo.Print;

namespace DallaNo.ViewModels
{
    internal class ProfileNewPopupViewModel : Screen
    {
        readonly HashSet<string> m_hsNames;

        public ProfileNewPopupViewModel (ObservableCollection<ProfileItemVM> profiles)
        {
            DisplayName = "New Profile  ";
            // Names are compared ignoring case, so a name that differs from an existing one only
            // by case is rejected.
            m_hsNames = new HashSet<string> (from p in profiles select p.displayName,
                                             StringComparer.OrdinalIgnoreCase);
        }



        String m_name;
        public String profileName
        {
            get { return m_name; }
            set
            {
                m_name = value;
                // CanOK is recomputed on every set, but the change is announced only when it
                // flips.
                bool goodOut = isNameGood();
                if (goodOut != CanOK)
                {
                    CanOK = goodOut;
                    NotifyOfPropertyChange (() => CanOK);
                }
            }
        }

        private bool isNameGood()
        {
            return m_name.notEmpty() && !m_hsNames.Contains (m_name);
        }

        public bool CanOK { get; private set; }



        public void OK()
        {
            // The name is checked again, so OK does nothing while the name is invalid, even if it
            // is called directly.
            if (!isNameGood())
                return;
            TryCloseAsync (true);
        }

        public void Cancel()
        {
            TryCloseAsync (false);
        }
    }

    abstract class Profile2EntryBase : PropertyChangedBase
    {
        private static readonly SolidColorBrush s_gray  = "#363636".parseBrush();
        private static readonly SolidColorBrush s_green = MiscUtils.brush (0x045900);
        public          string                  label   { get; private set; }

        public SolidColorBrush foreground
        {
            get { return differsFromOriginal ? s_green : s_gray; }
        }

        public abstract bool differsFromSaved { get; }
        public abstract bool differsFromOriginal { get; }
        public event Action evtChanged;

        protected void raiseChanged()
        {
            evtChanged?.Invoke();
        }
    }

    /// <summary>
    /// tExpose is the type the view binds to and tStore is the type held and compared; save
    /// converts view to store and show converts store to view.
    /// </summary>
    abstract class Profile2EntryBase2<tExpose, tStore> : Profile2EntryBase
    {
        private readonly Func<tExpose, tStore> save;
        private readonly Func<tStore, tExpose> show;

        /// <summary>
        /// m_original is the baseline for foreground, m_saved is the baseline for differsFromSaved,
        /// and m_value is the current value.
        /// </summary>
        protected tStore           m_original;
        protected tStore           m_saved;
        protected tStore           m_value;

        protected Profile2EntryBase2 (Func<tExpose, tStore> save,
                                      Func<tStore, tExpose> show)
        {
            this.save = save;
            this.show = show;
        }

        public tExpose value
        {
            get { return show (m_value); }
            set
            {
                // Equality is checked on the stored form. For the timespan entry, setting 2.0 when
                // m_value is already 2 seconds returns without notifying or raising evtChanged.
                tStore newStore = save (value);
                if (eq (newStore, m_value))
                    return;
                m_value = newStore;
                // foreground is re-announced because differsFromOriginal may have changed;
                // evtChanged lets the owner react to the edit.
                NotifyOfPropertyChange (() => foreground);
                raiseChanged();
            }
        }

        public tStore profileValue { get { return m_value; } }

        private static bool eq (tStore a, tStore b)
        {
            return EqualityComparer<tStore>.Default.Equals (a, b);
        }

        private static bool neq (tStore a, tStore b)
        {
            return !eq (a, b);
        }

        protected void raisePropertyChanged()
        {
            NotifyOfPropertyChange (() => value);
        }

        private void reset (tStore orig, tStore val)
        {
            bool prev = differsFromOriginal;
            m_original = orig;
            // Saved and current are set together, so differsFromSaved becomes false; foreground is
            // re-announced only if differsFromOriginal flipped.
            m_saved = m_value = val;
            raisePropertyChanged();
            if (prev != differsFromOriginal)
                NotifyOfPropertyChange (() => foreground);
        }

        public override bool differsFromSaved { get { return neq (m_saved, m_value); } }
        public override bool differsFromOriginal { get { return neq (m_original, m_value); } }

        /// <summary>
        /// The profile is loaded first. The original value comes from vm.originalOrThis, and the
        /// saved and current values come from vm.profile.
        /// </summary>
        public void reset (ProfileItemVM vm, Func<Profile, tStore> fnVal)
        {
            vm.ensureLoaded();
            reset (fnVal (vm.originalOrThis), fnVal (vm.profile));
        }

        public void reset (tExpose val)
        {
            value = val;
            // This announcement makes the view re-read value even when the setter returned early
            // because the stored form was unchanged.
            NotifyOfPropertyChange (() => value);
        }
    }

    class Profile2EntryCombobox<tItem> : Profile2EntryBase2<tItem, tItem>
    {
        public Profile2EntryCombobox (tItem[] values, tItem selected)
            : base (i => i, i => i)
            {
                items = values;
                m_original = m_value = selected;
            }

        public tItem[] items { get; private set; }

        public void resetItems (IEnumerable<tItem> newItems)
        {
            items = newItems.ToArray();
            NotifyOfPropertyChange (() => items);
        }
    }

    class Profile2EntryDouble : Profile2EntryBase2<double, double>
    {
        public Profile2EntryDouble (double initial)
            : base (i => i, i => i)
            {
                m_original = m_value = initial;
            }
    }

    class Profile2EntryInt : Profile2EntryBase2<int, int>
    {
        public Profile2EntryInt (int initial)
            : base (i => i, i => i)
            {
                m_original = m_value = initial;
            }
    }

    class Profile2EntryTimespan : Profile2EntryBase2<double, TimeSpan>
    {
        /// <summary>
        /// Seconds are shown as a double and a TimeSpan is stored; setting 2.5 stores 2.5 seconds.
        /// </summary>
        public Profile2EntryTimespan (TimeSpan initial)
            : base (TimeSpan.FromSeconds, ts => ts.TotalSeconds)
            {
                m_original = m_value = initial;
            }
    }

    internal class ExposureViewModel : Screen
    {
        /// <summary>
        /// One editable cell in the exposure table, with times in seconds.
        /// </summary>
        public class ExposureItem
        {
            public readonly ePrinterResolution resolution;
            /// <summary>
            /// Set from an existing profile entry; null for cells added in the editor. On OK every
            /// cell is keyed by its row's thickness.
            /// </summary>
            public readonly Tuple<int, ePrinterResolution> itemKey;

            /// <summary>
            /// TimeSpans are converted to seconds, and the resolution is taken from the second part
            /// of the entry's key.
            /// </summary>
            private ExposureItem (Profile.ExposureItem item)
            {
                itemKey = item.getKey();
                resolution = itemKey.Item2;
                exposure = item.exposure.TotalSeconds;
                exposureBottom = item.exposureBottom.TotalSeconds;
                exposureSupportsMultiplier = item.exposureSupportsMultiplier;
            }

            public ExposureItem (ePrinterResolution resolution, double normal, double bottom)
            {
                this.resolution = resolution;
                itemKey = null;
                exposure = normal;
                exposureBottom = bottom;
            }

            public double exposure { get; set; }
            public double exposureBottom { get; set; }
            /// <summary>
            /// Passed through to the output on OK without being edited; cells created in the editor
            /// leave it at 0.
            /// </summary>
            public double exposureSupportsMultiplier;

            public static ExposureItem create (Profile.ExposureItem i)
            {
                if (i == null)
                    return null;
                return new ExposureItem (i);
            }
        }

        public class RowVM
        {
            public int               layerThickness             { get; set; }
            public string            layerThicknessString       => printMicrons (layerThickness);
            public ExposureItem[]    items                      { get; private set; }

            public RowVM()
            {
                // Defaults for a new row: 2.8 s / 23 s bottom at r25 and 3.8 s / 28 s at r42;
                // the thickness stays 0 until edited.
                items = new[] { new ExposureItem (ePrinterResolution.r25, 2.8, 23.0),
                                new ExposureItem (ePrinterResolution.r42, 3.8, 28.0) };
            }

            /// <summary>
            /// Builds one cell per entry of Rez.all, in that order. A resolution with no item at
            /// this thickness gets a null cell, which validation and OK skip.
            /// </summary>
            public RowVM (int thickness, IEnumerable<Profile.ExposureItem> items)
            {
                layerThickness = thickness;
                this.items = Rez.all.Select (i => ExposureItem.create (items.FirstOrDefault (ei => ei.xyRes == i.res)))
                                    .ToArray();
            }
        }

        private readonly Dictionary<Tuple<int, ePrinterResolution>, Profile.ExposureItem>
            source;

        /// <summary>
        /// Column titles follow the same Rez.all order as each row's cells.
        /// </summary>
        public string[]          titles                     { get; private set; }
            = Rez.all.Select (i => i.ToString()).ToArray();

        private ExposureViewModel (IEnumerable<Profile.ExposureItem> items)
        {
            // One row per distinct zRes in ascending order; items at zRes 50 and 25 give rows 25
            // then 50.
            rows = new ObservableCollection<RowVM> (from gg in (from i in items group i by i.zRes)
                                                    orderby gg.Key
                                                    select new RowVM (gg.Key, gg));

            DisplayName = "Exposure Editor";
        }

        /// <summary>
        /// Sample data for each resolution at thicknesses 20, 35, 50, 65, 80 and 95, which are z
        /// values stepping by 15 while below 100.
        /// </summary>
        private static IEnumerable<Profile.ExposureItem> designItems()
        {
            foreach (var x in Rez.all)
                for (int z = 20; z < 100; z += 15)
                    yield return new Profile.ExposureItem()
                                 {
                                     xyRes = x.res,
                                     zRes = z,
                                     exposure = TimeSpan.FromSeconds (1.1),
                                     exposureBottom = TimeSpan.FromSeconds (22.33),
                                 };
        }

        public ExposureViewModel()
            : this (designItems())
        {}

        /// <summary>
        /// Rows are built from the dictionary's values, and the same dictionary instance is
        /// rewritten when OK succeeds.
        /// </summary>
        public ExposureViewModel (Dictionary<Tuple<int, ePrinterResolution>, Profile.ExposureItem> dict)
            : this (dict.Values)
        {
            source = dict;
        }

        private static string printMicrons (int um)
        {
            return $"{um} μm";
        }

        public ObservableCollection<RowVM> rows { get; private set; }

        public void Cancel()
        {
            TryCloseAsync (false);
        }

        /// <summary>
        /// Both bounds are inclusive, so a value equal to min or max passes; null means valid.
        /// </summary>
        private static string validateRange (double v, double min, double max, string what)
        {
            if (v < min)
                return $"{v} is not valid {what}, too small";
            if (v > max)
                return $"{v} is not valid {what}, too large";
            return null;
        }

        /// <summary>
        /// Returns the first problem found, walking rows in order. New rows start at thickness 0,
        /// so adding a row without editing it fails with "0 is not valid layer thickness, too
        /// small". Two rows at 50 fail as duplicates.
        /// </summary>
        private string validationError()
        {
            if (rows.Count <= 0)
                return "The table must contain at least one row";
            var layers = new HashSet<int>();
            foreach (var row in rows)
            {
                string bad = validateRange (row.layerThickness, 10, 500, "layer thickness");
                if (bad != null)
                    return bad;
                if (layers.Contains (row.layerThickness))
                    return $"Multiple rows with layer thickness {row.layerThickness} μm";
                layers.Add (row.layerThickness);
                foreach (var cell in row.items)
                    if (cell != null)
                    {
                        bad = validateRange (cell.exposure, 0.1, 30, "exposure");
                        if (bad != null)
                            return bad;
                        bad = validateRange (cell.exposureBottom, 0.1, 120, "bottom exposure");
                        if (bad != null)
                            return bad;
                    }
            }
            return null;
        }

        public void OK()
        {
            string bad = validationError();
            if (bad != null)
            {
                MiscUtils.showError (this, bad, "Invalid data", MessageBoxImage.Warning);
                return;
            }
            // The dictionary is cleared and rebuilt only after validation passes, so a rejected OK
            // leaves it untouched. Because thicknesses are unique, no two cells produce the same
            // key.
            source.Clear();
            foreach (var row in rows)
                foreach (var item in row.items)
                {
                    if (item == null)
                        continue;
                    // Keyed by the row's thickness as edited, also for a cell loaded from the
                    // profile.
                    var key = Tuple.Create (row.layerThickness, item.resolution);
                    source[key] = new Profile.ExposureItem()
                                  {
                                      zRes = key.Item1,
                                      xyRes = key.Item2,
                                      exposure = TimeSpan.FromSeconds (item.exposure),
                                      exposureBottom = TimeSpan.FromSeconds (item.exposureBottom),
                                      exposureSupportsMultiplier = item.exposureSupportsMultiplier,
                                  };
                }
            TryCloseAsync (true);
        }

        public void Add()
        {
            var row = new RowVM();
            rows.Add (row);
        }
    }

    internal class ProfileEntryVM
    {
        private readonly Action<double> actSave;

        public string group { get; private set; }
        public string label { get; private set; }
        public double value { get; set; }

        private ProfileEntryVM (string group, string label, double value, Action<double> actSave)
        {
            this.group = group;
            this.label = label;
            this.value = value;
            this.actSave = actSave;
        }

        public void save()
        {
            actSave (value);
        }

        /// <summary>
        /// Reflects over tKey's public fields. IsSpecialName skips an enum's value__ field, and
        /// only fields with a Description attribute produce an entry. The shown value is the stored
        /// int divided by mul, and saving stores Math.Round(value * mul). With mul 1000, a stored
        /// 2500 shows as 2.5, and entering 2.5004 saves 2500. The dictionary is read lazily, as the
        /// sequence is enumerated.
        /// </summary>
        public static IEnumerable<ProfileEntryVM> fromDictionary<tKey>(string group, ProfileDictionary<tKey> dict,
                                                                       double mul =1.0)
            where tKey :struct
        {
            System.Type type = typeof(tKey);
            double div = 1.0 / mul;
            foreach (var fi in type.GetFields())
                if (!fi.IsSpecialName)
                    if (fi.GetCustomAttribute<DescriptionAttribute>() is DescriptionAttribute da)
                    {
                        // key is declared inside the loop, so each save closure captures its own
                        // field's key.
                        var key = (tKey) fi.GetValue(null);
                        Action<double> set = value => { dict[key] = (int)Math.Round(value * mul); };
                        yield return new ProfileEntryVM(group, da.Description, dict[key] * div, set);
                    }
        }

        public static IEnumerable<ProfileEntryVM> miscSettings(string group, Profile.MiscParams misc)
        {
            // Math.Round rounds halves to even, so entering 2.5 bottom layers saves 2.
            yield return new ProfileEntryVM(group, "Count of bottom layers",
                                            misc.bottomLayers, val => misc.bottomLayers = (int)Math.Round(val));
            yield return new ProfileEntryVM(group, "Delay before the exposure, seconds",
                                            misc.beforeExposureDelay.TotalSeconds,
                                            val => misc.beforeExposureDelay = TimeSpan.FromSeconds(val));
        }
    }
}
