/*
 * Reads and removes one queued message for a topic and target from the sensemq table, running the
 * caller's handler inside the same transaction. ProcessMessage opens a connection and a
 * transaction on each call, and ReadMessage deletes the oldest matching row and returns it
 * deserialized. Whether the handler succeeds decides if the delete is committed.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;
using Polly;
using Garvovex.ServiceUtils.MessageQueue.Postgres;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres
{
    internal class PgsqlMessageReader<T> : IMessageReader<T>
    {
        private readonly ILogger _logger;
        private readonly IDbConnectionFactory _connectionFactory;
        private readonly EventSourceConfiguration _config;
        private readonly string _topic;
        private readonly string _target;

        public PgsqlMessageReader(
            IDbConnectionFactory connectionFactory,
            EventSourceConfiguration config,
            string topic,
            ILogger logger)
        {
            _connectionFactory = connectionFactory;
            _config = config;
            _topic = topic;
            _logger = logger;
            // The target is copied once, so each reader only sees rows addressed to the configured
            // target.
            _target = _config.Target;
        }

        public async Task<Message<T>> ProcessMessage(Func<Message<T>, Task> handler, CancellationToken token)
        {
            using var connection = await _connectionFactory.ConnectAsync(_config.Postgres, token);
            
            using var transaction = connection.BeginTransaction();
                var message = await ReadMessage(connection, token);

                if (message != null)
                {
                    // If the handler throws, the transaction is disposed without a commit and
                    // rolled back, so the row returns to the table for a later read.
                    await handler(message);
                    await transaction.CommitAsync(token);

                    return message;
                }

            // A payload that could not be read (logged by ReadMessage) is deleted too, or it would stay first in line.
            await transaction.CommitAsync(token);
            return null;
        }

        private async Task<Message<T>> ReadMessage(NpgsqlConnection connection, CancellationToken token)
        {
            using var command = connection.CreateCommand();
                // SKIP LOCKED lets concurrent readers each take a different row instead of
                // waiting. ORDER BY createddate with LIMIT 1 picks the oldest row, and RETURNING
                // hands back the deleted row.
                command.CommandText = @"DELETE FROM sensemq
                                        WHERE id = (
                                            SELECT id
                                            FROM sensemq
                                            WHERE topic = :topic AND target = :target
                                            ORDER BY createddate
                                            FOR UPDATE SKIP LOCKED
                                            LIMIT 1)
                                        RETURNING *;";

                command.Parameters.Add("topic", NpgsqlDbType.Text).Value = _topic;
                command.Parameters.Add("target", NpgsqlDbType.Text).Value = _target;

            // This reader is disposed when ReadMessage returns, before the handler runs on the
            // same connection.
            using var reader = await command.ExecuteReaderAsync(token);

            if (await reader.ReadAsync(token))
            {
                var id = reader["id"].ToString();
                var payload = reader["data"].ToString();

                try
                {
                    var deserialized = JsonConvert.DeserializeObject<T>(payload);
                    return new Message<T>(id, _topic, deserialized);
                }
                catch (JsonException ex)
                {
                    // A JSON error is logged with the raw payload and yields null, which
                    // ProcessMessage treats like an empty queue.
                    _logger.LogError(ex, "Failed to deserialize message payload '{payload}' with topic '{topic}' to type '{type}'", payload, _topic, typeof(T));
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Connections live only within each ProcessMessage call, so there is nothing here to
        /// release.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
