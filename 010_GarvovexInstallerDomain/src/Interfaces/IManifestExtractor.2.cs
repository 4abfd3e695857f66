/*
 * Supplies an install manifest; implementations decide where it comes from.
 */
namespace Garvovex.Installer.Domain.Interfaces
{
    using Garvovex.Installer.Domain.Entity;

    public interface IManifestExtractor
    {
        InstallManifest ExtractManifest();
    }
}
