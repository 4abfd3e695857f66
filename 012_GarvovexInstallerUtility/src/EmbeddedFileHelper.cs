/*
 * Copies a resource embedded in the entry assembly, looked up by its manifest resource name, into
 * a new temporary file and returns that file's path.
 */
using Garvovex.Installer.Utility.Interfaces;
using System.IO;
using System.Reflection;

namespace Garvovex.Installer.Utility
{
    public class EmbeddedFileHelper : IEmbeddedFileHelper
    {
        public string UnpackEmbeddedFile(string fileName)
        {
            // GetTempFileName already returns a full path, so Combine yields that path;
            // File.Create then overwrites the empty file it created.
            var outPath = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());
            using (var inputStream = Assembly.GetEntryAssembly().GetManifestResourceStream(fileName))
            {
                using (var outFile = File.Create(outPath))
                {
                    inputStream.CopyTo(outFile);
                }
            }

            return outPath;
        }
    }
}
