/*
 * Creates a typed message consumer bound to a single topic name.
 */
namespace Garvovex.ServiceUtils.MessageQueue
{
    public interface IConsumerFactory
    {
        MessageConsumer<T> Create<T>(string topic);
    }
}
