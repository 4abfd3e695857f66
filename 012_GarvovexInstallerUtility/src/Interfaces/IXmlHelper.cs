/*
 * Loads an object of type T from an XML file.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IXmlHelper
    {
        T LoadEntity<T>(string filePath) where T : class, new();
    }
}
