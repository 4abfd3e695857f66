/*
 * Routes topic notifications to one MessageConsumer per topic. Subscribe creates a topic's
 * consumer through the factory when its first handler arrives and runs it at once with the current
 * cancellation token. Start launches a background Listen loop. Each topic name the listener
 * reports is turned into a Signal on that topic's consumer. Stop cancels the token, swaps in a new
 * token source and records every consumer; a later Start reruns those that are still registered.
 * All reads and writes of the consumer map happen under a lock on that map, including the
 * notification callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public class MessageQueue : IMessageQueue
    {
        private readonly ILogger<MessageQueue> _logger;
        private readonly IEventListener _listener;
        private readonly IConsumerFactory _consumerFactory;
        /// <summary>
        /// One consumer per topic. The dictionary also serves as the lock object for every change
        /// to the consumer set.
        /// </summary>
        private readonly IDictionary<string, IMessageConsumer> _consumers = new ConcurrentDictionary<string, IMessageConsumer>();

        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Filled by Stop and drained by Start.
        /// </summary>
        private readonly List<IMessageConsumer> _stoppedConsumers = new List<IMessageConsumer>();
        private bool _started;
        private bool _disposed;

        public MessageQueue(ILogger<MessageQueue> logger, IEventListener listener, IConsumerFactory consumerFactory)
        {
            _logger = logger;
            _listener = listener;
            _consumerFactory = consumerFactory;
        }

        public void Start()
        {
            ThrowIfDisposed();
            // Calling Start twice without a Stop in between throws.
            if (_started)
            {
                throw new InvalidOperationException("Message queue listener already started");
            }
            _logger.LogInformation("Starting message queue listener.");
            
            // Listen reads _cts.Token itself, so after a Stop and Start it listens with the new
            // token source.
            Task.Run(Listen, _cts.Token);

            lock (_consumers)
            {
                foreach (var consumer in _stoppedConsumers)
                {
                    // Consumers unsubscribed while stopped were removed and disposed. Skipping
                    // them avoids Run throwing ObjectDisposedException.
                    if (_consumers.Values.Contains(consumer))
                    {
                        consumer.Run(_cts.Token);
                    }
                }
                _stoppedConsumers.Clear();
            }

            _started = true;
        }

        public void Stop()
        {
            ThrowIfDisposed();
            if (!_started)
            {
                // Stop on a queue that isn't started does nothing.
                return;
            }
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();                
            }
            _cts.Dispose();
            // A fresh token source lets Start be called again. Consumers already running keep the
            // old token, which has been cancelled, until Start runs them again with the new token.
            _cts = new CancellationTokenSource();
            lock (_consumers)
            {
                // Running consumers end their loops once they see the cancelled token. They are
                // recorded here so Start can run them again with the new token.
                _stoppedConsumers.AddRange(_consumers.Values);
            }
            _started = false;
        }

        public SubscriptionToken Subscribe<T>(string topic, Func<Message<T>, Task> messageHandler)
        {
            ThrowIfDisposed();
            _logger.LogInformation("Adding message subscription for topic '{topic}'.", topic);
            lock (_consumers)
            {
                // A second handler for a topic reuses its consumer, but the payload type must
                // match. Example: "orders" first subscribed as Message<int>, then as
                // Message<string>, throws ArgumentException naming System.Int32.
                if (_consumers.TryGetValue(topic, out var existing))
                {
                    if (existing is MessageConsumer<T> existingOfT)
                    {
                        return existingOfT.AddHandler(messageHandler);
                    }
                    throw new ArgumentException(
                        $"A message handler with a different type has already been registered for this topic. Expected type: '{existing.GetType().GenericTypeArguments[0]}'.");
                }
                var consumer = _consumerFactory.Create<T>(topic);
                _consumers.Add(topic, consumer);
                var token = consumer.AddHandler(messageHandler);
                // The new consumer runs at once with the current token, whether or not Start has
                // been called.
                consumer.Run(_cts.Token);

                return token;
            }
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            ThrowIfDisposed();
            _logger.LogInformation("Removing message subscription for topic '{topic}'.", token.Topic);
            lock (_consumers)
            {
                // The indexer throws KeyNotFoundException when the topic has no consumer, for
                // example on a second Unsubscribe after a topic's last handler was removed.
                var consumer = _consumers[token.Topic];
                consumer.RemoveHandler(token);
                if (consumer.HandlerCount != 0)
                {
                    return;
                }
                // After the last handler is removed, the consumer is dropped and disposed; the
                // next Subscribe for the topic creates a new one.
                _consumers.Remove(token.Topic);
                consumer.Dispose();
            }
        }

        public Task PublishAsync<T>(string topic, T payload)
        {
            throw new NotSupportedException();
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Cancelling stops the listener and the consumer loops. A failure here is
                        // logged rather than thrown, so the consumers below are still disposed.
                        _cts.Cancel();
                        _cts.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "{name} cancellation failed", nameof(MessageQueue));
                    }
                    lock (_consumers)
                    {
                        foreach (var consumer in _consumers.Values)
                        {
                            consumer.Dispose();
                        }
                    }
                }
                _disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }


        private async Task Listen()
        {
            _logger.LogInformation("Started listening for message queue notifications.");
            // The token is captured once, so this loop answers only to the token source current
            // when it started.
            var token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The listener calls back with a topic name for each notification. Topics with
                    // no consumer are ignored.
                    await _listener.Listen(topic =>
                    {
                        lock (_consumers)
                        {
                            if (_consumers.TryGetValue(topic, out var consumer))
                            {
                                _logger.LogDebug("Signaling consumer with topic {topic}.", topic);
                                consumer.Signal();
                            }
                        }
                    }, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation through the token ends listening.
                    _logger.LogInformation("Stopped listening for message queue notifications.");
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing message queue notifications.");
                    // After any other error, waits three seconds before calling the listener
                    // again. Cancellation during this wait throws out of Listen and ends the task.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
            }
        }
    }
}
