using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Persistence.Pgsql;

public partial class DbConnectionFactory {
    /// <summary>
    /// A validator pinned to the configured root certificate of the PostgreSQL server, or null when
    /// none is configured. The root's provider is shared through the certificate provider service.
    /// </summary>
    private ICertificateValidator? GetCertificateValidator() {
        CertificateConfiguration? root = _configuration?.Security?.RootCertificate;
        if (root == null || string.IsNullOrWhiteSpace(root.Path)) {
            return null;
        }

        ICertificateProvider provider = _certificateProvider != null
            ? _certificateProvider.GetOrCreate(root.Path, root.CreateProvider)
            : root.CreateProvider();
        return new PinnedCertificateValidator(provider);
    }
}
