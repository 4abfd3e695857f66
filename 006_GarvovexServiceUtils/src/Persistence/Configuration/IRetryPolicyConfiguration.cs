namespace Garvovex.ServiceUtils.Persistence.Configuration
{
    public interface IRetryPolicyConfiguration
    {
        int MaxRetries { get; set; }

        int RetryTimeMs { get; set; }
    }

}
