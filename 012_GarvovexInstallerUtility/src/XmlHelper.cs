/*
 * Reads an XML file into a T with XmlSerializer; FileMode.Open makes a missing file throw, and the
 * stream closes after deserializing.
 */
using Garvovex.Installer.Utility.Interfaces;
using System.IO;
using System.Xml.Serialization;

namespace Garvovex.Installer.Utility
{
    public class XmlHelper : IXmlHelper
    {
        public T LoadEntity<T>(string filePath) where T : class, new()
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open))
            {
                var xmlSerializer = new XmlSerializer(typeof (T));
                return xmlSerializer.Deserialize(fileStream) as T;
            }
        }
    }
}
