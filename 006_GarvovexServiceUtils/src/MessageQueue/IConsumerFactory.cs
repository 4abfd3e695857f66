/*
 * Creates a message consumer typed to T for the given topic name.
 */
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace Garvovex.ServiceUtils.MessageQueue
{
	public interface IConsumerFactory
	{
		MessageConsumer<T> Create<T>(string topic);
	}
}
