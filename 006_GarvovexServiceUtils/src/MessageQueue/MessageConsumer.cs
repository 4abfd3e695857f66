/*
 * Runs a background loop for one topic that has the reader fetch messages and passes each one to
 * every registered handler in turn. A semaphore caps how many reads are in flight. After starting
 * each read, the loop waits on an auto-reset event until Signal sets it or the notification
 * timeout elapses; Signal is called from outside and after any read that returns a message. When a
 * handler fails, the optional FailureHandler decides whether the failure is absorbed or rethrown
 * to the reader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue.Handlers;
using Garvovex.ServiceUtils.Threading.Extensions;

namespace Garvovex.ServiceUtils.MessageQueue;

public class MessageConsumer<T> : IMessageConsumer {
    private readonly EventWaitHandle _event;
    private readonly SemaphoreSlim _messagesProcessingSemaphore;
    private readonly ILogger _logger;
    private readonly IDictionary<SubscriptionToken, Func<Message<T>, Task>> _messageHandlers;
    private readonly FailureHandler? _failureHandler;
    private readonly TimeSpan _notificationTimeout;
    private readonly IMessageReader<T> _reader;
    private readonly string _topic;
    private bool _disposed;

    public MessageConsumer(IMessageReader<T> reader, string topic, TimeSpan notificationTimeout, int maxParallelConsumptions,
        ILogger logger, FailureHandler? failureHandler = null) {
        _topic = topic;
        _reader = reader;
        _logger = logger;
        _failureHandler = failureHandler;
        _notificationTimeout = notificationTimeout;
        _messageHandlers = new ConcurrentDictionary<SubscriptionToken, Func<Message<T>, Task>>();
        // With auto-reset, each Set releases one Wait, and Sets made while nothing is waiting
        // merge into one.
        _event = new EventWaitHandle(false, EventResetMode.AutoReset);
        // SemaphoreSlim rejects a negative count; with zero, WaitAsync never completes and no
        // message is read.
        _messagesProcessingSemaphore = new SemaphoreSlim(maxParallelConsumptions);
    }

    public int HandlerCount => _messageHandlers.Count;

    public SubscriptionToken AddHandler(Func<Message<T>, Task> handler) {
        ThrowIfDisposed();
        SubscriptionToken token = new(_topic);
        // Tokens compare by reference, so each call adds a new entry; the same delegate added
        // twice runs twice per message.
        _messageHandlers.Add(token, handler);
        return token;
    }

    public void RemoveHandler(SubscriptionToken token) {
        ThrowIfDisposed();
        _messageHandlers.Remove(token);
    }

    public void Signal() {
        ThrowIfDisposed();
        _event.Set();
    }

    public void Run(CancellationToken token) {
        ThrowIfDisposed();
        Task.Run(async () => {
            while (!token.IsCancellationRequested) {
                // The slot is released in ProcessMessage's finally, so at most
                // maxParallelConsumptions reads overlap; cancellation makes WaitAsync throw, which
                // ends the loop.
                await _messagesProcessingSemaphore.WaitAsync(token);
                // This call is not awaited because ProcessMessage is async void, so the loop goes
                // straight to Wait while the read carries on.
                ProcessMessage(token);
                await Wait();
            }
        }, token);
    }

    public void Dispose() {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing) {
        if (_disposed) {
            return;
        }

        if (disposing) {
            _event.Dispose();
            _reader.Dispose();
        }

        _disposed = true;
    }

    private async void ProcessMessage(CancellationToken token) {
        Message<T>? message = null;
        try {
            message = await _reader.ProcessMessage(InvokeHandlers, token);
            if (message != null) {
                // Setting the event lets the loop start the next read without waiting out the
                // timeout.
                Signal();
            }
        }
        catch (Exception e) {
            _logger.LogError(e, "Error handling message '{message}' from queue with topic '{topic}'", message, _topic);
        }
        finally {
            _messagesProcessingSemaphore.Release();
        }
    }

    private async Task Wait() {
        _logger.LogTrace("Waiting for new messages with topic '{topic}'.", _topic);
        await _event.WaitOneAsync(_notificationTimeout);
    }

    private async Task InvokeHandlers(Message<T> message) {
        try {
            // The loop sits inside the try, so once one handler throws, the handlers after it do
            // not run for this message.
            foreach (Func<Message<T>, Task> handler in _messageHandlers.Values) {
                await handler(message);
            }
        }
        catch (Exception ex) {
            // Without a failure handler, or when Continue returns anything but true, the exception
            // is logged and rethrown to the reader's ProcessMessage call.
            if (_failureHandler?.Continue(message.Id, ex) != true) {
                _logger.LogWarning(ex, "Handler invocation failed for the message {messageId}, retrying.", message.Id);

                throw;
            }
        }

        // Reached after success or after an absorbed failure, passing a null exception for this
        // message Id.
        _failureHandler?.Continue(message.Id, null);
    }

    private void ThrowIfDisposed() {
        if (_disposed) {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}
