/*
 * Maps config.xml onto nested settings classes with XmlSerializer. The file is read from a Data
 * folder beside the executable. read loads the whole file into a static instance, and
 * reloadSupportsIfNeeded can re-read only the supports section. Field initializers supply the
 * defaults for values the file omits, while elements without an initializer stay null when absent.
 * Helpers parse invariant-culture floats, float lists for sliders and "from-to" ranges.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Xml.Linq;
using System.Xml.XPath;
using DallaNo.Interop;
using DallaNo.Utils;

namespace DallaNo
{
	[XmlRoot("config")]
	public class XmlConfig
	{
		/// <summary>
		/// In developer mode, read sets dontKompress to the inverse of this constant, so with true
		/// the slices are always compressed.
		/// </summary>
		const bool alwaysCompressSlicesInDeveloperMode = true;

		public class DebugOverlays
		{
			[XmlAttribute]
			public bool fps;

			[XmlAttribute]
			public bool status;
		}

		[XmlElement("debug-overlays")]
		public DebugOverlays debugOverlays = new DebugOverlays();

		public class Logging
		{
			[XmlAttribute]
			public string filePath;

			[XmlAttribute]
			public string level = eLogLevel.Debug.ToString();

			const eLogLevel defaultLevel = eLogLevel.Warning;
			[XmlIgnore]
			public eLogLevel eLevel
			{
				get
				{
					if( string.IsNullOrEmpty(level) )
						return defaultLevel;
					eLogLevel lv;
					if( !Enum.TryParse(level, out lv) )
						return defaultLevel;
					return lv;
				}
			}

			[XmlAttribute]
			public bool mouseInput;

			[XmlAttribute]
			public bool printing;
		}
		[XmlElement]
		public Logging logging = new Logging();

		public class LayersView
		{
			[XmlAttribute]
			public bool dontKompress;
		}
		[XmlElement("layers-view")]
		public LayersView layersView = new LayersView();

		public class AutomaticLayout
		{
			[XmlAttribute]
			public float mmClearance = 0.5f;
		}
		[XmlElement("automatic-layout")]
		public AutomaticLayout automaticLayout = new AutomaticLayout();

		public class Hardware
		{
			public class Limits
			{
				[XmlAttribute]
				public double x = 200;

				[XmlAttribute]
				public double z = 94;
			}
			[XmlElement]
			public Limits limits = new Limits();

			public class PrintTimeEstimate
			{
				[XmlAttribute]
				public int msExtraLayerTime = 100;
			}
			[XmlElement]
			public PrintTimeEstimate printTimeEstimate = new PrintTimeEstimate();

			public class MiscParams
			{
				[XmlAttribute]
				public bool invertRelativeZ;
			}
			[XmlElement]
			public MiscParams misc = new MiscParams();
		}
		[XmlElement]
		public Hardware hardware = new Hardware();

		public class Cheats
		{
			[XmlAttribute("print-first-layers")]
			public int printFirstLayers;

			[XmlAttribute("disable-motors")]
			public bool disableMotors;
		}
		[XmlElement]
		public Cheats cheats = new Cheats();

		public class ViewController
		{
			public class Zoom
			{
				[XmlAttribute]
				public float min = 0.5f;

				[XmlAttribute]
				public float max = 8.0f;
			}

			[XmlElement]
			public Zoom zoom = new Zoom();
		}
		[XmlElement]
		public ViewController viewController;

		public class PortSettings
		{
			[XmlAttribute]
			public int rate = 9600;

			[XmlAttribute("data-bits")]
			public byte dataBits = 8;
		}
		public class ProjectorSetup
		{
			[XmlAttribute("msDelay")]
			public string msDelayString
			{
				get
				{
					if( msDelay == null )
						return null;
					return msDelay.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
				}
				set
				{
					msDelay = null;
					if( string.IsNullOrEmpty(value) )
						return;
					double ms;
					if( !double.TryParse
						(
							value,
							System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture,
							out ms
						) )
					{
						Logger.Warning("msDelay value \"{0}\" is not a number", value);
						return;
					}
					msDelay = ms;
				}
			}

			[XmlIgnore]
			public double? msDelay;

			/// <summary>
			/// The element's text content.
			/// </summary>
			[XmlText]
			public string commands;
		}
		[XmlType(TypeName="projector")]
		public class Projector
		{
			[XmlAttribute]
			public string id;

			[XmlAttribute]
			public string name;

			[XmlElement]
			public string on;

			[XmlElement]
			public string off;

			[XmlElement]
			public ProjectorSetup setup;

			[XmlArray("distortions")]
			[XmlArrayItem("distortion")]
			public Distortion[] distortions;

			[XmlElement("port-settings")]
			public PortSettings portSettings = new PortSettings();
		}
		public class Projectors
		{
			[XmlAttribute]
			public int msPostExposureDelay = 70;

			/// <summary>
			/// Projector elements appear directly under projectors, with no wrapper element.
			/// </summary>
			[XmlElement("projector")]
			public Projector[] projectors = new Projector[0];
		}

		[XmlElement]
		public XmlConfig.Projectors projectors;

		public class Update
		{
			[XmlAttribute]
			public string source = "http://www.downloads.example/contour/";
		}
		[XmlElement]
		public Update update = new Update();

		public class SliderRange
		{
			[XmlAttribute]
			public string values;
			[XmlAttribute]
			public int defaultIndex;

			/// <summary>
			/// The separators are comma, semicolon, slash, backslash, space and tab.
			/// </summary>
			static readonly char[] valuesSeparators = ",;/\\ \t".ToCharArray();

			/// <summary>
			/// With values "0.5, 1;2", the result is [0.5, 1, 2]. Entries that fail to parse are
			/// skipped with a warning, so later entries move to lower indices. values must be set,
			/// since Split is called on it directly.
			/// </summary>
			public float[] valuesArray()
			{
				var svalues = values.Split(valuesSeparators, StringSplitOptions.RemoveEmptyEntries);
				var floats = new List<float>(svalues.Length);
				foreach( var s in svalues )
				{
					float f;
					// The invariant culture of tryParseFloat, so "0.5" reads the same whatever the
					// system's decimal separator.
					if( !tryParseFloat(s, out f) )
					{
						Logger.logWarning("Error in the config.xml: value \"{0}\" isn't a number", s);
						continue;
					}
					floats.Add(f);
				}
				return floats.ToArray();
			}
		}
		/// <summary>
		/// The root name lets readElement deserialize a lone supports element with a serializer for
		/// this type.
		/// </summary>
		[XmlRoot("supports")]
		public class Supports
		{
			[XmlAttribute]
			public bool dbgReloadEachTime;

			public class BasePlateLattice
			{
				[XmlAttribute]
				public float mmHeight;

				[XmlAttribute]
				public float mmGrid;

				[XmlAttribute]
				public float mmGridThickness;

				[XmlAttribute]
				public float mmMargins;
			}
			[XmlElement]
			public BasePlateLattice basePlateLattice;

			public class Preprocess
			{
				[XmlAttribute]
				public float mmBaseClearance;
			}
			[XmlElement]
			public Preprocess preprocess = new Preprocess();

			public class Detection
			{
				[XmlAttribute]
				public string dbgSaveUnsupportedLayers;

				[XmlAttribute]
				public float mmMaxHangDistance = 0.5f;
			}
			[XmlElement]
			public Detection detection = new Detection();

			public class Placement
			{
				[XmlAttribute]
				public float mmMinDistance;

				[XmlAttribute]
				public float mmSupportedRadius = 3.0f;
			}
			[XmlElement]
			public Placement placement = new Placement();

			public class Builder
			{
				[XmlAttribute]
				public string mmMergedStemLength;

				[XmlAttribute]
				public float mmHeadRadius = 0.25f;

				[XmlAttribute]
				public float stemBaseRadiusMul = 1.0f;

				[XmlAttribute]
				public float mmBodyRadius = 0.75f;

				[XmlElement]
				public Vector3D mmBaseRadius = new Vector3D(3,3,1.5);

				[XmlAttribute]
				public float mmThinRadius = 0.15f;

				[XmlAttribute]
				public float rEmbedThin = 1.0f;

				[XmlAttribute]
				public float mmStemLength = 3.0f;

				[XmlAttribute]
				public float mmVerticalSearchLength = 3.0f;

				[XmlAttribute]
				public float mmBodyClearance = 0.2f;

				[XmlAttribute]
				public float degMaxStemAngle = 75.0f;

				[XmlAttribute]
				public float degMaxBodyAngle = 60.0f;

				[XmlAttribute]
				public float degManualMaxAngle = 45.0f;

				[XmlAttribute]
				public float mmMaxMergeDistance = 3.0f;

				[XmlAttribute]
				public float mmMaxThinSupportHeight = 6.0f;

				[XmlAttribute]
				public float stemBallTipFactor = 0.85f;

				[XmlAttribute]
				public float rStemBallConeLength = 4.0f;

				[XmlAttribute]
				public float rEmbedNormal = 0.2f;
			}
			[XmlElement]
			public Builder builder = new Builder();

			public class RingSupports
			{
				[XmlAttribute]
				public string dbgDumpFolder;

				[XmlAttribute]
				public float mmMaxHeight = 1.5f;

				[XmlAttribute]
				public float degSupportAreas = 25.0f;

				[XmlAttribute]
				public float mmEmbedDepth = 0.15f;

				[XmlAttribute]
				public float mmExpandBottom = 3.0f;

				[XmlAttribute]
				public float vxSmoothTolerance = 0.95f;

				[XmlAttribute]
				public float mmVerticalSegment = 0.5f;

				[XmlAttribute]
				public float mmHorizontalSegment = 0.25f;

				[XmlAttribute]
				public float expandPower = 3.0f;
			}
			[XmlElement]
			public RingSupports ringSupports = new RingSupports();

			public class Controls
			{
				public SliderRange liftHeight = new SliderRange();

				public SliderRange supportFrequency = new SliderRange();

				public SliderRange touchPointSize = new SliderRange();

				public SliderRange supportThickness = new SliderRange();

				public SliderRange stemAngle = new SliderRange();

				public SliderRange baseDiameter = new SliderRange();

				public SliderRange minMergeZ = new SliderRange();
			}
			[XmlElement]
			public Controls controls = new Controls();

			public class TriSize
			{
				[XmlAttribute]
				public float low = (float)0.32;

				[XmlAttribute]
				public float medium = (float)0.16;

				[XmlAttribute]
				public float high = (float)0.08;

				[XmlAttribute]
				public float ultra = (float)0.04;
			}

			public class Preview
			{
				[XmlElement]
				public TriSize triSize = new TriSize();
			}
			[XmlElement]
			public Preview preview = new Preview();

			public class Miscellaneous
			{
				[XmlAttribute]
				public bool dbgMessageWhenManualAddFailed;
			}
			[XmlElement]
			public Miscellaneous misc = new Miscellaneous();
		}
		[XmlElement]
		public Supports supports = new Supports();

		/// <summary>
		/// Null until read succeeds.
		/// </summary>
		public static XmlConfig instance
		{
			get;
			private set;
		}

		/// <summary>
		/// Each call opens a new read-only stream that the caller must dispose. FileShare.ReadWrite
		/// lets the open succeed even while another handle has the file open for writing. A missing
		/// file throws ApplicationException.
		/// </summary>
		internal static Stream readStream()
		{
			string path = Path.Combine
			(
				MiscUtils.getExeDir(),
				"Data",
				"config.xml"
			);
			if( !File.Exists(path) )
				throw new ApplicationException("config.xml not found");
			return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		/// <summary>
		/// Replaces instance on each call. The assignment happens only after deserialization
		/// succeeds, so a malformed file throws and keeps the previous instance.
		/// </summary>
		public static void read()
		{
			var xml = new XmlSerializer(typeof(XmlConfig));
			using( var s = readStream() )
			{
				instance = (XmlConfig) xml.Deserialize(s);

				// Applied after deserializing, so this value overrides whatever the file says.
				if( CommandLine.developer )
					instance.layersView.dontKompress = !alwaysCompressSlicesInDeveloperMode;
			}
		}

		/// <summary>
		/// Returns null when the XPath matches nothing. Otherwise it deserializes the first
		/// matching element with a serializer for T, whose root name must match that element.
		/// </summary>
		static T readElement<T>(XDocument xdoc, string xpath) where T : class
		{
			var xe = xdoc.XPathSelectElement(xpath);
			if( xe == null )
				return default(T);
			var serializer = new XmlSerializer(typeof(T));
			return (T) serializer.Deserialize(xe.CreateReader());
		}

		/// <summary>
		/// Returns true only when the loaded flag dbgReloadEachTime is on and the file still has a
		/// supports element. The flag is read from the current section, so a reload whose file
		/// turns the flag off stops later reloads.
		/// </summary>
		public static bool reloadSupportsIfNeeded()
		{
			if( !instance.supports.dbgReloadEachTime )
				return false;
			using( var s = readStream() )
			{
				// Only the supports section is replaced; all other settings keep their startup
				// values. If the element is missing, the loaded section stays.
				var supports = readElement<Supports>(XDocument.Load(s), "/config/supports");
				if( supports == null )
					return false;
				instance.supports = supports;
				return true;
			}
		}

		static bool tryParseFloat(string s, out float val)
		{
			// NumberStyles.Any with the invariant format accepts signs, exponents, thousands
			// separators, parentheses and surrounding whitespace, with "." as the decimal point.
			return float.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out val);
		}
		/// <summary>
		/// "2-5" gives 2..5, "5-2" is swapped to 2..5, and "3" gives 3..3. Empty or unparsable
		/// single values give 0..0. Parts after the second are ignored. A leading minus counts as a
		/// separator, so "-3" gives 3..3.
		/// </summary>
		internal static Interop.sFloatRange parseFloatRange(string s)
		{
			Interop.sFloatRange res;
			res.from = res.to = 0;
			if( MiscUtils.isEmpty(s) )
				return res;
			var parts = s.Split("-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			if( parts.Length >= 2 )
			{
				float v;
				// A part that fails to parse leaves that end open: "3-x" gives 3 to positive
				// infinity.
				res.from = tryParseFloat(parts[0], out v) ? v : float.NegativeInfinity;
				res.to = tryParseFloat(parts[1], out v) ? v : float.PositiveInfinity;
				if( res.from > res.to )
				{
					var t = res.from;
					res.from = res.to;
					res.to = t;
				}
			}
			else if( parts.Length == 1 )
			{
				float v;
				if( tryParseFloat(parts[0], out v) )
					res.from = res.to = v;
			}
			return res;
		}
	}

	/// <summary>
	/// The configuration handed to the native application: the same config.xml.
	/// </summary>
	static class XmlViewConfig
	{
		/// <summary>
		/// Opens a new stream on each call; the caller disposes it.
		/// </summary>
		public static Stream readStream() { return XmlConfig.readStream(); }
	}
}
