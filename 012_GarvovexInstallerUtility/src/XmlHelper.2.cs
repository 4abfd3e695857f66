/*
 * Deserializes an XML file into a new object of the requested type with XmlSerializer. A missing
 * file throws FileNotFoundException, and content that does not match T throws
 * InvalidOperationException.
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
            using (FileStream fs = new FileStream(filePath, FileMode.Open))
            {
                var serializer = new XmlSerializer(typeof(T));
                return serializer.Deserialize(fs) as T;
            }
        }
    }
}
