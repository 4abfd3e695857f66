/*
 * Disposable consumer that runs under a cancellation token, can be signalled, and removes handlers
 * by subscription token.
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
