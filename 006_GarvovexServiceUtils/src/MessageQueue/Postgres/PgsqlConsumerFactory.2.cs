/*
 * Builds the Postgres-backed consumer for a topic. Each call makes a new reader, a new failure
 * handler with the configured retry limit and a new consumer, and reads the notification timeout
 * from configuration.
 */
using System;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue.Handlers;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres
{
    internal class PgsqlConsumerFactory : IConsumerFactory
    {
        private readonly EventSourceConfiguration _config;

        private readonly ILoggerFactory _loggerFactory;

        private readonly IDbConnectionFactory _dbConnectionFactory;

        public PgsqlConsumerFactory(IDbConnectionFactory dbConnectionFactory,EventSourceConfiguration config, ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _dbConnectionFactory = dbConnectionFactory;
            _config = config;
        }

        public MessageConsumer<T> Create<T>(string topic)
        {
            // The consumer and its reader share one logger created for the consumer type.
            var logger = _loggerFactory.CreateLogger<MessageConsumer<T>>();
            var reader = new PgsqlMessageReader<T>(_dbConnectionFactory, _config, topic, logger);
            var failureHandler = new FailureHandler(_config.RetryPolicy.MaxRetries);
            // NotificationTimeout is taken as seconds: a value of 30 gives a 30-second wait
            // between reads when no signal arrives.
            return new MessageConsumer<T>(reader, topic, TimeSpan.FromSeconds(_config.NotificationTimeout), logger, failureHandler);
        }
    }
}
