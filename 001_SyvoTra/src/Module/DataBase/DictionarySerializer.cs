/*
 * Saves a dictionary to an XML file and loads it back, writing each pair as an Item element with
 * key and value attributes under a Dictionary root. Each instance builds one XmlSerializer for
 * Item[] and uses it in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using SyvoTra.Module.DataBase;
namespace SyvoTra.Module.DataBase
{
    public class DictionarySerializer<TKey, TValue>
    {
        XmlSerializer _serializer = new XmlSerializer(typeof(Item[]),
                                                      new XmlRootAttribute("Dictionary"));

        /// <summary>
        /// A missing file throws from the FileStream constructor, outside the try. Malformed XML,
        /// or duplicate keys that make ToDictionary throw, return null instead.
        /// </summary>
        public Dictionary<TKey, TValue> Deserialize(String filename)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            using (XmlReader reader = XmlReader.Create(fs))
            {
                try
                {
                    return ((Item[])_serializer.Deserialize(reader))
                                      .ToDictionary(p => p.Key, p => p.Value);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// StreamWriter overwrites any existing file, so the file holds only the current
        /// dictionary.
        /// </summary>
        public void Serialize(String filename, Dictionary<TKey, TValue> dictionary)
        {
            using (StreamWriter writer = new StreamWriter(filename))
            {
                _serializer.Serialize(writer,
                                      dictionary.Select(p => new Item
                                      {
                                          Key = p.Key,
                                          Value = p.Value
                                      })
                                                .ToArray());
            }
        }

        /// <summary>
        /// Key and Value are written as XML attributes, so both type arguments must be types that
        /// XmlSerializer can render as an attribute.
        /// </summary>
        [XmlType(TypeName = "Item")]
        public class Item
        {
            [XmlAttribute("key")]
            public TKey Key;

            [XmlAttribute("value")]
            public TValue Value;
        }
    }
}
