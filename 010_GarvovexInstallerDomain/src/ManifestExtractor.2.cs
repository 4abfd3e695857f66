/*
 * Reads the embedded manifest XML into an InstallManifest. Extraction runs outside the try, so
 * only a load failure is turned into a null result and an extraction exception still propagates.
 */
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Domain
{
    public class ManifestExtractor : IManifestExtractor
    {
        private IXmlHelper _xmlHelper;
        private IEmbeddedFileHelper _embeddedFileHelper;

        public ManifestExtractor(IXmlHelper xmlHelper, IEmbeddedFileHelper embeddedFileHelper)
        {
            _xmlHelper = xmlHelper;
            _embeddedFileHelper = embeddedFileHelper;
        }

        /// <summary>
        /// Callers must handle null, which means the extracted XML could not be loaded as a
        /// manifest.
        /// </summary>
        public InstallManifest ExtractManifest()
        {
            var unpackLocation = _embeddedFileHelper.UnpackEmbeddedFile("Garvovex.Installer.Manifest.xml");
            try
            {
                var result = _xmlHelper.LoadEntity<InstallManifest>(unpackLocation);
                return result;
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
