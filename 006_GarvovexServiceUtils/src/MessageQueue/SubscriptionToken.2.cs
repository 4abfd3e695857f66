/*
 * Carries a subscription's topic; tokens compare by reference.
 */
namespace Garvovex.ServiceUtils.MessageQueue
{
    public class SubscriptionToken
    {
        public SubscriptionToken(string topic) => Topic = topic;

        public string Topic { get; }
    }
}
