/*
 * Marks one handler registration; keys compare by reference, not by topic.
 */
namespace Garvovex.ServiceUtils.MessageQueue;

public class SubscriptionToken(string topic) {
    public string Topic { get; } = topic;
}
