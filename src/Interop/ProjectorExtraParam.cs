/*
 * Carries two projector settings serialized as XML attributes, the color one under the attribute
 * name "o".
 */
using System.Xml;
using System.Xml.Serialization;

namespace DallaNo.Print
{
    public class ProjectorExtraParam
    {
        [XmlAttribute]
        public ePrinterResolution xyRes;

        [XmlAttribute("o")]
        public string projectColor;
    }
}
