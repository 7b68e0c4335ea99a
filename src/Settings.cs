using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Print;
using DallaNo.Print.Project;
using DallaNo.ViewModels;

namespace DallaNo
{
	/// <summary>
	/// The user's preferences, kept in Preferences.xml under the application data folder.
	/// </summary>
	[XmlRoot]
	public class Settings
	{
		internal static readonly XmlSerializerEx serializer = new XmlSerializerEx(typeof(Settings));

		public static readonly Settings instance = read();

		static Settings read()
		{
			Settings s = null;
			AppSettings.read(AppSettings.prefs(), stm => s = (Settings)serializer.Deserialize(stm));
			return s ?? new Settings();
		}

		/// <summary>
		/// Publishes the settings, so SliceControlPreviewVM recounts its layers.
		/// </summary>
		public void save()
		{
			AppSettings.write(AppSettings.prefs(), stm => serializer.Serialize(stm, this));
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(this);
		}

		/// <summary>
		/// Loads the selected print profile; when it's missing or unreadable, the default built-in one is selected.
		/// </summary>
		public static void loadProfile()
		{
			var pp = instance.printProfile;
			try
			{
				if (!MiscUtils.isEmpty(pp.path))
				{
					pp.profile = ProfileExt.load(pp.path);
					return;
				}
			}
			catch (Exception ex) { Logger.logWarning(ex, "Unable to load the print profile " + pp.path); }

			var def = ProfilesIO.all().findDefaultBuiltin();
			def.ensureLoaded();
			pp.path = def.path;
			pp.profile = def.profile;
		}

		public class PrintProfile
		{
			[XmlAttribute]
			public string path;
			[XmlAttribute]
			public ePrinterResolution xyRes = ePrinterResolution.r42;
			[XmlIgnore]
			public Profile profile;
		}
		[XmlElement]
		public PrintProfile printProfile = new PrintProfile();

		/// <summary>
		/// The build volume of the selected XY resolution, in mm.
		/// </summary>
		[XmlIgnore]
		public Vector3D workAreaSize => printProfile.xyRes.workAreaSize();

		[XmlIgnore]
		public int layerMicrons => printProfile.profile.misc.layerMicrons;

		[XmlElement]
		public int antiAliasing = 8;

		[XmlElement]
		public string projectorId;

		public class XYZ
		{
			[XmlAttribute]
			public double x = 1, y = 1, z = 1;
		}
		/// <summary>
		/// Measured over expected size of a printed part, per axis.
		/// </summary>
		[XmlElement]
		public XYZ scaleAdjustments = new XYZ();

		/// <summary>
		/// mm; only used in developer mode.
		/// </summary>
		[XmlElement]
		public XYZ customBuildAreaSize;

		public class Displays
		{
			[XmlAttribute]
			public string main;
			[XmlAttribute]
			public string projector;
		}
		[XmlElement]
		public Displays displays;

		[XmlArray("distortions")]
		[XmlArrayItem("distortion")]
		public List<Utils.Distortion> distortions = new List<Utils.Distortion>();

		Utils.Distortion findDistortion()
		{
			var id = MiscUtils.isEmpty(projectorId) ? ProjectorModels.defaultProjectorId : projectorId;
			return distortions.FirstOrDefault(d => MiscUtils.isEqual(d.projector, id) && d.xyRes == printProfile.xyRes);
		}

		/// <summary>
		/// The one saved for the projector and XY resolution, else the projector's default.
		/// </summary>
		public Utils.Distortion getDistortion() => findDistortion() ?? ProjectorModels.defaultDistortion();

		public DistortionParams getDistortionParams() => getDistortion().toParams();

		/// <summary>
		/// Distortions were adjusted, but none for the current projector and XY resolution.
		/// </summary>
		[XmlIgnore]
		public bool hasOldDistortion => distortions.Count > 0 && findDistortion() == null;

		[XmlElement]
		public string jobsViewAllowed;
		[XmlElement]
		public string nativeCalcServer;

		public class ProjectorGradient
		{
			[XmlAttribute]
			public double x, y, amount, size;

			public ProjectorGradient() { }
			public ProjectorGradient(GradientParams p)
			{
				x = p.pxCenter.X;
				y = p.pxCenter.Y;
				amount = p.Amount;
				size = p.pxSize;
			}

			public static implicit operator GradientParams(ProjectorGradient g) => g == null ? null : new GradientParams(g.x, g.y, g.amount, g.size);
		}

		public class Miscellaneous
		{
			[XmlAttribute]
			public bool disableProjectorPowerControls;
			[XmlAttribute]
			public bool disableProjectorWindow;
			[XmlAttribute]
			public bool updateToBetaVersions;
			[XmlAttribute]
			public bool disableMsaa;
			[XmlAttribute]
			public bool disableMeshRepair;
			[XmlAttribute]
			public bool alternativeMaximize;
			[XmlElement]
			public ProjectorGradient projectorGradient;
			[XmlElement]
			public ProjectorGradient projectorLightGradient;
		}
		[XmlElement]
		public Miscellaneous miscellaneous = new Miscellaneous();

		/// <summary>
		/// Sizes of the support mesh triangles, the values are in XmlConfig.Supports.TriSize.
		/// </summary>
		public enum eSupportsTriSize : byte
		{
			Low,
			Medium,
			High,
			Ultra,
		}

		public enum eSupportDownViewStyle : byte
		{
			Normal,
			TipsOpaque,
			TipsTranslucent,
		}

		public class Supports
		{
			[XmlAttribute]
			public eSupportsTriSize triSize = eSupportsTriSize.Medium;
			[XmlAttribute]
			public eSupportDownViewStyle downViewStyle = eSupportDownViewStyle.Normal;
		}
		[XmlElement]
		public Supports supports = new Supports();
	}
}
