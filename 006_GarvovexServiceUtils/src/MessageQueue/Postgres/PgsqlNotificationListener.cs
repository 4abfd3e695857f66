/*
 * Listens on a dedicated Postgres connection for messageadded notifications and passes each one's
 * topic to the caller's handler. Listen subscribes to the Notification event, issues LISTEN, then
 * waits for notifications until cancelled or until the connection breaks, disposing the connection
 * on the way out.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;
using Polly;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Model;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres
{
    internal class PgsqlNotificationListener : IEventListener
    {
        private readonly ILogger<PgsqlNotificationListener> _logger;
        private readonly IDbConnectionFactory _connectionFactory;
        private readonly EventSourceConfiguration _config;

        public PgsqlNotificationListener(IDbConnectionFactory connectionFactory, EventSourceConfiguration config, ILogger<PgsqlNotificationListener> logger)
        {
            _connectionFactory = connectionFactory;
            _config = config;
            _logger = logger;
        }

        public async Task Listen(Action<string> handler, CancellationToken token)
        {
            using var connection = await _connectionFactory.ConnectAsync(_config.Postgres, token);
            {
                // Attached before LISTEN runs, so no notification can arrive without a handler.
                connection.Notification += (s, e) => {

                    var notification = JsonConvert.DeserializeObject<NotificationPayload>(e.Payload);

                    _logger.LogDebug("Got message queue notification for topic '{topic}'.", notification.Topic);

                    // Only the topic is passed on; the payload's target is not checked here.
                    handler(notification.Topic);
                };

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "LISTEN messageadded;";
                    await command.ExecuteNonQueryAsync(token);
                }

                // A broken connection ends the loop and Listen returns normally, leaving any
                // reconnect to the caller.
                while (!token.IsCancellationRequested && connection.FullState != ConnectionState.Broken)
                {
                    // Waits until a notification arrives. The Notification event is raised from
                    // within this wait, so the handler runs before the loop waits again.
                    await connection.WaitAsync(token);
                }
            }
        }
    }
}
