/*
 * Retry settings: the maximum number of retries and the delay in milliseconds. The generic
 * subclass adds no members and only carries TService to match IRetryPolicyConfiguration<TService>.
 */
using Garvovex.ServiceUtils.Persistence.Configuration;

namespace Garvovex.ServiceUtils.Configuration
{
    public class RetryPolicyConfiguration: IRetryPolicyConfiguration
    {
        public int MaxRetries { get; set; }
        public int RetryTimeMs { get; set; }
    }

    public class RetryPolicyConfiguration<TService> : RetryPolicyConfiguration, IRetryPolicyConfiguration<TService>
    {
    }
}
