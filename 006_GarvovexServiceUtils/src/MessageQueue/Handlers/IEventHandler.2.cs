/*
 * Asynchronous handling of one event; T is contravariant and limited to reference types.
 */
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    public interface IEventHandler<in T> where T : class
    {
        Task HandleEvent(T eventInfo);
    }
}
