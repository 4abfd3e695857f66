/*
 * Disposable consumer exposing its handler count, a signal, removal of handlers by subscription
 * token, and a cancellable run.
 */
using System;
using System.Threading;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public interface IMessageConsumer : IDisposable
    {
        int HandlerCount { get; }
        void Signal();
        void RemoveHandler(SubscriptionToken token);
        void Run(CancellationToken token);
    }
}
