/*
 * Settings bag for the QRS HTTP client, which Startup fills from the QRS configuration section.
 * TimeOutInSeconds stays 100 when the section omits it, and the nullable members may stay unset.
 */
using System.Collections.Generic;
using Garvovex.ServiceUtils.Configuration;

namespace GaltaRen.Sense
{
    public class QrsConfiguration : IQrsConfiguration
    {
        public int TimeOutInSeconds { get; set; } = 100;
        public string Url { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public CertificateConfiguration? ClientCertificate { get; set; }
        public CertificateConfiguration? RootCertificate { get; set; }
        public string? CallbackUrl { get; set; }
        public JwtConfiguration? Jwt { get; set; }
        public RetryPolicyConfiguration? RetryPolicy { get; set; }
        public string? XrefValue { get; set; }
    }
}
