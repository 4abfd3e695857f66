/*
 * Builds a consumer for one topic backed by a PostgreSQL message reader, taking timeout,
 * parallelism and retry limits from the event source configuration.
 */
using System;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue.Handlers;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres;

internal class PgsqlConsumerFactory(
    IDbConnectionFactory dbConnectionFactory,
    EventSourceConfiguration config, ILoggerFactory loggerFactory) : IConsumerFactory {
    public MessageConsumer<T> Create<T>(string topic) {
        ILogger<MessageConsumer<T>> logger = loggerFactory.CreateLogger<MessageConsumer<T>>();
        PgsqlMessageReader<T> reader = new(dbConnectionFactory, config, topic, logger);
        FailureHandler failureHandler = new(config.RetryPolicy.MaxRetries);
        // NotificationTimeout is read as seconds: 30 gives a 30-second wait when no signal
        // arrives.
        return new MessageConsumer<T>(reader, topic, TimeSpan.FromSeconds(config.NotificationTimeout),
            config.MaxParallelMessagesProcessingPerTopic, logger, failureHandler);
    }
}
