using Garvovex.ServiceUtils.Configuration;
using System.Collections.Generic;

namespace GaltaRen.Sense
{
  /// <summary>
  /// Sense on premise configuration
  /// </summary>
  public class QrsConfiguration : IQrsConfiguration
  {
    /// <summary>
    /// Constructor       
    /// </summary>
    public QrsConfiguration()
    {
      // Default of 100 seconds stays in place unless configuration binds another value over it.
      TimeOutInSeconds = 100;
    }

    /// <summary>
    /// Sense repository (QRS) connection string
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Headers for use with web proxies
    /// </summary>
    public IDictionary<string, string> Headers { get; set; }

    /// <summary>
    /// Client certificate paths used to connect to the QRS.
    /// </summary>
    public CertificateConfiguration ClientCertificate { get; set; }

    /// <summary>
    /// Root certificate path used to connect to the QRS.
    /// </summary>
    public CertificateConfiguration RootCertificate { get; set; }

    /// <summary>
    /// Callback URL to validate that the service is operational when running in QCS
    /// </summary>
    public string CallbackUrl { get; set; }

    /// <summary>
    /// Time Out value in seconds for initializing app
    /// </summary>
    public int TimeOutInSeconds { get; set; }

    /// <summary>
    /// QRS configuration for JWT
    /// </summary>
    public JwtConfiguration Jwt { get; set; }

    /// <summary>
    /// Retry policy for QRS.
    /// </summary>
    public RetryPolicyConfiguration RetryPolicy { get; set; }

    /// <summary>
    /// QRS Xref key for communication
    /// </summary>
    public string XrefValue { get; set; }
  }
}
