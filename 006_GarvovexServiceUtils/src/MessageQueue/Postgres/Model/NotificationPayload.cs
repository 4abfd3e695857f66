/*
 * JSON shape of a messageadded notification, read by the notification listener.
 */
namespace Garvovex.ServiceUtils.MessageQueue.Postgres.Model
{
    internal class NotificationPayload
    {
        public string Target { get; set; }
        public string Topic { get; set; }
    }
}
