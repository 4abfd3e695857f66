/*
 * Turns configuration objects into working parts and checks them before they are used.
 * CreateProvider validates a certificate section, waits until its files exist on disk, and then
 * builds a file-based provider. The CreateRetryPolicy overloads turn an optional retry section
 * into a Polly policy that logs each retry. When the section is missing they return a no-op policy
 * instead. The Validate overloads throw on the first bad setting and otherwise return the same
 * instance, so calls can be chained.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Polly;
using Garvovex.ServiceUtils.Http.Handlers;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Configuration;

public static class ConfigurationExtensions
{
	public static ICertificateProvider CreateProvider(
		this ICertificateConfiguration config)
	{
		// Runs first so that a null config or a blank Path throws at once, instead of waiting
		// forever for a file that has no name.
		config.Validate();

		var logger = LoggingProvider.CreateLogger<ICertificateConfiguration>();
		logger.LogInformation( "Getting certificate: \"" + config.Path + "\"" );

		var policy = Policy.HandleResult<bool>(fileExists => fileExists == false) // Repeat if it is unavailable 
			.WaitAndRetryForever(
				( retryAttempt, context ) =>
				{
					// Attempt 1 waits 5 s and attempt 11 waits 55 s. Attempt 12 and every later
					// one wait a flat 60 s.
					return ( retryAttempt < 12 )
						? TimeSpan.FromSeconds( 5 * ( retryAttempt ) )
						: TimeSpan.FromSeconds( 60 );
				},
				( result, span, context ) =>
				{
					logger.LogWarning( $"Waiting for a certificate {context["path"]}. ({span.TotalSeconds}s)" );
				} );
		// The context carries the path so the shared warning callback can name the file it is
		// waiting for.
		Context ctx = new Context
		{
			[ "path" ] = config.Path
		};
		// The policy retries with no limit while this check returns false. Execute is synchronous,
		// so the calling thread is held here until the file appears.
		policy.Execute( ctx =>
		{
			return File.Exists( config.Path );
		}, ctx );

		var provider = new FileCertificateProvider(config.Path, config.Password);

		// The private key is optional. When it is set, the same policy waits for its file before
		// the key is attached to the provider.
		if (!string.IsNullOrWhiteSpace(config.PrivateKeyPath))
		{
			Context ctx2 = new Context
			{
				[ "path" ] = config.PrivateKeyPath
			};
			policy.Execute( ctx =>
			{
				return File.Exists(config.PrivateKeyPath);
			}, ctx2 );
			provider.SetPrivateKey(config.PrivateKeyPath);
		}

		return provider;
	}

	public static AsyncPolicy<HttpResponseMessage> CreateRetryPolicy(
		this IRetryPolicyConfiguration? config)
	{
		// A missing retry section gives a policy that runs the call once with no retries, so
		// callers can wrap their calls without checking.
		if (config == null)
		{
			return Policy.NoOpAsync<HttpResponseMessage>();
		}
		
		var logger = LoggingProvider.CreateLogger<IRetryPolicyConfiguration>();

		return ExponentialBackOffRetryPolicy.Create(
			config.MaxRetries,
			config.RetryTimeMs,
			(response, retryCount, maxRetries, exception) =>
			{
				// Logs the status code when a response came back, otherwise the message of the
				// exception that caused the retry.
				logger.LogInformation(
					"Retry attempt: {retryCount}/{maxRetries}. Response: {result}.",
					retryCount, maxRetries, response != null ? response.StatusCode.ToString() : exception.Message );
			});
	}

	/// <summary>
	/// T1 is the result type and T2 the exception type that the retry policy handles. The extra
	/// status codes are passed on with the configured limits.
	/// </summary>
	public static AsyncPolicy<T1> CreateRetryPolicy<T1, T2>(
		this IRetryPolicyConfiguration? config,
		Func<Task>? additionalAction,
		params HttpStatusCode[] additionalCodes)
		where T1 : IRetryable
		where T2 : Exception, IRetryable
	{
		if ( config == null )
		{
			return Policy.NoOpAsync<T1>();
		}
		
		var logger = LoggingProvider.CreateLogger<IRetryPolicyConfiguration>();

		return ExponentialBackOffRetryPolicy.Create<T1, T2>(
			config.MaxRetries,
			config.RetryTimeMs,
			async (response, retryCount, maxRetries, exception) =>
			{
				logger.LogInformation(
					"Retry attempt: {retryCount}/{maxRetries}. Response: {result}.",
					retryCount, maxRetries, response != null ? response.StatusCode.ToString() : exception.Message );

				// The optional extra action is awaited after the log line each time this callback
				// runs.
				if ( additionalAction != null )
				{
					await additionalAction();
				}
			},
			additionalCodes);
	}

	public static ICertificateConfiguration Validate(this ICertificateConfiguration config)
	{
		if (config == null)
		{
			throw new ArgumentNullException(nameof(config));
		}
		if (string.IsNullOrWhiteSpace(config.Path))
		{
			throw new ArgumentException("Path to certificate must be specified", nameof(config));
		}
		return config;
	}
	
	public static IServerConfiguration Validate(this IServerConfiguration config)
	{
		if (config.Port <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(config), "Incorrect port number specified");
		}
		// The TLS section is optional and is checked only when present.
		config.Tls?.Validate();
		return config;
	}

	public static SecurityConfiguration Validate(this SecurityConfiguration config)
	{
		// With security disabled, nothing here is checked, including the certificate section.
		if (config.Enable)
		{
			if (config.ServerCertificate == null)
			{
				throw new ArgumentException("Missing server certificate section in security configuration",
					nameof(config));
			}
			config.ServerCertificate.Validate();
		}
		return config;
	}
	
	/// <summary>
	/// Checks host, port, database and username in that order and throws on the first failure.
	/// Password is not checked.
	/// </summary>
	public static PostgresConfiguration Validate(this PostgresConfiguration config)
	{
		if (config == null)
		{
			throw new ArgumentNullException(nameof(config));
		}
		if (string.IsNullOrWhiteSpace(config.Host))
		{
			throw new ArgumentException("Host must be specified", nameof(config));
		}
		if (config.Port <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(config), "Incorrect port number specified");
		}
		if (string.IsNullOrWhiteSpace(config.Database))
		{
			throw new ArgumentException("Database name must be specified", nameof(config));
		}
		if (string.IsNullOrWhiteSpace(config.Username))
		{
			throw new ArgumentException("Username name must be specified", nameof(config));
		}
		return config;
	}
}
