/*
 * An event handler that also reports the topic name it serves.
 */
namespace Garvovex.ServiceUtils.MessageQueue.Handlers
{
	public interface ITopicHandler<in T> : IEventHandler<T> where T : class
	{
		string Topic { get; }
	}
}
