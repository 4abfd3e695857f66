/*
 * Routes topic notifications to per-topic consumers. Subscribe creates one consumer per topic
 * through the factory and starts its loop on the shared token. Later subscriptions with the same
 * payload type add handlers to that consumer, and the last Unsubscribe disposes it. Start launches
 * Listen, which signals the matching consumer for each notified topic, and reruns the consumers
 * whose loops Stop ended. Every compound change to _consumers happens under a lock on the
 * dictionary itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.MessageQueue;

public class MessageQueue : IMessageQueue {
    private readonly ILogger<MessageQueue> _logger;
    private readonly IEventListener _listener;
    private readonly IConsumerFactory _consumerFactory;
    /// <summary>
    /// The dictionary also serves as the lock object, so each lookup-then-add and
    /// remove-then-dispose step is atomic with respect to Listen's signalling.
    /// </summary>
    private readonly IDictionary<string, IMessageConsumer> _consumers = new ConcurrentDictionary<string, IMessageConsumer>();
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Consumers whose loops Stop cancelled; Start reruns those still registered and then clears
    /// this list.
    /// </summary>
    private readonly List<IMessageConsumer> _stoppedConsumers = new();
    private bool _started;
    private bool _disposed;

    public MessageQueue(ILogger<MessageQueue> logger, IEventListener listener, IConsumerFactory consumerFactory) {
        _logger = logger;
        _listener = listener;
        _consumerFactory = consumerFactory;
    }

    public void Start() {
        ThrowIfDisposed();

        if (_started) {
            throw new InvalidOperationException($"Message queue listener already started");
        }

        _logger.LogInformation("Starting message queue listener.");
        // Listen reads _cts.Token once, so a later Stop ends this loop through the old token.
        Task.Run(Listen, _cts.Token);

        lock (_consumers) {
            foreach (IMessageConsumer consumer in _stoppedConsumers) {
                // A consumer unsubscribed after Stop has already been disposed, so only consumers
                // still registered are rerun.
                if (_consumers.Values.Contains(consumer)) {
                    consumer.Run(_cts.Token);
                }
            }
            _stoppedConsumers.Clear();
        }

        _started = true;
    }

    /// <summary>
    /// Cancels the listener and every consumer loop running on the current token. A fresh source
    /// then lets a later Start or new subscriptions get a live token. Existing consumers stay
    /// registered; their loops have ended until Start runs them again on the new token.
    /// </summary>
    public void Stop() {
        ThrowIfDisposed();

        if (!_started) {
            return;
        }

        if (!_cts.IsCancellationRequested) {
            _cts.Cancel();
        }

        _cts.Dispose();
        _cts = new CancellationTokenSource();
        lock (_consumers) {
            _stoppedConsumers.AddRange(_consumers.Values);
        }
        _started = false;
    }


    public SubscriptionToken Subscribe<T>(string topic, Func<Message<T>, Task> messageHandler) {
        ThrowIfDisposed();

        _logger.LogInformation("Adding message subscription for topic '{topic}'.", topic);
        lock (_consumers) {
            if (_consumers.TryGetValue(topic, out IMessageConsumer? consumer)) {
                // A topic holds one payload type; subscribing again with a different T throws and
                // names the type already registered.
                return consumer is MessageConsumer<T> existingConsumer
                    ? existingConsumer.AddHandler(messageHandler)
                    : throw new ArgumentException("A message handler with a different type has already been registered for this topic. " +
                                                  $"Expected type: '{consumer.GetType().GenericTypeArguments[0]}'.");
            }

            MessageConsumer<T> messageConsumer = _consumerFactory.Create<T>(topic);
            _consumers.Add(topic, messageConsumer);
            SubscriptionToken token = messageConsumer.AddHandler(messageHandler);
            // New consumers start at once, even before Start or after Stop, since _cts is then a
            // fresh uncancelled source; they still wake on each notification timeout.
            messageConsumer.Run(_cts.Token);
            return token;
        }
    }

    public void Unsubscribe(SubscriptionToken token) {
        ThrowIfDisposed();

        _logger.LogInformation("Removing message subscription for topic '{topic}'.", token.Topic);
        lock (_consumers) {
            // The indexer throws KeyNotFoundException when the topic has no consumer, for example
            // when a topic's last token is unsubscribed twice.
            IMessageConsumer consumer = _consumers[token.Topic];
            consumer.RemoveHandler(token);
            if (consumer.HandlerCount != 0) {
                return;
            }

            _consumers.Remove(token.Topic);
            consumer.Dispose();
        }
    }

    public Task PublishAsync<T>(string topic, T payload) {
        throw new NotSupportedException();
    }

    public void Dispose() {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing) {
        if (_disposed) {
            return;
        }

        if (disposing) {
            try {
                // Cancelling ends Listen and every consumer loop; failures are caught and logged
                // so the consumers are still disposed.
                _cts.Cancel();
                _cts.Dispose();
            }
            catch (Exception ex) {
                _logger.LogWarning(ex, "{name} cancellation failed", nameof(MessageQueue));
            }

            lock (_consumers) {
                foreach (IMessageConsumer consumer in _consumers.Values) {
                    consumer.Dispose();
                }
            }
        }

        _disposed = true;
    }

    private void ThrowIfDisposed() {
        if (_disposed) {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    private async Task Listen() {
        _logger.LogInformation("Started listening for message queue notifications.");
        // Captured once: after Stop replaces _cts, this loop keeps the old, cancelled token and
        // exits.
        CancellationToken token = _cts.Token;
        while (!token.IsCancellationRequested) {
            try {
                // The callback runs for each notified topic; topics with no subscriber are
                // ignored.
                await _listener.Listen(topic => {
                    lock (_consumers) {
                        if (_consumers.TryGetValue(topic, out IMessageConsumer? consumer)) {
                            _logger.LogDebug("Signaling consumer with topic {topic}.", topic);
                            consumer.Signal();
                        }
                    }
                }, token);
            }
            catch (OperationCanceledException) {
                _logger.LogInformation("Stopped listening for message queue notifications.");
                break;
            }
            catch (Exception e) {
                // Task.Delay below honours the token, so a Stop during the pause ends Listen by
                // throwing out of this catch.
                _logger.LogError(e, "Error processing message queue notifications.");

                // Wait a bit before retrying to prevent endless loop.
                await Task.Delay(TimeSpan.FromSeconds(3), token);
            }
        }
    }
}
