using System;
using Garvovex.ServiceUtils.Configuration;
using System.Threading.Tasks;

namespace Garvovex.ServiceUtils.MessageQueue
{
	/// <summary>
	/// Message queue provides Publish-Subscribe functionality, 
	/// that is WatershedMessageQueue producers publish individual messages on one or more topics,
	/// and the consumers created by this class receive those messages in near real-time. 
	/// </summary>
	public interface IMessageQueue : IDisposable
    {
		/// <summary>
		/// Subscribes to the given topic
		/// </summary>
		/// <typeparam name="T">Message payload type.</typeparam>
		/// <param name="topic">Name of the topic to subscribe to.</param>
		/// <param name="messageHandler">Message handler delegate.</param>
		/// <returns>Subscription token.</returns>
		SubscriptionToken Subscribe<T>(string topic, Func<Message<T>, Task> messageHandler);

		/// <summary>
		/// Unsubscribes producer by the given subscription token.
		/// </summary>
		/// <param name="token">Subscription token</param>
		void Unsubscribe(SubscriptionToken token);

		/// <summary>
		/// Publishes the given message payload to the given topic.
		/// </summary>
		/// <typeparam name="T">Message payload type</typeparam>
		/// <param name="topic">Topic to publish message to</param>
		/// <param name="payload">Message payload object</param>
        Task PublishAsync<T>(string topic, T payload);

		/// <summary>
		/// Starts message queue.
		/// </summary>
		void Start();

		/// <summary>
		/// Stops message consumers.
		/// </summary>
		void Stop();
	}
}
