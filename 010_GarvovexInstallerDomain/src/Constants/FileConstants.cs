/*
 * File names for the payload zip archive and the manifest XML that ManifestExtractor unpacks.
 */
namespace Garvovex.Installer.Domain.Constants
{
    public static class FileConstants
    {
        public const string ArchiveName = "Garvovex.Installer.Payload.zip";
        public const string EmbeddedInstallerManifestXml = "Garvovex.Installer.Manifest.xml";
    }
}
