/*
 * Read-only file queries: existence checks, a package cache lookup by manifest id, and JSON
 * parsing.
 */
using Newtonsoft.Json.Linq;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IFileSystemManager
    {
        bool FileExists(string path);
        bool PackageCacheEntryExists(string installManifestId);
        string GetJsonValueParsed(string path, string property, string propertyName);
        JObject GetJsonObjectParsed(string path);
    }
}
