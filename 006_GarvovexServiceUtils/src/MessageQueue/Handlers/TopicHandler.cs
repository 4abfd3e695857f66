/*
 * Binds a topic name to a handler factory. Each HandleEvent asks the factory for a handler and
 * returns that handler's task unchanged, so its exceptions surface to the caller.
 */
using System;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    public class TopicHandler<T> : ITopicHandler<T> where T : class
    {
        private readonly Func<IEventHandler<T>> _handlerProvider;
        public TopicHandler(string topic, Func<IEventHandler<T>> handlerProvider)
        {
            _handlerProvider = handlerProvider;
            Topic = topic;
        }

        public string Topic { get; }

        public Task HandleEvent(T eventInfo)
        {
            return _handlerProvider().HandleEvent(eventInfo);
        }
    }
}
