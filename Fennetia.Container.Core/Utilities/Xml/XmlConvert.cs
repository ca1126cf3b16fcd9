/*
 * Reads an XML file through the long-path API and deserializes it into T with XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Experimental.IO;

namespace Fennetia.Container.Core.Utilities.Xml
{
    public static class XmlConvert
    {
        public static T DeserializeFromFile<T>(this string path)
        {
            XDocument doc;
            // DTDs are skipped and no resolver is set, so no external resources are fetched; the
            // whole document is loaded into an XDocument and the file is closed before
            // deserialization starts.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var fileStream = LongPathFile.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var xmlReader = XmlReader.Create(fileStream, readerSettings))
            {
                doc = XDocument.Load(xmlReader);
            }
            var reader = doc.CreateReader();
            var serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(reader);
        }
    }
}
