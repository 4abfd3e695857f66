/*
 * Listens asynchronously with cancellation, handing received strings to the supplied callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public interface IEventListener
    {
        Task Listen(Action<string> handler, CancellationToken token);
    }
}
