/*
 * Holds one queued message: an id, a topic and a typed payload, none of which can change after
 * construction. The public constructor leaves the id empty. ToString uses reflection to write each
 * public property as a "Name - value" line.
 */
using System.Linq;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public class Message<T>
    {
        public Message(string topic, T payload) : this(string.Empty, topic, payload)
        {
        }

        internal Message(string id, string topic, T payload)
        {
            Id = id;
            Topic = topic;
            Payload = payload;
        }

        public string Id { get; }

        public string Topic { get; }

        public T Payload { get; }

        public override string ToString()
        {
            var properties = GetType().GetProperties();
            return string.Join("\n", properties.Select(p => $"{p.Name} - {p.GetValue(this)}"));                
        }
    }
}
