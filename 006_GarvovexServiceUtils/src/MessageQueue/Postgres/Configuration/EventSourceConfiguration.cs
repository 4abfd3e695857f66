using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration
{
    public class EventSourceConfiguration
    {
        /// <summary>
        /// Defaults: a notification timeout of 10, 3 retries 100 ms apart, and one message per
        /// topic at a time.
        /// </summary>
        public EventSourceConfiguration()
        {
            NotificationTimeout = 10;
            RetryPolicy = new RetryPolicyConfiguration { MaxRetries = 3, RetryTimeMs = 100 };
            MaxParallelMessagesProcessingPerTopic = 1;
        }
        /// <summary>
        /// How many messages of one topic are handled at the same time (the consumer's semaphore count).
        /// </summary>
        public int MaxParallelMessagesProcessingPerTopic { get; set; }
        public int NotificationTimeout { get; set; }
        /// <summary>
        /// The reader only takes rows whose target column equals this value.
        /// </summary>
        public string Target { get; set; }
        public PostgresConfiguration Postgres { get; set; }
        public RetryPolicyConfiguration RetryPolicy { get; set; }
    }
}
