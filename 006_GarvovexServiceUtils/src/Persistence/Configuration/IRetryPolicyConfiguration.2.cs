/*
 * Retry settings: the maximum retry count and a retry time in milliseconds.
 */
namespace Garvovex.ServiceUtils.Persistence.Configuration
{
    public interface IRetryPolicyConfiguration
    {
        int MaxRetries { get; set; }
        int RetryTimeMs { get; set; }
    }
}
