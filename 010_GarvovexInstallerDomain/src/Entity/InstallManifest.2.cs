/*
 * Describes one patch product as deserialized from the embedded manifest XML: identity and version
 * strings, the file actions to apply or reverse, the services to handle, and the labelled folders
 * used to resolve paths.
 */
using System.Collections.Generic;
using Garvovex.Installer.Actions.FileActions;

namespace Garvovex.Installer.Domain.Entity
{
    public class InstallManifest
    {
        public string Id { get; set; }
        /// <summary>
        /// Passed to the Windows Installer wrapper to look up the installation directory.
        /// </summary>
        public string InstallDirReferenceCode { get; set; }
        public string ProductName { get; set; }
        public string BundleUpgradeCode { get; set; }
        public string BaselineVersion { get; set; }
        public string Version { get; set; }
        public string DisplayName { get; set; }
        public string BaselineDisplayName { get; set; }
        public string ProductBaseName { get; set; }
        public List<FileAction> FileActions { get; set; }
        public List<ServiceEntity> Services { get; set; }
        public List<StaticFolderEntity> StaticFolders { get; set; }
    }
}
