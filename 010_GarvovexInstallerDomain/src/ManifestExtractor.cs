/*
 * Unpacks the embedded manifest XML to a file, then deserializes that file into an InstallManifest
 * through the XML helper.
 */
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System;

namespace Garvovex.Installer.Domain
{
    public class ManifestExtractor : IManifestExtractor
    {
        private readonly IXmlHelper _xmlHelper;

        private readonly IEmbeddedFileHelper _embeddedFileHelper;

        public ManifestExtractor(IXmlHelper xmlHelper, IEmbeddedFileHelper embeddedFileHelper)
        {
            _xmlHelper = xmlHelper;
            _embeddedFileHelper = embeddedFileHelper;
        }

        public InstallManifest ExtractManifest()
        {
            // The literal matches FileConstants.EmbeddedInstallerManifestXml. The unpack call sits
            // outside the try, so any exception it throws reaches the caller unlogged.
            var unpackedManifestLocation = _embeddedFileHelper.UnpackEmbeddedFile("Garvovex.Installer.Manifest.xml");
            try
            {
                return _xmlHelper.LoadEntity<InstallManifest>(unpackedManifestLocation);

            }
            catch (Exception e)
            {
                // Load failures are logged and turned into null, so callers must check the result
                // for null rather than catch an exception.
                Logger.AppendToLog("Error! Exception when trying to extract manifest: " + e.Message);
                return null;
            }
        }
    }
}
