/*
 * Thin wrappers over File, Directory and Newtonsoft JObject that check files, locate a package
 * cache folder and read JSON. Both JSON readers go through ReadText, so a missing file surfaces as
 * FileNotFoundException before any parsing.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.FileSystem
{
    public class FileSystemManager : IFileSystemManager
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool PackageCacheEntryExists(string installManifestId)
        {
            // Built by concatenation: id "abc" checks "<CommonApplicationData>\Package Cache\abc".
            return Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Package Cache\" + installManifestId);
        }

        public string GetJsonValueParsed(string path, string property, string propertyName)
        {
            string contents = ReadText(path);

            JObject o = JObject.Parse(contents);

            // A missing property makes o[property] null, so the second index throws; a missing
            // propertyName yields null.
            return (string)o[property][propertyName];
        }

        public JObject GetJsonObjectParsed(string path)
        {
            string contents = ReadText(path);

            return JObject.Parse(contents);
        }

        public string ReadText(string path)
        {
            string contents;
            if (File.Exists(path))
            {
                contents = File.ReadAllText(path);
            }
            else
            {
                string errorMessage = $"Could not find the file {path}";
                throw new FileNotFoundException(errorMessage);
            }

            return contents;
        }
    }
}
