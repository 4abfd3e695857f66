namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Defines certificate constants.
    /// </summary>
    public static class X509Constants
    {
        /// <summary>
        /// Prefix for all OIDs in enterprise certificates
        /// </summary>
        public const string QvOidBase = "1.3.6.1.5.5.7.13.";

        /// <summary>
        /// Secrets key oid
        /// </summary>
        public const string SecretsKeyOid = QvOidBase + "1";

        /// <summary>
        /// Secrets algorithm oid
        /// </summary>
        public const string SecretsAlgorithmOid = QvOidBase + "2";

        /// <summary>
        /// Garvovex certificate extension applicable to
        /// all Garvovex-specific certificates.
        /// </summary>
        public const string QvCertExtensionOid = QvOidBase + "3";

        /// <summary>
        /// Old entry in the qvx509.pem certificate that
        /// identifies it as a Garvovex-specific certificate.
        /// </summary>
        public const string QvCertOldExtensionValue = "Qlikview certificate";

        /// <summary>
        /// Garvovex Service Cluster base subject, usually presented as
        /// a subject in a certificate
        /// </summary>
        public const string GarvovexServiceClusterSubject = "CN=GarvovexServiceCluster";
    }
}
