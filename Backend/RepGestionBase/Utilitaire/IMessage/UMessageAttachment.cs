using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Serialization;

namespace RepGestionBase.Utilitaire.IMessage
{
    /// <summary>
    /// A file a message carries: where its data is, the name and type it is delivered under, and
    /// whether the data file is deleted once handed over.
    /// </summary>
    public class UMessageAttachment
    {
        private static readonly string[] _Compressed = { ".zip", ".gz", ".7z", ".rar" };

        public string Name { get; set; }

        public string ContentType { get; set; }

        public string DataFilename { get; set; }

        public bool DeleteAfterSent { get; set; }

        /// <summary>
        /// The name may give way to the one the message's template sets.
        /// </summary>
        public bool AutoName { get; set; }

        /// <summary>
        /// Zipping it would gain nothing when it is compressed already.
        /// </summary>
        [XmlIgnore]
        public bool IsZippable => !_Compressed.Any(e => Name.EndsWith(e, StringComparison.OrdinalIgnoreCase));

        /// <param name="contentType">null to find it from the name</param>
        public static UMessageAttachment CreateFromFile(string path, string name, string contentType, bool deleteAfterSent)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(LoadResources.LoadPack.StringFormat("Pièce jointe introuvable : {0}", path), path);
            var attachment = new UMessageAttachment() { DataFilename = path, Name = name, DeleteAfterSent = deleteAfterSent };
            attachment.ContentType = contentType ?? attachment.AutodetectContentType();
            return attachment;
        }

        public string AutodetectContentType()
        {
            return MimeMapping.GetMimeMapping(Name);
        }

        public UMessageAttachment Clone()
        {
            return (UMessageAttachment)MemberwiseClone();
        }
    }
}
