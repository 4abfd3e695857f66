/*
 * Holds one installer file: its path, name, size and MD5 checksum, values copied from its Windows
 * version resource, and a bundle upgrade code. FileOperationManger.CreateInstallationFile fills
 * all of these except Filename.
 */
namespace Garvovex.Installer.Utility.FileSystem
{
    public class InstallationFile
    {
        public string Path { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Uppercase hex MD5 of the contents, 32 characters.
        /// </summary>
        public string Checksum { get; set; }
        public long Size { get; set; }
        public string FileVersion { get; set; }

        // File information
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string Copyright { get; set; }
        public string CompanyName { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Not set by CreateInstallationFile; Name holds the file's name instead.
        /// </summary>
        public string Filename { get; set; }
        public string Publisher { get; set; }
        public string Language { get; set; }
        public string FileDescription { get; set; }
        public string BundleUpgradeCode { get; set; }
    }
}
