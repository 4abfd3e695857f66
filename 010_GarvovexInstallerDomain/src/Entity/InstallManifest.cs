/*
 * Data model for the installer manifest, holding product identity and version details plus lists
 * of file actions, services and static folders. ManifestExtractor fills it by loading the embedded
 * manifest XML. IInstaller and IInstallValidator then take it as input.
 */
using System.Collections.Generic;
using Garvovex.Installer.Actions.FileActions;

namespace Garvovex.Installer.Domain.Entity
{
    public class InstallManifest
    {
        public string Id { get; set; }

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
