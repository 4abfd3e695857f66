/*
 * Carries a topic and a typed payload, plus two identifiers that only the internal constructors
 * set; the public constructor leaves both empty.
 */
namespace Garvovex.ServiceUtils.MessageQueue;

public class Message<T> {
    public Message(string topic, T payload) : this(string.Empty, topic, string.Empty, payload) { }

    internal Message(string id, string topic, T payload) : this(id, topic, string.Empty, payload) { }

    internal Message(string id, string topic, string messageId, T payload) {
        Id = id;
        Topic = topic;
        Payload = payload;
        MessageId = messageId;
    }

    public string MessageId { get; }
    public string Id { get; }
    public string Topic { get; }
    public T Payload { get; }

    public override string ToString() {
        // Reflection lists every public property as one "Name - value" line, so any added property
        // shows up too.
        return string.Join("\n",
            GetType().GetProperties().Select(p => $"{p.Name} - {p.GetValue(this)}"));
    }
}
