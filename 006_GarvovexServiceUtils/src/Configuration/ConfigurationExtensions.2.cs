/*
 * Extension methods that check configuration objects and turn them into working pieces, namely a
 * file-based certificate provider and an HTTP retry policy. Each Validate overload throws an
 * ArgumentException or one of its subclasses at the first missing or out-of-range field it finds.
 * Otherwise it returns the same instance, so calls can be chained. Server validation also
 * validates its Tls section when one is present. Security validation goes on into the server
 * certificate section. CreateProvider validates before it constructs the provider, so a blank path
 * fails before FileCertificateProvider is created.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Http.Handlers;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using Polly;

namespace Garvovex.ServiceUtils.Configuration
{
	public static class ConfigurationExtensions
	{
        /// <summary>
        /// Builds a FileCertificateProvider from the path and password and attaches a private key
        /// file only when one is configured.
        /// </summary>
        public static ICertificateProvider CreateProvider(this ICertificateConfiguration config)
		{
			config.Validate();
			var provider = new FileCertificateProvider(config.Path, config.Password);
			// The private key is optional. A null, empty or whitespace PrivateKeyPath leaves the
			// provider with only the certificate file.
			if (!string.IsNullOrWhiteSpace(config.PrivateKeyPath))
			{
				provider.SetPrivateKey(config.PrivateKeyPath);
			}
			return provider;
		}

		public static Policy<HttpResponseMessage> CreateRetryPolicy(this IRetryPolicyConfiguration config)
		{
			// A missing retry section gives a no-op policy rather than an error, so callers can
			// pass absent configuration straight through.
			if (config == null)
			{
				return Policy.NoOpAsync<HttpResponseMessage>();
			}

			var logger = LoggingProvider.CreateLogger<IRetryPolicyConfiguration>();
			// Each retry logs the attempt number out of maxRetries and either the response status
			// code or, when an exception was handled instead of a response, its message. The
			// back-off timing comes from ExponentialBackOffRetryPolicy.Create.
			return ExponentialBackOffRetryPolicy.Create(config.MaxRetries, config.RetryTimeMs, (response, retryCount, maxRetries, exception)
				=> logger.LogInformation(
					"Retry attempt: {retryCount}/{maxRetries}. Response: {result}.",
					retryCount,
					maxRetries,
					response != null ? response.StatusCode.ToString() : exception.Message));
		}

		/// <summary>
		/// Rejects a null configuration, or a Path that is empty or only whitespace. Password and
		/// PrivateKeyPath are not checked.
		/// </summary>
		public static ICertificateConfiguration Validate(this ICertificateConfiguration config)
		{
			if (config == null)
			{
				throw new ArgumentNullException(nameof(config));
			}

			if (string.IsNullOrWhiteSpace(config.Path))
			{
				throw new ArgumentException($"Path to certificate must be specified", nameof(config));
			}
			return config;
		}

		/// <summary>
		///     Validate the server configuration if we have all mandatory parameters set
		/// </summary>
		public static IServerConfiguration Validate(this IServerConfiguration config)
		{
			// Only zero and negative ports are rejected here. No upper bound is enforced.
			if (config.Port <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(config), "Incorrect port number specified");
			}
			// The Tls section is optional. When it is null, validation is skipped without an
			// error.
			config.Tls?.Validate();
			return config;
		}

		/// <summary>
		/// Validate the tls configuration if we have all mandatory parameters set
		/// </summary>
		public static SecurityConfiguration Validate(this SecurityConfiguration config)
		{
			// When Enable is false, the certificate section is not inspected at all and may be
			// null.
			if (config.Enable)
			{
				if (config.ServerCertificate == null)
				{
					throw new ArgumentException("Missing server certificate section in security configuration", nameof(config));
				}
				config.ServerCertificate.Validate();
			}
			return config;
		}

		/// <summary>
		///     Validate the postgres configuration if we have all mandatory parameters set
		/// </summary>
		public static PostgresConfiguration Validate(this PostgresConfiguration config)
		{
			if (config == null)
			{
				throw new ArgumentNullException(nameof(config));
			}

			if (string.IsNullOrWhiteSpace(config.Host))
			{
				throw new ArgumentException($"Host must be specified", nameof(config));
			}

			// Checks run in field order (host, port, database, username), so only the first
			// problem is reported. Password is never checked.
			if (config.Port <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(config), "Incorrect port number specified");
			}

			if (string.IsNullOrWhiteSpace(config.Database))
			{
				throw new ArgumentException($"Database name must be specified", nameof(config));
			}

			if (string.IsNullOrWhiteSpace(config.Username))
			{
				throw new ArgumentException($"Username name must be specified", nameof(config));
			}

			return config;
		}
	}
}
