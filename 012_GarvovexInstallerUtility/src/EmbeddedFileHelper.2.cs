/*
 * Copies a manifest resource from the entry assembly into a new temporary file and returns that
 * file's path; the file is left on disk.
 */
using System.IO;
using System.Reflection;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    public class EmbeddedFileHelper : IEmbeddedFileHelper
    {
        // https://stackoverflow.com/questions/31814180/copying-an-embedded-resource-to-a-file
        public string UnpackEmbeddedFile(string fileName)
        {
            // GetTempFileName already creates an empty file and returns its full path, so Combine
            // yields that path unchanged and File.Create below overwrites it.
            string tempfile = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());
            // fileName must be the full manifest resource name; an unknown name gives a null
            // stream and the copy throws.
            using (Stream input = Assembly.GetEntryAssembly().GetManifestResourceStream(fileName))
            using (Stream output = File.Create(tempfile))
            {
                input.CopyTo(output);
            }
            return tempfile;
        }
    }
}
