/*
 * Holds an XML-serialized slicing profile that implements iProfile. Speeds, absolute values and
 * relative values come from keyed dictionaries, and exposure times come from a list of items
 * chosen by layer thickness and the global XY resolution. The copy constructor fills the
 * dictionaries by asking any iProfile for every enum key, and copies exposure, support controls
 * and colors only when the source is also a Profile. Exposure getters go through findExposure,
 * which caches the matching item and searches again only when the thickness or resolution has
 * changed. ProfileExt loads and saves profiles through one shared serializer, stamping the app
 * version on save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaNo.Interop;
using System.Xml.Serialization;
using System.IO;

namespace DallaNo.Print
{
    /// <summary>
    /// ProfileVersionOnly uses the same root name and version element, so the same file can be
    /// deserialized into either type.
    /// </summary>
    [XmlRootAttribute("SliceProfile3")]
    public class Profile : iProfile
    {
        /// <summary>
        /// Starts as the running app version, is replaced by the file's value on load, and is
        /// refreshed by ProfileExt.save.
        /// </summary>
        [XmlElement("app-version")]
        public string m_version = MiscUtils.appVersionString();
        [XmlElement("misc")]
        public MiscParams misc = new MiscParams();
        /// <summary>
        /// speed, abs and rel stay null after the parameterless constructor until deserialization
        /// or the copy constructor fills them, and the iProfile getters dereference them directly.
        /// </summary>
        [XmlElement("speed")]
        public ProfileDictionary<eSpeedKey> speed;
        [XmlElement("absolute")]
        public ProfileDictionary<eAbsKey> abs;
        [XmlElement("relative")]
        public ProfileDictionary<eRelKey> rel;
        [XmlElement("supportControls")]
        public XmlConfig.Supports.Controls supportControls;
        [XmlElement("exposure")]
        public ExposureElement exposure;
        [XmlElement]
        public RawXml modelColors;

        /// <summary>
        /// m_layerMicrons and m_xyMicrons hold the key that m_cachedExposure was found under, and
        /// findExposure updates them only after a successful lookup.
        /// </summary>
        [XmlIgnore]
        int m_layerMicrons;
        [XmlIgnore]
        ePrinterResolution m_xyMicrons;
        [XmlIgnore]
        ExposureItem m_cachedExposure;

        /// <summary>
        /// When a bottom-layer speed is absent from the profile, the matching regular speed is used
        /// instead, so profiles without the bottom keys still load and print.
        /// </summary>
        static readonly Dictionary<eSpeedKey, eSpeedKey> speedFallback = new Dictionary<eSpeedKey, eSpeedKey>(2)
        {
            { eSpeedKey.printUpZBottom, eSpeedKey.printUpZ },
            { eSpeedKey.printDownXBottom, eSpeedKey.printDownX }
        };

        public Profile()
        {
        }

        internal Profile(iProfile src)
        {
            misc = new MiscParams(src);
            speed = new ProfileDictionary<eSpeedKey>();
            abs = new ProfileDictionary<eAbsKey>();
            rel = new ProfileDictionary<eRelKey>();

            // Speeds are read through src.speed, so if src is a Profile without a bottom speed,
            // the fallback value is stored under the bottom key and the copy holds every key
            // explicitly.
            foreach (var key in MiscUtils.enumValues<eSpeedKey>())
                speed.Add(key, src.speed(key));
            foreach (var key in MiscUtils.enumValues<eAbsKey>())
                abs.Add(key, src.abs(key));
            foreach (var key in MiscUtils.enumValues<eRelKey>())
                rel.Add(key, src.rel(key));

            // A source that is not a Profile leaves exposure, supportControls and modelColors
            // null. The exposure element is deep-copied, while supportControls and modelColors are
            // shared references.
            if (src is Profile that)
            {
                exposure = new ExposureElement(that.exposure);
                supportControls = that.supportControls;
                modelColors = that.modelColors;
            }
        }

        /// <summary>
        /// Times are written as seconds in invariant culture, so 2.5 seconds is stored as "2.5"
        /// whatever the machine's locale. parse reads the same form back and throws on text that is
        /// not a number.
        /// </summary>
        static string print(TimeSpan ts)
        {
            return ts.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        static TimeSpan parse(string val)
        {
            return TimeSpan.FromSeconds(double.Parse(val, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The lookup tries the exact key, then its speedFallback partner, then throws. For
        /// example, a missing printUpZBottom with printUpZ = 100 returns 100.
        /// </summary>
        int iProfile.speed(eSpeedKey key)
        {
            int v;
            if (speed.TryGetValue(key, out v))
                return v;
            eSpeedKey fallback;
            if (speedFallback.TryGetValue(key, out fallback)
                && speed.TryGetValue(fallback, out v))
                return v;
            throw new ApplicationException(MiscUtils.formatWith("Speed key {0} wasn't found in the profile", key));
        }

        /// <summary>
        /// Unlike speed, abs and rel have no fallback and rely on the dictionary's indexer for
        /// missing keys.
        /// </summary>
        int iProfile.abs(eAbsKey key)
        {
            return abs[key];
        }

        int iProfile.rel(eRelKey key)
        {
            return rel[key];
        }

        /// <summary>
        /// Returns true only when a new lookup was made; callers ignore the result and read
        /// m_cachedExposure afterwards. Throws when no item matches both the layer thickness and
        /// the XY resolution.
        /// </summary>
        bool findExposure()
        {
            // The XY resolution comes from global settings, not from this profile, so switching it
            // in settings changes which exposure item is used.
            var xyMicrons = Settings.instance.printProfile.xyRes;
            if (misc.layerMicrons == m_layerMicrons && xyMicrons == m_xyMicrons)
                return false;
            m_cachedExposure = exposure.items.FirstOrDefault(i => i.zRes == misc.layerMicrons && i.xyRes == xyMicrons);
            if (null == m_cachedExposure)
                throw new ApplicationException(MiscUtils.formatWith("The current print profile doesn't contain an exposure value for the currently selected resolution {0} XY, {1}µ Z", RezExt.description(xyMicrons), misc.layerMicrons));
            m_layerMicrons = misc.layerMicrons;
            m_xyMicrons = xyMicrons;
            return true;
        }

        TimeSpan iProfile.exposure
        {
            get
            {
                findExposure();
                return m_cachedExposure.exposure;
            }
        }

        TimeSpan iProfile.exposureBottom
        {
            get
            {
                findExposure();
                return m_cachedExposure.exposureBottom;
            }
        }

        public double extraSupportsExposureMul
        {
            get
            {
                findExposure();
                // An item multiplier below 0.99, including 0 when the attribute is absent, defers
                // to the element's multiplier. For example, an item value of 0 with an element
                // value of 1.5 gives 1.5.
                var mul = m_cachedExposure.exposureSupportsMultiplier;
                if (mul < 0.99) // in the exposure items we give "1" instead of nothing because this is a number attribute currently
                    mul = exposure.exposureSupportsMultiplier;
                return mul;
            }
        }

        TimeSpan iProfile.extraSupportsExposure
        {
            get
            {
                // Only the part above 1 adds time: with an 8 s exposure and a multiplier of 1.25,
                // this returns 8 × 0.25 = 2 s. A multiplier of 1 or less returns zero, and
                // m_cachedExposure has already been refreshed by extraSupportsExposureMul.
                var mul = extraSupportsExposureMul;
                if (mul <= 1)
                    return TimeSpan.Zero;
                else
                {
                    mul = mul - 1;
                    return TimeSpan.FromTicks((long)Math.Round(m_cachedExposure.exposure.Ticks * mul));
                }
            }
        }

        int iProfile.bottomLayers
        {
            get
            {
                return misc.bottomLayers;
            }
        }

        int iProfile.layerMicrons
        {
            get
            {
                return misc.layerMicrons;
            }
        }

        TimeSpan iProfile.beforeExposureDelay(int layerThickness, int layer)
        {
            if (misc.extraBottomExposure != null)
            {
                // layerThickness is in microns and is converted to mm, then multiplied by the
                // layer number. With 50 µm and layer 10 the height is 0.5 mm, so a 1.0 mm mmHeight
                // selects the bottom delay.
                double height = layerThickness * 0.001;
                double height_end = layer * height;
                if (height_end < misc.extraBottomExposure.mmHeight)
                    return misc.extraBottomExposure.beforeExposureDelay;
            }
            return misc.beforeExposureDelay;
        }

        /// <summary>
        /// Holds the general settings under the "misc" element; layerMicrons defaults to 25 and
        /// bottomLayers to 0.
        /// </summary>
        public class MiscParams
        {
            [XmlAttribute("bottomLayers")]
            public int bottomLayers = 0;
            [XmlAttribute]
            public bool colorTopOnly = false;
            [XmlAttribute]
            public bool extraExposureAppliesToBodies = false;
            [XmlIgnore]
            public TimeSpan beforeExposureDelay = TimeSpan.Zero;

            [XmlElement("project-colors")]
            public ProjectColors[] projectColors;
            [XmlElement("ity")]
            public ProjectorExtraParam[] extraParams;
            [XmlElement("edge-detect")]
            public EdgeColors edges;

            [XmlAttribute("layerMicrons")]
            public int layerMicrons {get;set;} = 25;
            [XmlElement]
            public ExtraBottomExposure extraBottomExposure;

            public MiscParams()
            {
            }

            /// <summary>
            /// Arrays and nested objects are shared by reference with the source Profile, not
            /// cloned, so editing one profile's color arrays affects the other.
            /// </summary>
            internal MiscParams(iProfile src)
            {
                layerMicrons = src.layerMicrons;
                bottomLayers = src.bottomLayers;

                if (src is Profile that)
                {
                    projectColors = that.misc.projectColors;
                    extraParams = that.misc.extraParams;
                    colorTopOnly = that.misc.colorTopOnly;
                    extraExposureAppliesToBodies = that.misc.extraExposureAppliesToBodies;
                    edges = that.misc.edges;
                    beforeExposureDelay = that.misc.beforeExposureDelay;
                    extraBottomExposure = that.misc.extraBottomExposure;
                }
            }

            [XmlAttribute("beforeExposureDelay")]
            public string beforeExposureDelayString
            {
                get { return print(beforeExposureDelay); }
                set { beforeExposureDelay = parse(value); }
            }

            /// <summary>
            /// When a layer's top lies below mmHeight, this delay replaces the regular
            /// beforeExposureDelay.
            /// </summary>
            public class ExtraBottomExposure
            {
                [XmlAttribute]
                public double mmHeight;
                [XmlIgnore]
                public TimeSpan beforeExposureDelay;

                [XmlAttribute("beforeExposureDelay")]
                public string beforeExposureDelayString
                {
                    get { return print(beforeExposureDelay); }
                    set { beforeExposureDelay = parse(value); }
                }
            }
        }

        public class ColorValue
        {
            [XmlAttribute("o")]
            public string projectColor;
            [XmlAttribute("default")]
            public bool isDefault = false;
            /// <summary>
            /// XmlSerializer calls this by naming convention, so default="false" is never written
            /// and a missing attribute reads back as false.
            /// </summary>
            public bool ShouldSerializeisDefault() => isDefault;
        }

        public class ProjectColors
        {
            [XmlAttribute]
            public ePrinterResolution xyRes;
            [XmlElement("c")]
            public ColorValue[] colors;
        }

        public class EdgeColors
        {
            [XmlAttribute]
            public eEdgeDetection detection;
            [XmlAttribute]
            public byte inner = 255;
            [XmlAttribute]
            public byte edges = 255;

            /// <summary>
            /// Converts to sEdgeColors with nBottomLayers always set to 0.
            /// </summary>
            static public implicit operator sEdgeColors(EdgeColors c)  => new sEdgeColors
            {
                detection = c.detection,
                brightnessInner = c.inner,
                brightnessEdges = c.edges,
                nBottomLayers = 0
            };
        }

        /// <summary>
        /// One exposure entry, identified by its XY resolution and Z layer thickness in microns.
        /// </summary>
        [XmlRoot("Exposure")]
        public class ExposureItem
        {
            [XmlAttribute]
            public ePrinterResolution xyRes;
            [XmlAttribute]
            public int zRes;

            /// <summary>
            /// Both TimeSpans are ignored by the serializer and stored as seconds through
            /// exposureString and exposureBottomString.
            /// </summary>
            [XmlIgnore]
            public TimeSpan exposure;
            [XmlIgnore]
            public TimeSpan exposureBottom;
            [XmlAttribute]
            public double exposureSupportsMultiplier;

            [XmlAttribute("exposure")]
            public string exposureString
            {
                get { return print(exposure); }
                set { exposure = parse(value); }
            }

            [XmlAttribute("exposureBottom")]
            public string exposureBottomString
            {
                get { return print(exposureBottom); }
                set { exposureBottom = parse(value); }
            }

            public ExposureItem() { }

            public ExposureItem(ExposureItem i)
            {
                xyRes = i.xyRes;
                zRes = i.zRes;
                exposure = i.exposure;
                exposureBottom = i.exposureBottom;
                exposureSupportsMultiplier = i.exposureSupportsMultiplier;
            }

            /// <summary>
            /// Tuple has value equality, so this pair can serve as a dictionary key matching (zRes,
            /// xyRes).
            /// </summary>
            public Tuple<int, ePrinterResolution> getKey() => Tuple.Create(zRes, xyRes);

            /// <summary>
            /// Compares only the two exposure times; resolutions and the support multiplier are not
            /// compared.
            /// </summary>
            public bool sameValue(ExposureItem i) => exposure == i.exposure && exposureBottom == i.exposureBottom;

            public override string ToString()
            {
                return string.Format("xy {0}, z {1} -> {2} / {3}", xyRes, zRes, exposureString, exposureBottomString);
            }

            /// <summary>
            /// Multipliers below 0.99 mean "use the element's multiplier", so they are left out of
            /// the file; an item's 1 is kept, as it overrides the element with no extra exposure.
            /// </summary>
            public bool ShouldSerializeexposureSupportsMultiplier() => exposureSupportsMultiplier >= 0.99;
        }

        public class ExposureElement
        {
            [XmlElement("e")]
            public ExposureItem[] items;

            [XmlAttribute]
            public double exposureSupportsMultiplier;

            /// <summary>
            /// The element's multiplier is written only above 1; when omitted it reads back as 0,
            /// and items then fall back to a value that adds no support exposure.
            /// </summary>
            public bool ShouldSerializeexposureSupportsMultiplier() => exposureSupportsMultiplier > 1;

            public ExposureElement() { }

            public ExposureElement(ExposureElement that)
            {
                exposureSupportsMultiplier = that.exposureSupportsMultiplier;
                // Each item is copied through the ExposureItem copy constructor, so editing the
                // copy's items does not touch the source.
                items = that.items.Select(i => new ExposureItem(i)).ToArray();
            }
        }
    }

    [XmlRootAttribute("SliceProfile3")]
    public class ProfileVersionOnly
    {
        [XmlElement("app-version")]
        public string m_version = MiscUtils.appVersionString();
    }

    static class ProfileExt
    {
        static readonly XmlSerializerEx serializer = new XmlSerializerEx(typeof(Profile));

        public static Profile load(string path) => (Profile)serializer.Deserialize(path);

        public static void save(this Profile profile, string path)
        {
            // The version is stamped before writing, so a saved file always records the app
            // version that wrote it.
            profile.m_version = MiscUtils.appVersionString();
            AppSettings.write(path, stm => serializer.Serialize(stm, profile));
        }

        /// <summary>
        /// Built-in profiles live in Data/Profiles next to the executable.
        /// </summary>
        public static string dirBuiltin() => Path.Combine(MiscUtils.getExeDir(), "Data", "Profiles");
    }

    class ProjectorInitializeException : Exception
    {
        public ProjectorInitializeException()
           : base(
           "Unable to initialize the projector.\r\n"+
           "Please turn on the projector, press Win+P, and choose \"Extend\".\r\n" +
           "Then please go to Windows display settings, and ensure your main display is NOT the projector."
           )
        {

        }
    }
}
