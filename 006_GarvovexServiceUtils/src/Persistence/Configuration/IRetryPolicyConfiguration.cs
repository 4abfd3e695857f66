namespace Garvovex.ServiceUtils.Persistence.Configuration
{
    /// <summary>
    /// RetryTimeMs is in milliseconds; for example, 1000 is one second between tries.
    /// </summary>
    public interface IRetryPolicyConfiguration
    {
        int MaxRetries { get; set; }

        int RetryTimeMs { get; set; }
    }

    /// <summary>
    /// Retry settings meant for one service (a marker, so each service can be handed its own).
    /// </summary>
    public interface IRetryPolicyConfiguration<TService> : IRetryPolicyConfiguration
    {
    }

}
