/*
 * Asynchronous handler for one event; contravariant, so base-type handlers accept derived events.
 */
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    public interface IEventHandler<in T> where T:class
    {
        Task HandleEvent(T eventInfo);
    }
}
