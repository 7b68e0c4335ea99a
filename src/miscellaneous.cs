/*
 * Holds three separate helpers. The first is a dictionary from enum key to int that writes and
 * reads itself as XML item elements. The second gives the integral of a step function from a point
 * to infinity. The third is a Caliburn.Micro view-model piece that re-announces a
 * license-dependent visibility each time an eLicenseStatus message arrives.
 */
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DallaNo {
    /// <summary>
    /// Each pair is stored as an item element with key and value attributes; the key text comes
    /// from ToString and is read back with Enum.TryParse.
    /// </summary>
    public class ProfileDictionary<tKey>:
                Dictionary<tKey, int>, IXmlSerializable 
                where tKey : struct {

        #region IXmlSerializable
        XmlSchema IXmlSerializable.GetSchema() {
            return null;
        }
        void IXmlSerializable.WriteXml(XmlWriter writer) {
            foreach(var kvp in this) {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", kvp.Key.ToString());
                writer.WriteAttributeString("value", kvp.Value.ToString());
                writer.WriteEndElement();
            }
        }
        private bool readItem(XmlReader reader) {
            var sKey = reader.GetAttribute("key");
            var sValue = reader.GetAttribute("value");
            tKey key;
            int value;
            if(!Enum.TryParse<tKey>(
                        sKey, out key) ||
                    !Int32.TryParse(
                        sValue, out value)) {
                // An item whose key or value fails to parse is dropped without notice, since
                // ReadXml ignores this result.
                return false;
            }
            // Add throws on a key already present, including one left in the dictionary before
            // reading.
            Add(key, value);
            return true;
        }

        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader) {
            reader.MoveToContent();
            // An empty dictionary is written as a self-closing element, with no end tag to read.
            if(reader.IsEmptyElement) {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            while(reader.NodeType != XmlNodeType.EndElement) {
                readItem(reader);
                // Skip moves past the whole current node, item or not, so the loop reaches the
                // parent's end tag.
                reader.Skip();
            }
            reader.ReadEndElement();
        }
        #endregion
    }

    /// <summary>
    /// This class provides method for calculating of function
    ///   Y(x) = Int[x..+inf](f(x)dx)
    /// where f(x) is step function with convex abscissas.
    /// Constructor accepts sequence of pairs of type (int width, double value),
    /// that represents steps like this:
    ///         3     5      2
    /// [-------][---------][---]
    ///     10         30    1    0
    ///  f =========          _________
    ///                 =================
    ///                                ========
    /// </summary>
    class StepFunctionIntegral {
        private readonly SegmentInfo[] segments;
        private readonly double total;

        /// <summary>
        /// Creates an instance of StepFunctionIntegral for function defined 
        /// by segments(width, value) with convex widths
        /// </summary>
        /// <param name="ranges">Sequence of segments</param>
        public StepFunctionIntegral(
                IEnumerable<Tuple<int, double>> ranges) {
            // Each segment starts where the previous one ends, the first at 0. For the summary's
            // widths 3, 5, 2 and values 10, 30, 1, the segments end at 3, 8 and 10 with areas 30,
            // 150 and 2, so total is 182.
            var lstSegments = new List<SegmentInfo>();
            double left = 0;
            foreach(var r in ranges) {
                int width = r.Item1;
                double val = r.Item2;
                var segment = new SegmentInfo(left, width, val);
                lstSegments.Add(segment);
                left = segment.right;
            }
            this.segments = lstSegments.ToArray();
            this.total = segments.Select(si => si.area).Sum();
        }

        /// <summary>
        /// Calculates Y(x) = Int[x..+inf](f(x)dx)
        /// where this f(x) is step function defined at constructor
        /// </summary>
        /// <param name="x">argument</param>
        /// <returns>value of Int(x..inf)</returns>
        public double integralToInf(double x) {
            // Left of 0 the whole area counts; right of the last segment no segment is found, so
            // result stays 0.
            if(x <= 0) { return total; }
            double result = 0;
            bool found = false;
            foreach(var s in segments) {
                if(found) { result += s.area; continue; }

                if(!(x > s.right)) {
                    // x in [s.left..s.right]
                    double part = (s.right - x) / s.width;
                    result = s.area * part;
                    found = true;
                    continue;
                }
            }
            return result;
        }
        
        private struct SegmentInfo {
            public readonly double right;
            public readonly double width;
            public readonly double area;
            public SegmentInfo(double left, double width, double value) {
                right = left + width;
                this.width = width;
                this.area = width * value;
            }
        }
    }

    public class RegistrationStatus: 
                PropertyChangedBase, 
                IHandle<eLicenseStatus> {

        public RegistrationStatus() {
            // Registers with the event aggregator taken from IoC, so the container has to be set
            // up before this object is created.
            IoC.Get<IEventAggregator>().Subscribe(this);
        }

        public Visibility visUpgradeLicense {
            get { 
                // The result is whatever visible() returns for whether the license status differs
                // from LicensedV2.
                return (Registration.licenseStatus != 
                        eLicenseStatus.LicensedV2).visible(); 
            }
        }

        async Task IHandle<eLicenseStatus>.HandleAsync(eLicenseStatus message, CancellationToken ct) {
            // The message value is not used; raising the change makes bindings read
            // visUpgradeLicense again, which reads the current status from Registration.
            NotifyOfPropertyChange(() => this.visUpgradeLicense);
        }
    }
}
