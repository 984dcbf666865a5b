using System;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Server
{

    /// <summary>
    /// StringDictionary that serializes to XML as a list of Pair elements, each with Name and Value
    /// attributes.
    /// </summary>
    public class SerializableStringDictionary : StringDictionary, IXmlSerializable
    {


        public XmlSchema GetSchema()
        {
            return null;
        }


        /// <summary>
        /// Reads elements until the closing tag of the element that wraps them, whatever its name,
        /// then reads past it. Any node without a Name attribute throws FormatException, and a
        /// missing Value is stored as null.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            string wrapper_name = reader.LocalName;
            bool is_empty = reader.IsEmptyElement;
            while (!is_empty && reader.Read() &&
                (reader.NodeType != XmlNodeType.EndElement ||
                reader.LocalName != wrapper_name))
            {
                var key = reader["Name"];
                if (key == null)
                    throw new FormatException();
                var value = reader["Value"];
                this[key] = value;
            }
            reader.Read();
        }


        public void WriteXml(XmlWriter writer)
        {
            foreach (DictionaryEntry item in this)
            {
                writer.WriteStartElement("Pair");
                writer.WriteAttributeString("Name", (string)item.Key);
                writer.WriteAttributeString("Value", (string)item.Value);
                writer.WriteEndElement();
            }
        }
    }
}
