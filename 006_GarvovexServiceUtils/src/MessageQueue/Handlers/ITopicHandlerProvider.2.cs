/*
 * Looks up topic handlers for an event type T and lists the topic names the provider knows about.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
    public interface ITopicHandlerProvider
    {
        IEnumerable<ITopicHandler<T>> GetTopicHandlers<T>() where T : class;

        IEnumerable<string> GetTopics();
    }
}
