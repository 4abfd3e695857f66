/*
 * Collects configuration steps and assembles an HttpClient from them when Build is called. Handler
 * configurators shape a single HttpClientHandler. Handler factories then wrap it in layers, and
 * client configurators adjust the finished client. Every Build call creates a fresh handler chain
 * and client and runs all steps again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http
{
    public class HttpClientBuilder
    {
        /// <summary>
        /// Steps applied to the finished HttpClient, in registration order.
        /// </summary>
        private readonly List<Func<HttpClient, HttpClient>> _configurators = new List<Func<HttpClient, HttpClient>>();
        /// <summary>
        /// Factories that each receive the chain built so far and return a handler wrapping it.
        /// </summary>
        private readonly List<Func<HttpMessageHandler, HttpMessageHandler>> _handlers = new List<Func<HttpMessageHandler, HttpMessageHandler>>();
        /// <summary>
        /// Steps applied to the innermost HttpClientHandler before any wrapping.
        /// </summary>
        private readonly List<Func<HttpClientHandler, HttpClientHandler>> _handlerConfigurators = new List<Func<HttpClientHandler, HttpClientHandler>>();

        public HttpClientBuilder AddClientConfigurator(Func<HttpClient, HttpClient> clientConfigurator)
        {
            _configurators.Add(clientConfigurator);
            return this;
        }

        public HttpClientBuilder AddHandler(Func<HttpMessageHandler, HttpMessageHandler> handler)
        {
            _handlers.Add(handler);
            return this;
        }

        public HttpClientBuilder AddHandlerConfigurator(Func<HttpClientHandler, HttpClientHandler> handlerConfigurator)
        {
            _handlerConfigurators.Add(handlerConfigurator);
            return this;
        }

        public HttpClient Build()
        {
            // When no handler steps are registered, a default HttpClient is created with no
            // explicit handler.
            var client = _handlerConfigurators.Any() || _handlers.Any()
                ? CreateClientWithHandler()
                : new HttpClient();

            // Client configurators run after the handler chain exists. Each may return a different
            // instance, and the last one returned is the result.
            foreach (var configurator in _configurators)
            {
                client = configurator(client);
            }

            return client;
        }

        private HttpClient CreateClientWithHandler()
        {
            var clientHandler = new HttpClientHandler();
            // Configurators run in registration order. Each receives the previous one's return
            // value, so one may substitute the handler.
            foreach (var handlerConfigurator in _handlerConfigurators)
            {
                clientHandler = handlerConfigurator(clientHandler);
            }

            HttpMessageHandler handler = clientHandler;
            // Later factories wrap earlier ones. AddHandler(A) then AddHandler(B) gives the chain
            // B → A → HttpClientHandler, so B sees each request first.
            foreach (var handlerFactory in _handlers)
            {
                handler = handlerFactory(handler);
            }

            return new HttpClient(handler);
        }
    }
}
