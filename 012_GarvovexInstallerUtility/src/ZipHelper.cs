/*
 * Extracts a zip archive into a folder with ZipFile.ExtractToDirectory, logging any failure and
 * rethrowing it unchanged.
 */
using Garvovex.Installer.Utility.Logging;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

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
            catch (Exception e)
            {
                Logger.AppendToLog("Error when unzipping file " + e.Message);
                throw;
            }
        }

        private static bool IsContentSizeLessThanHalfAvailable(long sizeOfContent, string pathOnDisk)
        {
            // Picks the drive whose root name prefixes the path, ignoring case, and compares the
            // size with half its free space; "C:\Temp" uses drive "C:\".
            return sizeOfContent <= DriveInfo.GetDrives()
                                        .First(d => d.Name.Equals(pathOnDisk.Substring(0, d.Name.Length),
                                            StringComparison.OrdinalIgnoreCase)).AvailableFreeSpace / 2;
        }

    }

}
