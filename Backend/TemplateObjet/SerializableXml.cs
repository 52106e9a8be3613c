using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace TemplateObjet
{
    /// <summary>
    /// An object kept as XML. Read back through T, an object comes back as its own subclass, once
    /// that subclass is registered with AddInheritance.
    /// </summary>
    public abstract class SerializableXml<T> where T : SerializableXml<T>
    {
        private static readonly List<Type> _Inheritances = new List<Type>();
        private static XmlSerializer _Serializer;

        public static void AddInheritance(Type derived)
        {
            lock (_Inheritances)
            {
                if (!_Inheritances.Contains(derived))
                    _Inheritances.Add(derived);
                _Serializer = null;
            }
        }

        private static XmlSerializer Serializer
        {
            get
            {
                lock (_Inheritances)
                    return _Serializer ?? (_Serializer = new XmlSerializer(typeof(T), _Inheritances.ToArray()));
            }
        }

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The object the XML describes; null when it cannot be read.
        /// </summary>
        public static T LoadFromXML(string xml)
        {
            try
            {
                return LoadFromXMLWithError(xml);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The object the XML describes; throws when it cannot be read.
        /// </summary>
        public static T LoadFromXMLWithError(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)Serializer.Deserialize(reader);
        }
    }
}
