/*
 * Saves and restores the sliders of the auto and manual support tabs as XML through AppSettings.
 * Each tab is stored as its touch-point flag plus a map from entry id to the slider's current
 * float. On reading, each stored float is snapped to the nearest allowed slider value. The custom
 * dictionary writes one item element per pair with invariant-culture numbers and drops items it
 * cannot parse when reading.
 */
using DallaNo.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DallaNo.LeftPanel.ViewModels.Supports
{
    [XmlRoot]
    public class SupportValues
    {
        public class SupportTabValues
        {
            [XmlAttribute]
            public bool touchPointBalls;

            [XmlElement]
            public SupportValuesDictionary values = new SupportValuesDictionary();

            public SupportTabValues() {; }
            public SupportTabValues(SupportPanelTabVM vm)
            {
                this.touchPointBalls = vm.touchPointBalls;
                // The foreach casts each parameter to SliderEntry, so any other EntryBase in the
                // list throws InvalidCastException.
                foreach (SliderEntry s in vm.parameters)
                {
                    values[s.id] = s.getValue();
                }
            }

            public void populate(SupportPanelTabVM vm)
            {
                vm.touchPointBalls = touchPointBalls;
                // Ids absent from the file leave their slider unchanged. Found values snap through
                // setNearest, so 2.4 on a {1, 2, 3} slider lands on 2. Neither the flag nor the
                // sliders raise change notifications here.
                foreach (SliderEntry s in vm.parameters)
                {
                    float f;
                    if (values.TryGetValue(s.id, out f))
                    {
                        s.setNearest(f);
                    }
                }
            }
        }

        [XmlElement]
        public SupportTabValues auto;

        [XmlElement]
        public SupportTabValues manual;

        public SupportValues() {; }
        public SupportValues(SupportPanelVM vm)
        {
            auto = new SupportTabValues(vm.tabAuto);
            manual = new SupportTabValues(vm.tabManual);
        }
 
        public void populate(SupportPanelVM vm)
        {
            // A tab element missing from the file leaves its field null, so that tab is skipped.
            auto?.populate(vm.tabAuto);
            manual?.populate(vm.tabManual);
        }

        private static readonly XmlSerializerEx serializer = new XmlSerializerEx(typeof(SupportValues));

        public static void save(SupportPanelVM vm)
        {
            // Failures while building or writing the values are logged as warnings and not
            // rethrown.
            try
            {
                var vals = new SupportValues(vm);
                AppSettings.write(AppSettings.supports(), (stm) => serializer.Serialize(stm, vals));
            }
            catch(Exception ex)
            {
                Logger.logWarning(ex, "Error saving support parameters");
            }
        }

        public static bool read(SupportPanelVM vm)
        {
            SupportValues vals = null;
            // When AppSettings.read reports false, vm is left unchanged and the caller gets false.
            if (!AppSettings.read(AppSettings.supports(), (stm) => vals = (SupportValues)serializer.Deserialize(stm)))
                return false;
            vals.populate(vm);
            return true;
        }
    }

    public class SupportValuesDictionary : Dictionary<eEntry, float>, IXmlSerializable
    {
        XmlSchema IXmlSerializable.GetSchema() { return null; }
        private bool readItem(XmlReader reader)
        {
            var skey = reader.GetAttribute("key");
            var sval = reader.GetAttribute("value");
            eEntry e;
            float f;
            // An item is dropped when its key does not parse as eEntry or its value does not parse
            // as an invariant-culture float. Add throws ArgumentException on a repeated key.
            if (Enum.TryParse<eEntry>(skey, out e) && float.TryParse(sval, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
            {
                base.Add(e, f);
                return true;
            }
            return false;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            // An empty element such as <values/> has no end tag to read.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                readItem(reader);
                // readItem only reads attributes, so Skip is what moves past the item and its
                // content, including any non-element nodes between items.
                reader.Skip();
            }
            reader.ReadEndElement();
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            foreach(var kv in this)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", kv.Key.ToString());
                // Invariant culture writes the decimal point as "." whatever the system locale,
                // matching the parse in readItem.
                writer.WriteAttributeString("value", kv.Value.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
        }
    }
}
