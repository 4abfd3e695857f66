/*
 * Topic-based publish/subscribe queue: Subscribe returns a token that Unsubscribe takes back,
 * publishing is asynchronous, and Start and Stop switch the queue on and off.
 */
using System;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public interface IMessageQueue : IDisposable
    {
        SubscriptionToken Subscribe<T>(string topic, Func<Message<T>, Task> messageHandler);

        void Unsubscribe(SubscriptionToken token);

        Task PublishAsync<T>(string topic, T payload);

        void Start();

        void Stop();
    }
}
