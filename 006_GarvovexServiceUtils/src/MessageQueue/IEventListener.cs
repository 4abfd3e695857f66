/*
 * Asynchronous listener that passes received strings to a callback and stops through a
 * cancellation token.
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
