/*
 * Wraps an injected HttpClient to call a remote REST service that manages security rules, users,
 * tags, data connections, node configuration, virtual proxies and proxy services. Every request
 * goes through HandleHttpResponse, which logs failing status codes and hands them to
 * WorkflowExceptionStrategy. Every URI carries the xrfkey parameter, copied once at construction
 * from the client's default header. Most read methods check an optional cache first and store what
 * they fetch. The create and update methods reuse those reads, merge the requested changes into
 * the fetched objects and send PUT or POST. GetDataConnections temporarily changes the user
 * header, so concurrent calls on one instance share that header state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Http;
using Garvovex.ServiceUtils.Http.Extensions;
using GaltaRen.Extensions;
using GaltaRen.Model;
using GaltaRen.Sense.Model;

namespace GaltaRen.Sense
{
    public class QrsRestClient : IQrsRestClient, IDisposable
    {
        /// <summary>
        /// Name of the query parameter that repeats the client's XrfKey header value on every
        /// request URI.
        /// </summary>
        private const string GarvovexSenseXrfParameter = "xrfkey";
        /// <summary>
        /// Header holding the user that requests are made as; GetDataConnections reads it,
        /// overwrites it and restores it.
        /// </summary>
        private const string GarvovexSenseUserHeader = "X-Garvovex-User";
        private const string GarvovexSenseXrfHeader = "X-Garvovex-XrfKey";
        /// <summary>
        /// Shared by GetTags, which fills this entry, and CreateTag, which appends new tags to the
        /// cached list under the same key.
        /// </summary>
        private const string GetTagsCacheKey = "QrsRestClient:GetTags";
        /// <summary>
        /// Holds only the xrfkey pair. Methods that build URIs either pass it as is or copy it into
        /// a new dictionary first, so extra parameters such as the user filter never leak into
        /// later requests.
        /// </summary>
        private readonly Dictionary<string, string> _defaultParameters;
        private readonly HttpClient _client;
        private readonly ILogger _logger;
        /// <summary>
        /// Used only to prefix the relative URI in the error log written by HandleHttpResponse.
        /// </summary>
        private readonly string _baseAddress;
        /// <summary>
        /// May be null, in which case GetCacheEntry always misses and AddCacheEntry does nothing,
        /// so every read goes to the server.
        /// </summary>
        private readonly ISimpleMemoryCache _cache;

        /// <summary>
        /// The client must have BaseAddress set, otherwise reading AbsoluteUri throws. Dispose
        /// disposes this client, so the instance takes ownership of it.
        /// </summary>
        public QrsRestClient(HttpClient client, ISimpleMemoryCache cache = null) 
        {
            _client = client;
            _cache = cache;

            _logger = LoggingProvider.CreateLogger<QrsRestClient>();
            _baseAddress = _client.BaseAddress.AbsoluteUri;
            // The client must already carry an X-Garvovex-XrfKey default header, matched
            // case-insensitively. If it is missing, SingleOrDefault yields a pair with a null
            // Value and First() throws, so construction fails. The same value goes out as the
            // xrfkey query parameter on every request.
            _defaultParameters = new Dictionary<string, string> {
                { GarvovexSenseXrfParameter, 
                _client.DefaultRequestHeaders.SingleOrDefault(
                    h => String.Compare(GarvovexSenseXrfHeader, h.Key, StringComparison.InvariantCultureIgnoreCase) == 0).Value.First()
                }
            };
        }

        #region IQrsRestClient Implementation

        /// <summary>
        /// Logs every header name and value at debug level before applying them, and returns this
        /// so calls can be chained. The change affects the shared client, so it applies to all
        /// later requests from this instance.
        /// </summary>
        public IQrsRestClient SetHeaders(IDictionary<string, string> headers)
        {
            foreach (var h in headers) 
            {
                _logger.LogDebug("QrsRestClient::SetHeaders Set " + h.Key + " header to " + h.Value);
            }
            _client.AddHeaders(headers);
            
            return this;
        }

        /// <summary>
        /// Not cached: each call posts the serialized request and deserializes the body. A
        /// non-success status is handed to HandleHttpResponse before the body is read.
        /// </summary>
        public async Task<SecurityRulesEvaluationResponse> EvaluateSecurityRules(SecurityRulesEvaluationRequest request)
        {
            var content = JsonConvert.SerializeObject(request);
            var uri = QueryHelper.CreateUri("systemrule/security/evaluate", _defaultParameters);

            _logger.LogDebug("QrsRestClient::EvaluateSecurityRules POST: " + uri);
            _logger.LogDebug("QrsRestClient::EvaluateSecurityRules Payload: " + content);
            using (var c = new StringContent(content, Encoding.UTF8, "application/json"))
            {
                var response = await HandleHttpResponse(() => {
                    return _client.PostAsync(uri, c);
                }, uri);

                var responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("QrsRestClient::EvaluateSecurityRules Response: " + responseContent);
                return JsonConvert.DeserializeObject<SecurityRulesEvaluationResponse>(responseContent);
            }
        }

        /// <summary>
        /// Returns true without writing when a rule with the same name, ignoring case, already has
        /// every requested tag id. Otherwise it PUTs the existing rule with the new tags appended,
        /// or POSTs the request as a new rule.
        /// </summary>
        public async Task<bool> CreateSecurityRule(SecurityRuleRequest request)
        {
            // The full rule list is fetched on every call and never cached, so the match below
            // always uses current server data.
            var uri = QueryHelper.CreateUri("systemrule/full", _defaultParameters);

            _logger.LogDebug("QrsRestClient::CreateSecurityRule GET: " + uri);
            var response = await HandleHttpResponse(() => {
                return _client.GetAsync(uri);
            }, uri);

            var responseContent = await response.Content.ReadAsStringAsync();
            _logger.LogDebug("QrsRestClient::CreateSecurityRule Response: " + responseContent);

            var rules = JsonConvert.DeserializeObject<List<SecurityRuleRequest>>(responseContent);
            // SingleOrDefault throws if the server returns more than one rule whose name matches
            // ignoring case.
            var existingRule = rules.SingleOrDefault(r => String.Compare(r.Name, request.Name, StringComparison.InvariantCultureIgnoreCase) == 0);
            var path = "systemrule/";
            if (existingRule != null)
            {
                // Example: existing tag ids {A, B} and requested {A} give an intersection of 1,
                // which equals the request's count of 1, so the method returns true. Requested {C}
                // gives 0, which is not 1, so C is appended and the rule is PUT.
                if (existingRule.Tags.Select(t => t.Id)
                    .Intersect(request.Tags.Select(t => t.Id))
                    .Count() == request.Tags.Count)
                {
                    // nothing to do - all tags exist on the security rule...
                    return true;
                }
                existingRule.Tags.AddRange(request.Tags);
                // An existing rule is updated at systemrule/{id}; a new rule is posted to
                // systemrule/ with no id.
                path += existingRule.Id.ToString();
            }

            var content = JsonConvert.SerializeObject(existingRule ?? request);
            uri = QueryHelper.CreateUri(path, _defaultParameters);
            _logger.LogDebug("QrsRestClient::CreateSecurityRule POST|PUT: " + uri);
            _logger.LogDebug("QrsRestClient::CreateSecurityRule Payload: " + content);
            using (var c = new StringContent(content, Encoding.UTF8, "application/json"))
            {
                response = await HandleHttpResponse(() => {
                    return existingRule == null ? _client.PostAsync(uri, c) : _client.PutAsync(uri, c);
                }, uri);

                responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("QrsRestClient::CreateSecurityRule Response: " + responseContent);

                // Success means 201 for a create and 200 for an update. Any other success code,
                // such as 204, yields false rather than an exception.
                return (int)response.StatusCode == (existingRule == null ? 201 : 200);
            }
        }

        /// <summary>
        /// With a user name, results are cached per user and the request is sent as that user. With
        /// a null or empty name, the request uses whatever user header the client already carries,
        /// and the result is never cached.
        /// </summary>
        public async Task<DataConnectionsResponse> GetDataConnections(string userName)
        {
            var uri = QueryHelper.CreateUri("dataconnection", _defaultParameters);

            var defaultUserName = string.Empty;
            DataConnectionsResponse connections = null;
            if (!String.IsNullOrEmpty(userName))
            {
                if (GetCacheEntry("QrsRestClient:GetDataConnections:" + userName, out connections))
                {
                    return connections;
                }
                // This reads the current user header before overwriting it, so the finally block
                // can put it back. A missing X-Garvovex-User header makes Value null and First()
                // throws here.
                var defaultUser = _client.DefaultRequestHeaders.SingleOrDefault(
                        h => String.Compare(GarvovexSenseUserHeader, h.Key, StringComparison.InvariantCultureIgnoreCase) == 0);
                // Only a non-empty previous header value is remembered, so the finally block
                // restores the header only in that case.
                if (!String.IsNullOrEmpty(defaultUser.Value.First()))
                {
                    defaultUserName = defaultUser.Value.First();
                }
                // The user header is switched before the request so the server returns connections
                // as seen by that user.
                SetHeaders(new Dictionary<string, string> {{
                    GarvovexSenseUserHeader, userName
                }});
            }

            _logger.LogDebug("QrsRestClient::GetDataConnections GET: " + uri);
            try 
            {
                var response = await HandleHttpResponse(() => {
                    return _client.GetAsync(uri);
                }, uri);

                var content = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("QrsRestClient::GetDataConnections Response: " + content);
                connections = JsonConvert.DeserializeObject<DataConnectionsResponse>(content);

                // Do not cache when not impersonating, because we want the permissions calculated by the api.
                if (String.IsNullOrEmpty(userName))
                    return connections;
                
                // The cache key includes the user name, so each impersonated user gets its own
                // cached result.
                AddCacheEntry("QrsRestClient:GetDataConnections:" + userName, connections);

                return connections;
            } finally {
                // Runs on success and on any exception from the request or deserialization, so a
                // failed call still puts the previous user header back.
                if (!String.IsNullOrEmpty(defaultUserName))
                {
                    SetHeaders(new Dictionary<string, string> {{
                        GarvovexSenseUserHeader, defaultUserName
                    }});
                }
            }

        }

        /// <summary>
        /// Cached under a single fixed key, so after the first successful fetch, later calls return
        /// the cached object until the cache drops it.
        /// </summary>
        public async Task<ServiceNodeConfigurationResponse> GetServiceNodeConfiguration()
        {
            ServiceNodeConfigurationResponse response = null;
            var cacheKey = "QrsRestClient:GetServiceNodeConfiguration";
            if (GetCacheEntry(cacheKey, out response))
            {
                return response;
            }

            var uri = QueryHelper.CreateUri("servernodeconfiguration/full", _defaultParameters);

            _logger.LogDebug("QrsRestClient::GetServiceNodeConfiguration GET: " + uri);
            var message = await HandleHttpResponse(() => {
                return _client.GetAsync(uri);
            }, uri);

            var content = await message.Content.ReadAsStringAsync();
            _logger.LogDebug("QrsRestClient::GetServiceNodeConfiguration Response: " + content);
            response = JsonConvert.DeserializeObject<ServiceNodeConfigurationResponse>(content);
            AddCacheEntry(cacheKey, response);
            return response;
        }

        /// <summary>
        /// The cache key uses the name exactly as given, while the server filter uses the parts
        /// returned by FQUserName. Two spellings of one user therefore get separate cache entries.
        /// </summary>
        public async Task<UserResponse> GetUser(string userName)
        {
            var cacheKey = "QrsRestClient:GetUser:" + userName;
            UserResponse response = null;
            if (GetCacheEntry(cacheKey, out response))
            {
                return response;
            }

            // Copies the default parameters so that adding the filter leaves the shared xrfkey
            // dictionary unchanged.
            var parameters = new Dictionary<string,string>(_defaultParameters) {
                { "filter", ToUserFilter(userName.FQUserName()) }
            };
            var uri = QueryHelper.CreateUri("user/full", parameters);

            _logger.LogDebug("QrsRestClient::GetUser GET: " + uri);
            var message = await HandleHttpResponse(() => {
                return _client.GetAsync(uri);
            }, uri);

            var content = await message.Content.ReadAsStringAsync();
            _logger.LogDebug("QrsRestClient::GetUser Response: " + content);
            response = JsonConvert.DeserializeObject<UserResponse>(content);
            AddCacheEntry(cacheKey, response);
            return response;
        }

        /// <summary>
        /// First() throws InvalidOperationException when the lookup returns no user. With several
        /// matches, only the first is used.
        /// </summary>
        public async Task<UserItem> GrantUserRole(string userName, string roleName)
        {
            var user = (await GetUser(userName)).First();
            return await GrantUserRole(user, roleName);
        }

        /// <summary>
        /// Adds the role to the given object before sending, so the caller's instance, which may be
        /// the one held by the cache, is changed even if the request later fails.
        /// </summary>
        public async Task<UserItem> GrantUserRole(UserItem user, string roleName)
        {
            // A role already present, compared ignoring case, returns the user unchanged without
            // any request.
            if (user.Roles.Any(r => String.Compare(r, roleName, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                return user;
            }
            user.Roles.Add(roleName);
            
            var content = JsonConvert.SerializeObject(user);
            using (var c = new StringContent(content, Encoding.UTF8, "application/json")) 
            {
                var parameters = new Dictionary<string,string>(_defaultParameters);
                // Sent as a PUT to user/{id}, replacing the user with the serialized object
                // including the added role.
                var uri = QueryHelper.CreateUri(String.Format("user/{0}",user.Id), parameters);

                _logger.LogDebug("QrsRestClient::GrantUserRole POST: " + uri);
                _logger.LogDebug("QrsRestClient::GrantUserRole Payload: " + content);
                var response = await HandleHttpResponse(() => {
                    return _client.PutAsync(uri, c);
                }, uri);

                var responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("QrsRestClient::GrantUserRole Response: " + responseContent);
                user = JsonConvert.DeserializeObject<UserItem>(responseContent);
                // The server's reply is checked as well: if the returned user lacks the role, the
                // call throws even though the HTTP status was successful.
                if (!user.Roles.Any(r => String.Compare(r, roleName, StringComparison.InvariantCultureIgnoreCase) == 0))
                {
                    throw new Exception("Unable to grant '" + roleName + "' to user " + user.Name);
                }
            }

            return user;
        }

        /// <summary>
        /// Tags are matched by id only. A tag already on the user returns it without a request;
        /// otherwise the tag is appended and the whole user is PUT.
        /// </summary>
        public async Task<UserItem> TagUser(UserItem user, TagItem tag)
        {
            if (user.Tags.Any(t => t.Id == tag.Id))
            {
                return user;
            }
            user.Tags.Add(tag);

            var content = JsonConvert.SerializeObject(user);
            using (var c = new StringContent(content, Encoding.UTF8, "application/json")) 
            {
                var parameters = new Dictionary<string,string>(_defaultParameters);
                var uri = QueryHelper.CreateUri(String.Format("user/{0}", user.Id), parameters);

                _logger.LogDebug("QrsRestClient::TagUser POST: " + uri);
                _logger.LogDebug("QrsRestClient::TagUser Payload: " + content);
                var response = await HandleHttpResponse(() => {
                    return _client.PutAsync(uri, c);
                }, uri);

                var responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("QrsRestClient::TagUser Response: " + responseContent);
                user = JsonConvert.DeserializeObject<UserItem>(responseContent);
                // Confirms the tag id appears in the server's returned user; otherwise throws
                // despite a successful status.
                if (!user.Tags.Any(t => t.Id == tag.Id))
                {
                    throw new Exception("Unable to tag user '" + user.Name + "' with '" + tag.Name + "' tag");
                }
            }
            return user;
        }

        /// <summary>
        /// Builds a JWT-authenticated proxy request from the prefix, certificate and node id, then
        /// delegates to the request-based overload, which creates or reuses the proxy and links it
        /// to the proxy services.
        /// </summary>
        public async Task<VirtualProxyResponse> CreateVirtualProxy(string prefix, Guid centralNode, string cert)
        {
            // Example: prefix "hub" gives the cookie header "X-Garvovex-HUB-Session". Both the prefix
            // and this header name are what CreateVirtualProxy uses to recognise an existing
            // proxy.
            var request = new VirtualProxyRequest {
                SchemaPath = "VirtualProxyConfig",
                Prefix = prefix,
                Description = prefix,
                SessionCookieHeaderName = "X-Garvovex-" + prefix.ToUpperInvariant() + "-Session",
                SessionInactivityTimeout = 30,
                AuthenticationMethod = 4, // JWT
                JwtAttributeUserDirectory = "[GARVOVEX-EXTERNAL-SERVICE]",
                JwtAttributeUserId = "name",
                JwtPublicKeyCertificate = cert,
                LoadBalancingServerNodes = new List<LoadBalancingServerNode>()
            };
            // The load-balancing list holds exactly one node, the given central node id.
            request.LoadBalancingServerNodes.Add(new LoadBalancingServerNode {
                Id = centralNode
            });

            return await CreateVirtualProxy(request);
        }

        /// <summary>
        /// Finds an existing proxy that matches both prefix and cookie header name, ignoring case,
        /// or creates one. It then makes sure every proxy service lists it, and returns the
        /// created, updated or existing proxy.
        /// </summary>
        public async Task<VirtualProxyResponse> CreateVirtualProxy(VirtualProxyRequest request)
        {
            // The proxy list may come from the cache; a proxy created below is added to it.
            var existingProxies = await GetVirtualProxies();
            // SingleOrDefault throws if more than one existing proxy matches both values.
            var requestedProxy = existingProxies.SingleOrDefault(p => 
                String.Compare(p.Prefix, request.Prefix, StringComparison.InvariantCultureIgnoreCase) == 0
                && String.Compare(p.SessionCookieHeaderName, request.SessionCookieHeaderName, StringComparison.InvariantCultureIgnoreCase) == 0);

            // Example: an existing proxy has prefix "hub" with cookie header "A", and the request
            // has prefix "HUB" with cookie header "B". No proxy matches both, but the prefix
            // matches ignoring case, so this throws.
            if (requestedProxy == null && existingProxies
                    .Any(p => String.Compare(p.Prefix, request.Prefix, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                throw new Exception("A proxy with the prefix '" + request.Prefix + "' but different session cookie header name already exists");
            }

            // The reverse conflict: the cookie header name is already used by a proxy with a
            // different prefix.
            if (requestedProxy == null && existingProxies
                .Any(p => String.Compare(p.SessionCookieHeaderName, request.SessionCookieHeaderName, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                throw new Exception("A proxy with the session cookie header name '" + request.SessionCookieHeaderName + "' but different prefix already exists");
            }

            string content = null;
            string uri = null;
            string responseContent = null;
            var parameters = new Dictionary<string,string>(_defaultParameters);
            if (requestedProxy == null)
            {
                content = JsonConvert.SerializeObject(request);
                uri = QueryHelper.CreateUri("virtualproxyconfig", parameters);
                _logger.LogDebug("QrsRestClient::CreateVirtualProxy POST: " + uri);
                _logger.LogDebug("QrsRestClient::CreateVirtualProxy Payload: " + content);
                using (var c = new StringContent(content, Encoding.UTF8, "application/json")) 
                {
                    var response = await HandleHttpResponse(() => {
                        return _client.PostAsync(uri, c);
                    }, uri);

                    responseContent = await response.Content.ReadAsStringAsync();
                    _logger.LogDebug("QrsRestClient::CreateVirtualProxy Response: " + responseContent);
                    requestedProxy = JsonConvert.DeserializeObject<VirtualProxyResponse>(responseContent);
                    // The new proxy is appended to the list from GetVirtualProxies. When that list
                    // came from the cache, later calls see the proxy without refetching.
                    existingProxies.Add(requestedProxy);
                }
            } else 
            {
                // Same rule as for security rules: the existing proxy is updated only when some
                // requested tag id is not already on it.
                if (requestedProxy.Tags.Select(t => t.Id)
                    .Intersect(request.Tags.Select(t => t.Id))
                    .Count() != request.Tags.Count)
                {
                    requestedProxy.Tags.AddRange(request.Tags);
                    content = JsonConvert.SerializeObject(requestedProxy);
                    uri = QueryHelper.CreateUri(String.Format("virtualproxyconfig/{0}", requestedProxy.Id), parameters);
                    _logger.LogDebug("QrsRestClient::CreateVirtualProxy PUT: " + uri);
                    _logger.LogDebug("QrsRestClient::CreateVirtualProxy Payload: " + content);
                    using (var c = new StringContent(content, Encoding.UTF8, "application/json")) 
                    {
                        var response = await HandleHttpResponse(() => {
                            return _client.PutAsync(uri, c);
                        }, uri);
                        
                        responseContent = await response.Content.ReadAsStringAsync();
                        _logger.LogDebug("QrsRestClient::CreateVirtualProxy Response: " + responseContent);
                        requestedProxy = JsonConvert.DeserializeObject<VirtualProxyResponse>(responseContent);
                    }
                }
            }

            // The services list may be cached; adding the proxy below changes those cached service
            // objects too.
            var proxyServices = await GetProxyServices();
            // An empty list means there is nowhere to link the proxy, so the call fails after the
            // proxy may already have been created or updated.
            if (!proxyServices.Any())
            {
                throw new Exception("Unable to retrieve any existing proxy services");
            }
            foreach (var proxyService in proxyServices)
            {
                // Services that already reference the proxy id are skipped, so repeated calls send
                // no further service updates.
                if (!proxyService.Settings.VirtualProxies.Any(p => p.Id == requestedProxy.Id))
                {
                    proxyService.Settings.VirtualProxies.Add(requestedProxy);
                    content = JsonConvert.SerializeObject(proxyService);
                    using (var c = new StringContent(content, Encoding.UTF8, "application/json")) 
                    {
                        uri = QueryHelper.CreateUri(String.Format("proxyservice/{0}", proxyService.Id), parameters);
                        _logger.LogDebug("QrsRestClient::CreateVirtualProxy POST: " + uri);
                        _logger.LogDebug("QrsRestClient::CreateVirtualProxy Payload: " + content);
                        var response = await HandleHttpResponse(() => {
                            return _client.PutAsync(uri, c);
                        }, uri);
                        
                        responseContent = await response.Content.ReadAsStringAsync();
                        _logger.LogDebug("QrsRestClient::CreateVirtualProxy Response: " + responseContent);
                        // The returned service must list the proxy id, or the call throws even
                        // though the PUT succeeded.
                        if (!JsonConvert.DeserializeObject<ProxyServiceResponse>(responseContent).Settings.VirtualProxies.Any(p => p.Id == requestedProxy.Id))
                        {
                            throw new Exception("Unable to link virtual proxy");
                        }
                    }
                }
            }
            return requestedProxy;
        }

        /// <summary>
        /// Cached under one fixed key. CreateVirtualProxy relies on getting this same list object
        /// so it can add newly created proxies to it.
        /// </summary>
        public async Task<List<VirtualProxyResponse>> GetVirtualProxies()
        {
            var cacheKey = "QrsRestClient:GetVirtualProxies";
            List<VirtualProxyResponse> proxies = null;
            if (GetCacheEntry(cacheKey, out proxies))
            {
                return proxies;
            }

            var parameters = new Dictionary<string,string>(_defaultParameters);
            var uri = QueryHelper.CreateUri("virtualproxyconfig/full", parameters);

            _logger.LogDebug("QrsRestClient::GetVirtualProxies GET: " + uri);
            var response = await HandleHttpResponse(() => {
                return _client.GetAsync(uri);
            }, uri);

            var content = await response.Content.ReadAsStringAsync();
            _logger.LogDebug("QrsRestClient::GetVirtualProxies Response: " + content);

            proxies = JsonConvert.DeserializeObject<List<VirtualProxyResponse>>(content);
            AddCacheEntry(cacheKey, proxies);

            return proxies;
        }

        /// <summary>
        /// Cached under one fixed key. CreateVirtualProxy changes the returned service objects when
        /// it links a proxy.
        /// </summary>
        public async Task<List<ProxyServiceResponse>> GetProxyServices()
        {
            var cacheKey = "QrsRestClient:GetProxyServices";
            List<ProxyServiceResponse> proxies = null;
            if (GetCacheEntry(cacheKey, out proxies))
            {
                return proxies;
            }

            var parameters = new Dictionary<string,string>(_defaultParameters);
            var uri = QueryHelper.CreateUri("proxyservice/full", parameters);

            _logger.LogDebug("QrsRestClient::GetProxyServices GET: " + uri);
            var response = await HandleHttpResponse(() => {
                return _client.GetAsync(uri);
            }, uri);

            var content = await response.Content.ReadAsStringAsync();
            _logger.LogDebug("QrsRestClient::GetProxyServices Response: " + content);

            proxies = JsonConvert.DeserializeObject<List<ProxyServiceResponse>>(content);
            AddCacheEntry(cacheKey, proxies);

            return proxies;
        }

        /// <summary>
        /// Returns the cached tag list when present. CreateTag keeps that entry current by
        /// appending new tags to it.
        /// </summary>
        public async Task<TagResponse> GetTags()
        {
            TagResponse tags = null;
            if (GetCacheEntry(GetTagsCacheKey, out tags))
            {
                return tags;
            }
            
            var parameters = new Dictionary<string,string>(_defaultParameters);
            var uri = QueryHelper.CreateUri("tag/full", parameters);

            _logger.LogDebug("QrsRestClient::GetTags GET: " + uri);
            var response = await HandleHttpResponse(() => {
                return _client.GetAsync(uri);
            }, uri);

            var content = await response.Content.ReadAsStringAsync();
            _logger.LogDebug("QrsRestClient::GetTags Response: " + content);

            tags = JsonConvert.DeserializeObject<TagResponse>(content);
            AddCacheEntry(GetTagsCacheKey, tags);

            return tags;
        }

        /// <summary>
        /// Always POSTs, without checking whether a tag with this name exists. The server's
        /// returned tag, including its assigned id, replaces the local request object.
        /// </summary>
        public async Task<TagItem> CreateTag(string name)
        {
            var request = new TagItem {
                Name = name
            };
            
            var parameters = new Dictionary<string,string>(_defaultParameters);
            var uri = QueryHelper.CreateUri("tag", parameters);
            var content = JsonConvert.SerializeObject(request);

            _logger.LogDebug("QrsRestClient::CreateTag POST: " + uri);
            _logger.LogDebug("QrsRestClient::CreateTag Payload: " + content);
            var responseContent = string.Empty;
            using (var c = new StringContent(content, Encoding.UTF8, "application/json")) 
            {
                var response = await HandleHttpResponse(() => {
                    return _client.PostAsync(uri, c);
                }, uri);

                responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("QrsRestClient::CreateTag Response: " + responseContent);

                request = JsonConvert.DeserializeObject<TagItem>(responseContent);
            }
            TagResponse tags;
            // The new tag is added only to an existing cache entry; without one, the next GetTags
            // fetches the full list from the server.
            if (GetCacheEntry(GetTagsCacheKey, out tags))
            {
                tags.Add(request);
            }
            return request;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Disposes the HttpClient passed to the constructor, so the caller must not keep using it
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            _client?.Dispose();
        }

        #endregion

        #region Helper Methods

        private void AddCacheEntry(String key, object value)
        {
            _cache?.CreateEntry(key, value);
        }

        /// <summary>
        /// Sets value to the type's default before looking it up, so callers get null for reference
        /// types on a miss or when no cache is configured.
        /// </summary>
        private bool GetCacheEntry<T>(String key, out T value)
        {
            value = default(T);
            return _cache == null ? false : _cache.TryGetValue(key, out value);
        }

        /// <summary>
        /// Index 0 is the user directory and index 1 the user id. An array with fewer than two
        /// elements throws IndexOutOfRangeException.
        /// </summary>
        private string ToUserFilter(string[] userNameParts)
        {
            if (!String.IsNullOrEmpty(userNameParts[0]) && !String.IsNullOrEmpty(userNameParts[1]))
            {
                // Example: parts ["DIR", "jo"] yield "userId eq 'jo' and userDirectory eq 'DIR'",
                // because the format string places index 1 first.
                return string.Format("userId eq '{1}' and userDirectory eq '{0}'", EscapeFilterValue(userNameParts[0]), EscapeFilterValue(userNameParts[1]));
            } 
            
            if (!string.IsNullOrEmpty(userNameParts[0]))
            {
                return String.Format("userDirectory eq '{0}'", EscapeFilterValue(userNameParts[0]));
            } 
            
            if (!string.IsNullOrEmpty(userNameParts[1]))
            {
                return string.Format("userId eq '{0}'", EscapeFilterValue(userNameParts[1]));
            }
            // When both parts are empty, the filter parameter is sent as an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Doubles single quotes so a value cannot end the quoted literal early; "o'neil" becomes
        /// "o''neil".
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Runs the request delegate and returns its response. A 400 response is logged with its
        /// body. Any non-success status not listed in ignoreExceptions is logged and passed to
        /// WorkflowExceptionStrategy.ThrowException. Listed statuses are returned to the caller
        /// unchanged.
        /// </summary>
        private async Task<HttpResponseMessage> HandleHttpResponse(Func<Task<HttpResponseMessage>> clientCall, string uri, params HttpStatusCode[] ignoreExceptions)
        {
            try
            {
                var response = await clientCall();
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // A 400 also fails the success check below, so it is logged twice: once here
                    // with the body, and once in the generic warning.
                    var content = await response.Content.ReadAsStringAsync() ?? "{}";
                    _logger.LogWarning("'{statusCode}' BadRequest returned when sending '{method}' request to '{requestUri}' : '{responseContent}'",
                            response.StatusCode,
                            response.RequestMessage.Method,
                            response.RequestMessage.RequestUri,
                            content);
                }
    
                if (!response.IsSuccessStatusCode && ! ignoreExceptions.Contains(response.StatusCode))
                {
                    _logger.LogWarning("Could not '{method}' on '{requestUri}' - Response code: '{responseCode}' Reason phrase: {reason}", 
                        response.RequestMessage.Method, response.RequestMessage.RequestUri, response.StatusCode, response.ReasonPhrase);                    
                    WorkflowExceptionStrategy.ThrowException(response);
                }

                return response;
            } catch (Exception exn)
            {
                _logger.LogError(exn, "Exception caught sending request to : '{baseAddress}{uri}' Message: {message}", _baseAddress, uri, exn.Message);
                throw;
            }
        }

        #endregion
    }
}
