/*
 * Disposable reader that passes a message to an async handler and returns that message as a task.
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
