/*
 * XmlDictionaryBase builds an IXmlDictionary from the strings a subclass supplies and answers
 * lookups by string or by number. XmlSerializerEx wraps an XmlSerializer, writing tab-indented XML
 * and reading from a stream or from a file path.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Xml.XPath;


namespace DallaNo
{
	abstract class XmlDictionaryBase : System.Xml.IXmlDictionary
	{
		/// <summary>
		/// Calls the abstract getEntries from the base constructor, before any subclass constructor
		/// body runs, so getEntries must not depend on state that a subclass constructor sets. The
		/// two dictionaries already exist here because field initializers run first.
		/// </summary>
		public XmlDictionaryBase() : base()
		{
			foreach( var val in getEntries() )
				Add(val);
		}

		void Add(string val)
		{
			if( keys.ContainsKey(val) )
				return;
			// Keys start at 1 and follow insertion order: entries "a", "b", "a" give a=1 and b=2,
			// and the repeat is ignored.
			int i = values.Count + 1;
			values.Add(i, val);
			keys.Add(val, i);
		}

		protected abstract string[] getEntries();

		Dictionary<int, string> values = new Dictionary<int, string>();
		Dictionary<string, int> keys = new Dictionary<string, int>();

		#region IXmlDictionary Members
		bool System.Xml.IXmlDictionary.TryLookup(System.Xml.XmlDictionaryString value, out System.Xml.XmlDictionaryString result)
		{
			// A string that already belongs to this dictionary is returned as is; a string from
			// another dictionary is matched by its text.
			if( object.ReferenceEquals(value.Dictionary, this) )
			{
				result = value;
				return true;
			}
			return this.TryLookup(value.Value, out result);
		}
		bool System.Xml.IXmlDictionary.TryLookup(int key, out System.Xml.XmlDictionaryString result)
		{
			string val;
			if( !this.values.TryGetValue(key, out val) )
			{
				result = null;
				return false;
			}
			result = new System.Xml.XmlDictionaryString(this, val, key);
			return true;
		}
		#endregion

		public bool TryLookup(string value, out System.Xml.XmlDictionaryString result)
		{
			int key;
			if( !this.keys.TryGetValue(value, out key) )
			{
				result = null;
				return false;
			}
			result = new System.Xml.XmlDictionaryString(this, value, key);
			return true;
		}
	}

	class XmlSerializerEx
	{
		readonly XmlSerializer serializer;

		public XmlSerializerEx(Type tp)
		{
			this.serializer = new XmlSerializer(tp);
		}

		public object Deserialize(System.IO.Stream stm)
		{
			return this.serializer.Deserialize(stm);
		}
		public void Serialize(System.IO.Stream stm, object obj)
		{
			// The writer is disposed before stm.Flush, so all buffered XML reaches stm. The stream
			// itself stays open for the caller, because CloseOutput defaults to false.
			var ws = new System.Xml.XmlWriterSettings();
			ws.IndentChars = "\t";
			ws.Indent = true;
			using( var sw = System.Xml.XmlWriter.Create(stm, ws) )
			{
				this.serializer.Serialize(sw, obj);
				sw.Flush();
			}
			stm.Flush();
		}

		public object Deserialize(string path)
		{
			// The file is opened read-only and closed once deserialization ends, whether it
			// succeeds or throws.
			using( var stm = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read) )
				return this.serializer.Deserialize(stm);
		}
	}
}
