/*
 * Supplies the InstallManifest; ManifestExtractor reads it from an embedded XML file.
 */
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Domain.Interfaces
{
    public interface IManifestExtractor
    {
        InstallManifest ExtractManifest();
    }
}
