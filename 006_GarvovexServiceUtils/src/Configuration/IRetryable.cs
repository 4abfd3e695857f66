using System.Net;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Defines retryable behavior
    /// </summary>
    public interface IRetryable
    {
        /// <summary>
        /// Gets or sets HTTP status code
        /// </summary>
        HttpStatusCode StatusCode { get; set; }
    }
}
