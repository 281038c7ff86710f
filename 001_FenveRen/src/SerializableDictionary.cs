/*
 * A Dictionary that XmlSerializer can read and write through IXmlSerializable. Each entry is
 * stored as <i><k>key</k><v>value</v></i>, and the key and the value each go through their own
 * XmlSerializer for their type. WriteXml writes only the entries, inside an element the caller has
 * already opened. ReadXml consumes that element, including its end tag. When serialized on its
 * own, the root element is named "dictionary".
 */
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Xml;
using System.Security.Cryptography;
using System.Xml.Schema;


namespace FenveRen
{
   [System.Xml.Serialization.XmlRoot("dictionary")]
   public class SerializableDictionary<TKey,TValue> : 
      Dictionary<TKey, TValue>, IXmlSerializable 
   {

      public System.Xml.Schema.XmlSchema GetSchema()
      {
         // Returning null is the usual answer for an IXmlSerializable type that supplies no
         // schema.
         return null;
      }
      
      // Deserialize
      public void ReadXml(System.Xml.XmlReader reader)
      {
         XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
         XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

         // An empty element such as <dictionary/> has no end tag, so the method returns right
         // after reading it.
         bool wasEmpty = reader.IsEmptyElement;
         reader.Read();

         if (wasEmpty) 
            return;

         while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
         {
            reader.ReadStartElement("i");
            
            reader.ReadStartElement("k");
            TKey key = (TKey)keySerializer.Deserialize(reader);
            reader.ReadEndElement();
            
            reader.ReadStartElement("v");
            TValue value = (TValue)valueSerializer.Deserialize(reader);
            reader.ReadEndElement();
            
            // Add throws on a key that repeats in the XML, and entries read before it stay in the
            // dictionary.
            this.Add(key,value);

            reader.ReadEndElement();
            // MoveToContent skips whitespace, so the loop test sees either the next <i> or the
            // closing tag of the wrapper.
            reader.MoveToContent();
         }

         // This consumes the wrapper's end tag, leaving the reader positioned after the dictionary
         // for the caller.
         reader.ReadEndElement();
      }

      // Serialize
      public void WriteXml(System.Xml.XmlWriter writer)
      {
         XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
         XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

         // Entries come out in the order Keys yields them, and ReadXml accepts any order.
         foreach (TKey key in Keys)
         {
            writer.WriteStartElement("i");
           
            writer.WriteStartElement("k");
            keySerializer.Serialize(writer,key);
            writer.WriteEndElement();
            
            writer.WriteStartElement("v");
            TValue value = this[key];

            valueSerializer.Serialize(writer,value);

            writer.WriteEndElement();

            writer.WriteEndElement();
         }
      }

   }
}
