/*
 * Adds REST setup to HttpClient: a base address that always ends in a slash, and default JSON,
 * gzip and en-US request headers. The HttpClientBuilder overloads only register the matching
 * HttpClient method as a client configurator.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Garvovex.ServiceUtils.Http.Extensions;

public static class HttpClientBuilderRestExtensions
{
	private const string ApplicationJson = "application/json";

	public static HttpClientBuilder SetBaseAddress(
			this HttpClientBuilder builder,
			string url)
	{
		return builder.AddClientConfigurator(client => SetBaseAddress(client, url));
	}

	public static HttpClientBuilder SetDefaultHeaders(
		this HttpClientBuilder builder)
	{
		return builder.AddClientConfigurator(client => SetDefaultHeaders(client));
	}

	public static HttpClient SetBaseAddress(
			this HttpClient client,
			string url)
	{
		client.BaseAddress = new UriBuilder(url + ( url.EndsWith("/") ? String.Empty : "/")).Uri;
		return client;
	}

	private static readonly MediaTypeWithQualityHeaderValue ApplicationJsonHeader = new MediaTypeWithQualityHeaderValue(ApplicationJson);
	private static readonly StringWithQualityHeaderValue GzipHeader = new StringWithQualityHeaderValue("gzip");
	private static readonly StringWithQualityHeaderValue DefaultLanguageHeader = new StringWithQualityHeaderValue("en-US");
	
	public static HttpClient SetDefaultHeaders(
			this HttpClient client)
	{
		client.DefaultRequestHeaders.Accept.Add(ApplicationJsonHeader);
		client.DefaultRequestHeaders.AcceptEncoding.Add(GzipHeader);
		client.DefaultRequestHeaders.AcceptLanguage.Add(DefaultLanguageHeader);
		return client;
	}
}
