/*
 * XML-serializable snapshot of the print settings, taken in the constructor from the global
 * configuration and the current print profile. save and load write and read it through one shared
 * serializer. Delays are stored as whole milliseconds and exposures as seconds.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using DallaNo.Interop;
using DallaNo.Print;
using DallaNo.Print.Control;
using DallaNo.Utils;

namespace DallaNo
{
    [XmlRoot]
    public class PrintMetadata
    {
        private static readonly XmlSerializerEx serializer = new XmlSerializerEx(typeof(PrintMetadata));

        public class Misc
        {
            [XmlAttribute]
            public int msPostExposureDelay;
            [XmlAttribute]
            public int msBeforeExposureDelay;

            [XmlAttribute]
            public int bottomLayers;

            /// <summary>
            /// Left null when the profile has no extra bottom exposure, and XmlSerializer then
            /// writes no element for it.
            /// </summary>
            [XmlElement]
            public ExtraBottomExposure extraBottomExposure;

            /// <summary>
            /// The constructor does not set this, so it is null unless read back by load.
            /// </summary>
            [XmlElement]
            public LedCurrent ledCurrent;

            [XmlAttribute]
            public double exposure;
            [XmlAttribute]
            public double exposureBottom;
            [XmlAttribute]
            public double exposureSupportsMultiplier;

            /// <summary>
            /// XmlSerializer writes the multiplier only when it is above 1.0; e.g. 1.0 is left out
            /// of the XML.
            /// </summary>
            public bool ShouldSerializeexposureSupportsMultiplier() => (exposureSupportsMultiplier > 1.0);

            [XmlAttribute]
            public int layerMicrons;

            [XmlElement]
            public string on;
            [XmlElement]
            public string off;

            [XmlElement]
            public string o;
        }

        public class ExtraBottomExposure
        {
            [XmlAttribute]
            public double mmHeight;
            [XmlAttribute]
            public int msBeforeExposureDelay;
        }

        [XmlElement]
        public Misc misc;

        [XmlElement]
        public Utils.Distortion distortion;

        [XmlElement("speed")]
        public ProfileDictionary<eSpeedKey> speed;

        [XmlElement("absolute")]
        public ProfileDictionary<eAbsKey> abs;

        [XmlElement("relative")]
        public ProfileDictionary<eRelKey> rel;

        public PrintMetadata()
        {
            XmlConfig xml = XmlConfig.instance;
            iProfile profile = Settings.instance.printProfile.profile;

            misc = new Misc();

            misc.msPostExposureDelay = xml.projectors.msPostExposureDelay;

            // The profile must be a Profile, since prof is dereferenced on the next line.
            Profile prof = profile as Profile;
            misc.msBeforeExposureDelay = MiscUtils.roundToInt(prof.misc.beforeExposureDelay.TotalMilliseconds);

            if (prof.misc.extraBottomExposure != null)
            {
                misc.extraBottomExposure = new ExtraBottomExposure();
                misc.extraBottomExposure.mmHeight = prof.misc.extraBottomExposure.mmHeight;
                misc.extraBottomExposure.msBeforeExposureDelay = MiscUtils.roundToInt(prof.misc.extraBottomExposure.beforeExposureDelay.TotalMilliseconds);
            }

            // Exposures are stored in seconds, e.g. an 8 s exposure is written as 8.
            misc.exposure = profile.exposure.TotalSeconds;
            misc.exposureBottom = profile.exposureBottom.TotalSeconds;
            misc.bottomLayers = profile.bottomLayers;
            misc.layerMicrons = profile.layerMicrons;
            misc.o = ProjectColor.getProjectionColorString(profile);
            misc.exposureSupportsMultiplier = profile.extraSupportsExposureMul;

            distortion = Settings.instance.getDistortion();
            Profile printProfile = Settings.instance.printProfile.profile;
            speed = printProfile.speed;
            abs = printProfile.abs;
            rel = printProfile.rel;
        }

        public void save(Stream stm)
        {
            serializer.Serialize(stm, this);
        }

        /// <summary>
        /// XmlSerializer builds the object with the public constructor, so any value absent from
        /// the stream keeps the value taken from the current settings.
        /// </summary>
        public static PrintMetadata load(Stream stm)
        {
            return (PrintMetadata) serializer.Deserialize(stm);
        }
    }

    /// <summary>
    /// Defaults are 25 for normal layers and 100 for bottom layers; shutdownWhenFinished has no
    /// attribute mark, so XmlSerializer writes it as an element.
    /// </summary>
    public class LedCurrent
    {
        [XmlAttribute]
        public byte normal = 25;

        [XmlAttribute]
        public byte bottomLayers = 100;

        public bool shutdownWhenFinished = false;
    }
}
