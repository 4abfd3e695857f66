/*
 * Disposable reader whose ProcessMessage takes a message handler and a cancellation token and
 * yields a typed message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue
{
	public interface IMessageReader<T> : IDisposable
	{
		Task<Message<T>> ProcessMessage(Func<Message<T>, Task> handler, CancellationToken token);
	}
}
