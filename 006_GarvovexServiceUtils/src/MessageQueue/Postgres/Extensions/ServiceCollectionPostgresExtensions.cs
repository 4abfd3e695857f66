/*
 * Registers the Postgres message queue parts as singletons, one instance each per container. Their
 * dependencies, such as IDbConnectionFactory and EventSourceConfiguration for the listener, must
 * be registered separately.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Garvovex.ServiceUtils.MessageQueue.Postgres.Extensions
{
    public static class ServiceCollectionPostgresExtensions
    {
        public static IServiceCollection AddMessageQueue(this IServiceCollection services)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            services.AddSingleton<IConsumerFactory, PgsqlConsumerFactory>();
            services.AddSingleton<IEventListener, PgsqlNotificationListener>();
            services.AddSingleton<IMessageQueue, MessageQueue>();

            return services;
        }
    }
}
