using System.Xml.Serialization;
using DallaNo.Interop;
using DallaNo.Print;

namespace DallaNo.Utils
{
	/// <summary>
	/// The distortion compensation of one projector at one XY resolution: an entry in the config, in the preferences,
	/// in the print metadata, and the file the distortion dialog exports.
	/// </summary>
	public class Distortion
	{
		[XmlAttribute]
		public string projector;
		[XmlAttribute]
		public ePrinterResolution xyRes;
		[XmlElement("params")]
		public DistortionParams values;

		public Distortion() { }
		public Distortion(DistortionParams dp, ePrinterResolution xyRes, string projectorId)
		{
			values = dp;
			this.xyRes = xyRes;
			projector = projectorId;
		}

		public void reset(DistortionParams dp) { values = dp; }

		public DistortionParams toParams() => values;
	}
}
