/*
 * Attaches cookies to a handler, all under one URL. The handler is returned unchanged when there
 * are no cookies or the URL is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Configuration;

namespace Garvovex.ServiceUtils.Http.Extensions;

public static class HttpClientHandlerCookiesExtensions
{
	public static HttpClientHandler AddCookies(
		this HttpClientHandler handler,
		ICollection<Cookie>? cookies,
		string? url)
	{
		if (cookies == null || !cookies.Any() || String.IsNullOrWhiteSpace(url))
		{
			return handler;
		}
		
		var cookieContainer = new CookieContainer(cookies.Count);
		// Every cookie is added under this one URI. A relative or malformed URL throws here.
		var uri = new Uri(url);
		foreach ( var cookie in cookies)
		{
			cookieContainer.Add(uri, cookie);
		}
		handler.UseCookies = true;
		handler.CookieContainer = cookieContainer;

		return handler;
	}
}
