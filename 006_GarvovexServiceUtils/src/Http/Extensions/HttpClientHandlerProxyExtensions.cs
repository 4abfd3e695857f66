/*
 * Points an HttpClientHandler at an HTTP proxy built from configuration. The server address is
 * forced to the http scheme and given the configured port, and local addresses skip the proxy. The
 * process's default credentials are used unless a user id is set together with a plain or
 * encrypted password. A plain password takes precedence. An encrypted one is Base64-decoded,
 * decrypted with a machine-key cipher on Windows and read as text.
 */
using System;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Configuration;
using System.Runtime;
using System.Runtime.InteropServices;
using Garvovex.ServiceUtils.Security.Cryptography;
using System.Text;
using System.Security.Cryptography;

namespace Garvovex.ServiceUtils.Http.Extensions;

public static class HttpClientHandlerProxyExtensions
{
	/// <summary>
	/// A single logger, shared by every call.
	/// </summary>
	private static readonly ILogger _logger = LoggingProvider.CreateLogger<HttpClientHandler>();
	
	public static HttpClientHandler ConfigureProxy(
		this HttpClientHandler handler,
		ProxyConfiguration proxyConfiguration)
	{
		// A missing section or a blank server leaves the handler untouched, so callers can apply
		// this without checking first.
		if ( proxyConfiguration == null || string.IsNullOrWhiteSpace( proxyConfiguration.Server ))
		{
			_logger.LogDebug( "No proxy configured." );
			return handler;
		}

		var uriBuilder = new UriBuilder( proxyConfiguration.Server );
		if ( uriBuilder.Scheme != "http" )
		{
			_logger.LogWarning("Proxy scheme will be changed to http.");
			uriBuilder.Scheme = "http";
		}
		// The configured port always replaces any port given in the server string.
		uriBuilder.Port = proxyConfiguration.Port;

		handler.UseProxy = true;
		var proxy = new WebProxy( uriBuilder.Uri, BypassOnLocal:true );
		handler.Proxy = proxy;
		handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
		
		if (IsNetworkCredentialsRequired(proxyConfiguration.UserId, proxyConfiguration.Password))
		{
			SetNetworkCredentials(handler, proxyConfiguration.UserId, proxyConfiguration.Password);
		}
		else if (IsNetworkCredentialsRequired(proxyConfiguration.UserId, proxyConfiguration.EncryptedPassword))
		{
			string? decryptedPassword = GetPassword(proxyConfiguration.EncryptedPassword);
			SetNetworkCredentials(handler, proxyConfiguration.UserId, decryptedPassword);
		}

		_logger.LogDebug( "The following proxy will be used: {proxy}", uriBuilder.ToString() );
		
		return handler;
	}

	private static void SetNetworkCredentials(HttpClientHandler handler, string userId, string password)
	{
		// We assume that Proxy details may use NTLM authentication from calling service (hence no need to update the header explicitly).
		var credentials = new NetworkCredential(userId, password);
		// The credentials go to the proxy only, never to the target server.
		handler.Proxy.Credentials = credentials;
		handler.DefaultProxyCredentials = credentials;
	}

	/// <summary>
	/// Returns true only when both values contain at least one non-whitespace character.
	/// </summary>
	private static bool IsNetworkCredentialsRequired(string userId, string password)
	{
		return (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(password) 
				&& !string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(password));
	}
	
	private static string GetPassword(string? password)
	{
		// The cipher exists only on Windows. Elsewhere, and whenever decoding or decryption
		// throws, the result is an empty string.
		if (_cipher != null)
		{
			try
			{
				byte[] encryptedPassword = Convert.FromBase64String(password);
				byte[] decryptedPassword = _cipher?.Decrypt(encryptedPassword) ?? encryptedPassword;
				// The decrypted bytes are read as UTF-16 little-endian text.
				return Encoding.Unicode.GetString(decryptedPassword);
			}
			catch (CryptographicException ex)
			{
				_logger.LogError("Password decryption failed: {message}", ex.Message);
			}
			catch (Exception ex)
			{
				_logger.LogError("Password decryption failed: {message}", ex.Message);
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Created once, when the class is initialized, and null on platforms other than Windows.
	/// </summary>
	private static readonly ISimpleDataCipher? _cipher = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new MachineKeyDataCipher() : null;
}
