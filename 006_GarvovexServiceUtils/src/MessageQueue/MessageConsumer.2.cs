/*
 * Delivers the messages of one topic to the handlers registered for it. Run starts a background
 * loop that continues until the token is cancelled. Each pass asks the reader to process one
 * message, with InvokeHandlers as its callback, and then waits on an auto-reset event for at most
 * the notification timeout. Signal sets that event. It is called from outside when a notification
 * arrives, and from inside after a message was read, so messages that follow one another are read
 * without waiting. The optional failure handler decides whether a handler error is swallowed or
 * rethrown to the reader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue.Handlers;
using Garvovex.ServiceUtils.Threading.Extensions;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public class MessageConsumer<T> : IMessageConsumer
    {
        /// <summary>
        /// Auto-reset: each Set releases one wait and then resets, so several Signal calls made
        /// before a wait count as a single wake-up.
        /// </summary>
        private readonly EventWaitHandle _event;

        private readonly ILogger _logger;

        /// <summary>
        /// Keyed by token instance. SubscriptionToken keeps reference equality, so only the exact
        /// token returned by AddHandler can remove its handler.
        /// </summary>
        private readonly IDictionary<SubscriptionToken, Func<Message<T>, Task>> _messageHandlers;

        /// <summary>
        /// May be null; then every handler error is rethrown to the reader.
        /// </summary>
        private readonly FailureHandler _failureHandler;

        private readonly TimeSpan _notificationTimeout;

        private readonly IMessageReader<T> _reader;

        private readonly string _topic;

        private bool _disposed;

        public MessageConsumer(IMessageReader<T> reader, string topic, TimeSpan notificationTimeout, ILogger logger, FailureHandler failureHandler = null)
        {
            _topic = topic;
            _reader = reader;
            _logger = logger;
            _failureHandler = failureHandler;
            _notificationTimeout = notificationTimeout;
            _messageHandlers = new ConcurrentDictionary<SubscriptionToken, Func<Message<T>, Task>>();            
            _event = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        /// <summary>
        /// Read by MessageQueue.Unsubscribe, which drops and disposes this consumer once the count
        /// reaches zero.
        /// </summary>
        public int HandlerCount => _messageHandlers.Count;

        public SubscriptionToken AddHandler(Func<Message<T>, Task> handler)
        {
            ThrowIfDisposed();
            // A new token per call keeps the keys unique, so Add never meets a duplicate, even
            // when the same delegate is added twice.
            var token = new SubscriptionToken(_topic);
            _messageHandlers.Add(token, handler);
            return token;
        }

        public void RemoveHandler(SubscriptionToken token)
        {
            ThrowIfDisposed();
            // Removing an unknown or already removed token does nothing.
            _messageHandlers.Remove(token);
        }

        public void Signal()
        {
            ThrowIfDisposed();
            _event.Set();
        }

        public void Run(CancellationToken token)
        {
            ThrowIfDisposed();
            // The loop runs in the background and Run returns at once. Cancellation is only seen
            // at the top of each pass.
            Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        ProcessMessage(token);
                        await Wait();
                    }
                }, token);
        }
        
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _event.Dispose();
                    _reader.Dispose();
                }
                _disposed = true;
            }
        }
        
        private async void ProcessMessage(CancellationToken token)
        {
            Message<T> message = null;
            try
            {
                // message stays null if the read itself throws, because it is assigned only after
                // the await completes. The logged message is then null.
                message = await _reader.ProcessMessage(InvokeHandlers, token);
                // A null result means nothing was read, so no self-signal is made and the loop
                // waits for an outside Signal or the timeout.
                if (message != null)
                {
                    Signal();
                }
            }
            catch (Exception ex)
            {                
                _logger.LogError(ex, "Error handling message '{message}' from queue with topic '{topic}'", message, _topic);
            }
        }

        private async Task Wait()
        {
            _logger.LogTrace("Waiting for new messages with topic '{topic}'.", _topic);
            await _event.WaitOneAsync(_notificationTimeout);
        }

        private async Task InvokeHandlers(Message<T> message)
        {            
            try
            {
                // ConcurrentDictionary.Values is a snapshot, so handlers added or removed during
                // dispatch do not affect this message. Handlers run one after another, and the
                // first one that throws stops the rest.
                foreach (var handler in _messageHandlers.Values)
                {
                    await handler(message);
                }
            }
            catch (Exception ex)
            {
                // Continue returning true swallows the error. False, or no failure handler at all,
                // logs the error and rethrows it, so the reader's ProcessMessage sees the failure.
                if (_failureHandler?.Continue(message.Id, ex) != true)
                {
                    _logger.LogWarning(ex, "Handler invocation failed for the message {messageId}, retrying.", message.Id);
                    throw;
                }                
            }

            // Also reached after a swallowed failure, so the failure handler is called with a null
            // exception both after success and after a failure it chose to continue past.
            _failureHandler?.Continue(message.Id, null);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }        
    }
}
