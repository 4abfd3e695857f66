/*
 * Extracts a zip archive into a folder, logging any failure before rethrowing it to the caller.
 * ExtractToDirectory throws if a file it would write already exists in the destination.
 */
using System.IO.Compression;
using System.Linq;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility
{
    public static class ZipHelper
    {
        public static void UnzipFile(string source, string destination)
        {
            try
            {
                ZipFile.ExtractToDirectory(source, destination);
            }
            catch (System.Exception e)
            {
                Logger.AppendToLog("Error when unzipping file " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Compares the content size with half the free space on the drive whose name prefixes the
        /// path, ignoring case: with 10 GB free on C:\, up to 5 GB fits under C:\temp. First throws
        /// InvalidOperationException when no drive matches, and Substring throws when the path is
        /// shorter than a drive name.
        /// </summary>
        private static bool IsContentSizeLessThanHalfAvailable(long sizeOfContent, string pathOnDisk)
        {
            return sizeOfContent <=
                   System.IO.DriveInfo.GetDrives()
                       .First(d =>
                           d.Name.Equals(pathOnDisk.Substring(0, d.Name.Length), System.StringComparison.OrdinalIgnoreCase))
                       .AvailableFreeSpace /
                   2; // Should be less than half of the available space on that drive where the content will be written
        }
    }
}
