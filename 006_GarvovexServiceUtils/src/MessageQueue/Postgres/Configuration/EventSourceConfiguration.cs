using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration
{
    public class EventSourceConfiguration
    {
        public EventSourceConfiguration()
        {
            NotificationTimeout = 10;
            RetryPolicy = new RetryPolicyConfiguration { MaxRetries = 3, RetryTimeMs = 100 };
        }
        public int NotificationTimeout { get; set; }
        public string Target { get; set; }
        public PostgresConfiguration Postgres { get; set; }
        public RetryPolicyConfiguration RetryPolicy { get; set; }
    }
}
