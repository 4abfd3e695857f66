/*
 * Supplies the topic handlers for a payload type and lists the known topic names.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
	public interface ITopicHandlerProvider
	{		
		IEnumerable<ITopicHandler<T>> GetTopicHandlers<T>() where T : class;

		IEnumerable<string> GetTopics();
	}
}
