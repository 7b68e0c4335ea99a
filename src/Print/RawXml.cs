using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using DallaNo.Interop;

namespace DallaNo.Print
{
	/// <summary>
	/// An XML element kept as it was read, and handed to the engine as a stream.
	/// </summary>
	public class RawXml : IXmlSerializable
	{
		XElement m_xml;

		internal IStreamForRead read() => new StreamForRead(new MemoryStream(Encoding.UTF8.GetBytes(m_xml.ToString())), true);

		XmlSchema IXmlSerializable.GetSchema() => null;

		void IXmlSerializable.ReadXml(XmlReader reader) => m_xml = (XElement)XNode.ReadFrom(reader);

		/// <summary>
		/// The serializer has written the start tag already; this adds the attributes and content.
		/// </summary>
		void IXmlSerializable.WriteXml(XmlWriter writer)
		{
			foreach (var a in m_xml.Attributes())
				writer.WriteAttributeString(a.Name.LocalName, a.Name.NamespaceName, a.Value);
			foreach (var n in m_xml.Nodes())
				n.WriteTo(writer);
		}
	}
}
