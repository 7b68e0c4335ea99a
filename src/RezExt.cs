/*
 * Extension methods for printer resolutions that read the first entry in Rez.all matching the
 * value; First throws if no entry matches.
 */
using DallaNo.Interop;
using DallaNo.Print;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace DallaNo
{
	static class RezExt
	{
		public static double mmWidth( this ePrinterResolution r ) { return Rez.all.First(e => e.res == r).mmWidth; }
		public static double mmHeight( this ePrinterResolution r ) { return Rez.all.First(e => e.res == r).mmHeight; }
		public static double approxMicrons( this ePrinterResolution r ) { return Rez.all.First(e => e.res == r).approxMicrons; }
		/// <summary>
		/// Depth starts at 80, or comes from settings for custom; each axis is then scaled, so 64
		/// mm wide with an x adjustment of 1.01 gives 64.64.
		/// </summary>
		public static Vector3D workAreaSize( this ePrinterResolution r ) 
		{
			var item = Rez.all.First(e => e.res == r);
			var printSize = new Vector3D(item.mmWidth, item.mmHeight, 80);
			if (r == ePrinterResolution.custom)
				printSize.z = Settings.instance.customBuildAreaSize.z;

			var adj = Settings.instance.scaleAdjustments;
			printSize.x *= adj.x;
			printSize.y *= adj.y;
			printSize.z *= adj.z;

			return printSize;
		}

		/// <summary>
		/// Falls back to the enum name when the member or its XmlEnum attribute is missing;
		/// otherwise it appends µ to the attribute's name.
		/// </summary>
		public static string description( this ePrinterResolution r )
		{
			var memInfo = typeof(ePrinterResolution).GetMember(r.ToString()).FirstOrDefault();
			if (null == memInfo)
				return r.ToString();

			var enumValueAttribute = memInfo.GetCustomAttribute<XmlEnumAttribute>();
			if (null == enumValueAttribute)
				return r.ToString();

			return enumValueAttribute.Name + "µ";
		}
	}
}
