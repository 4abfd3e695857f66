/*
 * Wraps an injected HttpClient to read and change a repository service's users, tags, security
 * rules, virtual proxies, proxy services, data connections and node configuration. Each request
 * URI comes from QueryHelper.CreateUri with _defaultParameters, which carries the xrf key read in
 * the constructor. Each HTTP call runs through HandleHttpResponse, which logs failures and passes
 * non-success responses to WorkflowExceptionStrategy.ThrowException. Read methods keep their
 * results in an optional ISimpleMemoryCache, and CreateVirtualProxy and CreateTag append what they
 * create to the cached lists. Write methods first read the current state, then POST a new item or
 * PUT the changed existing item, and return early when nothing needs to change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using Garvovex.ServiceUtils.Http;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Logging;

using GaltaRen.Extensions;
using GaltaRen.Model;
using GaltaRen.Sense.Model;

namespace GaltaRen.Sense
{
   /// <summary>
   /// Dispose disposes the HttpClient passed to the constructor, so this instance owns that client
   /// and it should not be used elsewhere after disposal.
   /// </summary>
   public class QrsRestClient : IQrsRestClient, IDisposable
   {
      private const string GarvovexSenseXrfParameter = "xrfkey";
      private const string GarvovexSenseUserHeader = "X-Garvovex-User";
      private const string GarvovexSenseXrfHeader = "X-Garvovex-XrfKey";
      /// <summary>
      /// GetTags and CreateTag share this key, so a tag created by CreateTag is added to the same
      /// cached list that GetTags returns.
      /// </summary>
      private const string GetTagsCacheKey = "QrsRestClient:GetTags";

      /// <summary>
      /// Holds only the xrfkey entry. Methods that need extra parameters copy it first, as GetUser
      /// does for the filter, so this shared dictionary never grows.
      /// </summary>
      private readonly Dictionary<string, string> _defaultParameters;

      private readonly HttpClient _client;
      private readonly ILogger _logger;
      private readonly string _baseAddress;
      private readonly ISimpleMemoryCache _cache;
      
      /// <summary>
      /// The cache is optional. With null, GetCacheEntry always reports a miss and AddCacheEntry
      /// does nothing, so every read goes to the server.
      /// </summary>
      public QrsRestClient(HttpClient client, ISimpleMemoryCache cache = null)
      {
         _client = client;
         _cache = cache;
         _logger = LoggingProvider.CreateLogger<QrsRestClient>();
         // Used only in the error log inside HandleHttpResponse. The client must have a
         // BaseAddress, or reading AbsoluteUri here throws a NullReferenceException.
         _baseAddress = _client.BaseAddress.AbsoluteUri;
         // Every request repeats the X-Garvovex-XrfKey default header as the xrfkey query parameter,
         // so the client must be created with that header. It is read once here, and later
         // SetHeaders calls do not change it.
         _defaultParameters = new Dictionary<string, string>
         {
            { GarvovexSenseXrfParameter, _client.DefaultRequestHeaders.SingleOrDefault(h => string.Compare(GarvovexSenseXrfHeader, h.Key, StringComparison.InvariantCultureIgnoreCase) == 0).Value.First() }
         };
      }

      /// <summary>
      /// Changes the default headers of the shared HttpClient, so the new values apply to every
      /// later request from this instance. Each header value is also written to the debug log. It
      /// returns this so calls can be chained.
      /// </summary>
      public IQrsRestClient SetHeaders(IDictionary<string, string> headers)
      {
         foreach(var h in headers)
         {
            _logger.LogDebug($"QrsRestClient::SetHeaders Set {h.Key} header to {h.Value}");
         }
         _client.AddHeaders(headers);
         return this;
      }

      /// <summary>
      /// POSTs the serialized request to systemrule/security/evaluate and deserializes the reply.
      /// Results are not cached, because each evaluation depends on the request body.
      /// </summary>
      public async Task<SecurityRulesEvaluationResponse> EvaluateSecurityRules(SecurityRulesEvaluationRequest request)
      {
         var payload = JsonConvert.SerializeObject(request);

         string uri = QueryHelper.CreateUri("systemrule/security/evaluate", _defaultParameters);

         _logger.LogDebug($"QrsRestClient::EvaluateSecurityRules POST: {uri}");
         _logger.LogDebug($"QrsRestClient::EvaluateSecurityRules Payload: {payload}");

         // The content is disposed after the response body has been read, because both stay inside
         // this block.
         using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
         {
            var response = await HandleHttpResponse(() => _client.PostAsync(uri, content), uri);

            var json = await response.Content.ReadAsStringAsync();

            _logger.LogDebug($"QrsRestClient::EvaluateSecurityRules Response: {json}");

            return JsonConvert.DeserializeObject<SecurityRulesEvaluationResponse>(json);
         }
      }

      /// <summary>
      /// Reads all full rules, looks for one with the same name ignoring case, and then creates,
      /// updates or skips. Returns true when the rule already holds all requested tag ids, or when
      /// the write returns the expected status.
      /// </summary>
      public async Task<bool> CreateSecurityRule(SecurityRuleRequest request)
      {
         string uri = QueryHelper.CreateUri("systemrule/full", _defaultParameters);

         _logger.LogDebug($"QrsRestClient::CreateSecurityRule GET: {uri}");
         var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

         var json = await response.Content.ReadAsStringAsync();

         _logger.LogDebug($"QrsRestClient::CreateSecurityRule Response: {json}");
         
         var existingRules = JsonConvert.DeserializeObject<List<SecurityRuleRequest>>(json);
         // SingleOrDefault throws if more than one existing rule has this name ignoring case.
         var existingRule = existingRules.SingleOrDefault(r => string.Compare(r.Name, request.Name, StringComparison.InvariantCultureIgnoreCase) == 0);

         // "systemrule/" posts a new rule, and "systemrule/{id}" puts over the existing one.
         var path = "systemrule/";
         if(existingRule != null)
         {
            // Intersect counts distinct shared tag ids. Example: existing tags {A,B} and requested
            // {B,C} give 1 shared id, which is not 2, so B and C are appended and the rule is PUT.
            // Existing {A,B,C} with requested {B,C} gives 2, so it returns true with no write.
            if(existingRule.Tags.Select(t => t.Id).Intersect(request.Tags.Select(t => t.Id)).Count() == request.Tags.Count)
            {
               return true;
            }
            existingRule.Tags.AddRange(request.Tags);
            // Turns the path into systemrule/{id} so the update below targets the matched rule.
            path += existingRule.Id.ToString();
         }

         // An update sends the whole existing rule with its added tags, so the fields read from
         // the server go back unchanged.
         var payload = JsonConvert.SerializeObject(existingRule != null ? existingRule : request);

         uri = QueryHelper.CreateUri(path, _defaultParameters);

         _logger.LogDebug($"QrsRestClient::CreateSecurityRule POST|PUT: {uri}");
         _logger.LogDebug($"QrsRestClient::CreateSecurityRule Payload: {payload}");

         using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
         {
            // The lambda picks the verb when HandleHttpResponse calls it: POST for a new rule, PUT
            // for an update.
            response = await HandleHttpResponse(() => existingRule == null
                                                         ? _client.PostAsync(uri, content)
                                                         : _client.PutAsync(uri, content), uri);
            json = await response.Content.ReadAsStringAsync();

            _logger.LogDebug($"QrsRestClient::CreateSecurityRule Response: {json}");

            // HandleHttpResponse already throws on non-success codes, so false comes only from
            // another 2xx code, such as 200 for a create.
            return response.StatusCode == (existingRule == null ? HttpStatusCode.Created : HttpStatusCode.OK);
         }
      }

      /// <summary>
      /// With a userName, the request is sent as that user and the result is cached per user.
      /// Without one, it goes out under the current user header and is not cached.
      /// </summary>
      public async Task<DataConnectionsResponse> GetDataConnections(string userName)
      {
         string uri = QueryHelper.CreateUri("dataconnection", _defaultParameters);

         // Stays empty unless a non-empty current user is found. In that case the finally block
         // restores nothing, and the header keeps the userName value after the call.
         var defaultUserName = string.Empty;
         DataConnectionsResponse qrsResponse = null;

         if(!string.IsNullOrEmpty(userName))
         {
            // The cache is checked before any header is switched, so a hit returns without
            // touching the client. The key uses userName exactly as given, so names that differ
            // only in case get separate entries.
            if(GetCacheEntry($"QrsRestClient:GetDataConnections:{userName}", out qrsResponse))
            {
               return qrsResponse;
            }

            // Store current user so it can be restored after the request
            var currentUser = _client.DefaultRequestHeaders.SingleOrDefault(h => string.Compare(GarvovexSenseUserHeader, h.Key, StringComparison.InvariantCultureIgnoreCase) == 0);
            // When userName is given, the client must already carry an X-Garvovex-User header, and
            // only a non-empty value is remembered for restoring. The switch below changes the
            // default headers shared by every request on this client, so calls on the same
            // instance must not overlap until the finally block has run.
            if (!string.IsNullOrEmpty(currentUser.Value.First()))
            {
               defaultUserName = currentUser.Value.First();
            }

            // Switch to specified user
            SetHeaders(new Dictionary<string, string> { { GarvovexSenseUserHeader, userName } });
         }

         _logger.LogDebug($"QrsRestClient::GetDataConnections GET: {uri}");
         try
         {
            var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

            var json = await response.Content.ReadAsStringAsync();

            _logger.LogDebug($"QrsRestClient::GetDataConnections Response: {json}");

            qrsResponse = JsonConvert.DeserializeObject<DataConnectionsResponse>(json);
            // Calls without a userName are never cached, so each one hits the server.
            if(string.IsNullOrEmpty(userName))
            {
               return qrsResponse;
            }

            AddCacheEntry($"QrsRestClient:GetDataConnections:{userName}", qrsResponse);
            return qrsResponse;
         }
         finally
         {
            // Runs whether the request succeeds or throws, so the earlier user header is restored
            // in both cases.
            if (!string.IsNullOrEmpty(defaultUserName))
            {
               SetHeaders(new Dictionary<string, string> { { GarvovexSenseUserHeader, defaultUserName } });
            }
         }
      }

      /// <summary>
      /// Cached under one fixed key. This class never removes that entry, so while it stays in the
      /// cache the first fetched configuration is returned.
      /// </summary>
      public async Task<ServiceNodeConfigurationResponse> GetServiceNodeConfiguration()
      {
         ServiceNodeConfigurationResponse qrsResponse = null;

         const string cacheKey = "QrsRestClient:GetServiceNodeConfiguration";
         if(GetCacheEntry(cacheKey, out qrsResponse))
         {
            return qrsResponse;
         }

         string uri = QueryHelper.CreateUri("servernodeconfiguration/full", _defaultParameters);

         _logger.LogDebug($"QrsRestClient::GetServiceNodeConfiguration GET: {uri}");
         var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

         var json = await response.Content.ReadAsStringAsync();

         _logger.LogDebug($"QrsRestClient::GetServiceNodeConfiguration Response: {json}");

         qrsResponse = JsonConvert.DeserializeObject<ServiceNodeConfigurationResponse>(json);
         
         AddCacheEntry(cacheKey, qrsResponse);
         return qrsResponse;
      }

      /// <summary>
      /// The cache key uses the raw userName, while the filter uses the parts returned by
      /// FQUserName.
      /// </summary>
      public async Task<UserResponse> GetUser(string userName)
      {
         var cacheKey = $"QrsRestClient:GetUser:{userName}";

         UserResponse qrsResponse = null;
         if (GetCacheEntry(cacheKey, out qrsResponse))
         {
            return qrsResponse;
         }

         // Copies the defaults so the filter entry is added only to this request's parameters.
         var qsParameters = new Dictionary<string, string>(_defaultParameters)
         {
            { "filter", ToUserFilter(userName.FQUserName()) }
         };

         string uri = QueryHelper.CreateUri("user/full", qsParameters);

         _logger.LogDebug($"QrsRestClient::GetUser GET: {uri}");
         var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

         var json = await response.Content.ReadAsStringAsync();

         _logger.LogDebug($"QrsRestClient::GetUser Response: {json}");

         qrsResponse = JsonConvert.DeserializeObject<UserResponse>(json);

         AddCacheEntry(cacheKey, qrsResponse);
         return qrsResponse;
      }

      /// <summary>
      /// Looks the user up through GetUser, which may come from the cache, and grants the role to
      /// the first user in the result.
      /// </summary>
      public async Task<UserItem> GrantUserRole(string userName, string roleName)
      {
         var usersResult = await GetUser(userName);

         var user = usersResult.First();
         return await GrantUserRole(user, roleName);
      }

      /// <summary>
      /// Compares role names ignoring case. When the role is missing, it adds it to the passed
      /// user's Roles list and PUTs the whole user to user/{id}. That list keeps the added role
      /// even if the request then fails.
      /// </summary>
      public async Task<UserItem> GrantUserRole(UserItem user, string roleName)
      {
         // Nothing to do if user already has this role
         if(user.Roles.Any(r => string.Compare(r, roleName, StringComparison.InvariantCultureIgnoreCase) == 0))
         {
            return user;
         }

         user.Roles.Add(roleName);
         var payload = JsonConvert.SerializeObject(user);

         // A copy of the defaults, so nothing is added to the shared dictionary.
         Dictionary<string, string> updateParameters = new Dictionary<string, string>(_defaultParameters);
         string uri = QueryHelper.CreateUri($"user/{user.Id}", updateParameters);

         _logger.LogDebug($"QrsRestClient::GrantUserRole POST: {uri}");
         _logger.LogDebug($"QrsRestClient::GrantUserRole Payload: {payload}");

         using(var content = new StringContent(payload, Encoding.UTF8, "application/json"))
         {
            var response = await HandleHttpResponse(() => _client.PutAsync(uri, content), uri);

            var json = await response.Content.ReadAsStringAsync();

            _logger.LogDebug($"QrsRestClient::GrantUserRole Response: {json}");

            // The user returned to the caller is the server's reply, not the object passed in. It
            // must contain the role, or the method throws.
            user = JsonConvert.DeserializeObject<UserItem>(json);
            if (!user.Roles.Any(r => string.Compare(r, roleName, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
               throw new Exception($"Unable to grant '{roleName}' to user {user.Name}");
            }
         }

         return user;
      }

      /// <summary>
      /// Same pattern as GrantUserRole, but the match uses tag Id instead of a name. The passed
      /// user's Tags list gets the tag before the PUT is sent.
      /// </summary>
      public async Task<UserItem> TagUser(UserItem user, TagItem tag)
      {
         // Nothing to do if user already has this tag
         if(user.Tags.Any(t => t.Id == tag.Id))
         {
            return user;
         }

         user.Tags.Add(tag);
         var payload = JsonConvert.SerializeObject(user);

         Dictionary<string, string> updateParameters = new Dictionary<string, string>(_defaultParameters);
         string uri = QueryHelper.CreateUri($"user/{user.Id}", updateParameters);

         _logger.LogDebug($"QrsRestClient::TagUser POST: {uri}");
         _logger.LogDebug($"QrsRestClient::TagUser Payload: {payload}");

         using(var content = new StringContent(payload, Encoding.UTF8, "application/json"))
         {
            var response = await HandleHttpResponse(() => _client.PutAsync(uri, content), uri);

            var json = await response.Content.ReadAsStringAsync();

            _logger.LogDebug($"QrsRestClient::TagUser Response: {json}");

            // The server's copy replaces the local user, and the tag's presence in it confirms
            // that the update took effect.
            user = JsonConvert.DeserializeObject<UserItem>(json);
            if (!user.Tags.Any(t => t.Id == tag.Id))
            {
               throw new Exception($"Unable to tag user '{user.Name}' with '{tag.Name}' tag");
            }
         }

         return user;
      }

      /// <summary>
      /// Builds a proxy request with fixed settings: an inactivity timeout of 30, authentication
      /// method 4, JWT attributes and the given certificate as the JWT public key. It then hands
      /// off to the overload below.
      /// </summary>
      public async Task<VirtualProxyResponse> CreateVirtualProxy(string prefix, Guid centralNode, string cert)
      {
         // The session cookie header name is derived from the prefix, e.g. prefix "hub" gives
         // "X-Garvovex-HUB-Session". CreateVirtualProxy below matches existing proxies on this name as
         // well as on the prefix.
         var virtualProxy = new VirtualProxyRequest
         {
            SchemaPath = "VirtualProxyConfig",
            Prefix = prefix,
            Description = prefix,
            SessionCookieHeaderName = "X-Garvovex-" + prefix.ToUpperInvariant() + "-Session",
            SessionInactivityTimeout = 30,
            AuthenticationMethod = 4,
            JwtAttributeUserDirectory = "[GARVOVEX-EXTERNAL-SERVICE]",
            JwtAttributeUserId = "name",
            JwtPublicKeyCertificate = cert,
            LoadBalancingServerNodes = new List<LoadBalancingServerNode>()
         };
         // The proxy is load-balanced only to the given centralNode.
         virtualProxy.LoadBalancingServerNodes.Add(new LoadBalancingServerNode { Id = centralNode });

         return await CreateVirtualProxy(virtualProxy);
      }

      /// <summary>
      /// Finds or creates the proxy, adds any missing requested tags, then makes sure every proxy
      /// service lists it. Returns the proxy as the server last returned it, or the listed one when
      /// no write was needed.
      /// </summary>
      public async Task<VirtualProxyResponse> CreateVirtualProxy(VirtualProxyRequest request)
      {
         // The list may be served from the cache; a proxy created below is added to it.
         var existingVirtualProxies = await GetVirtualProxies();

         // An existing proxy is reused only when both the prefix and the session cookie header
         // name match, ignoring case. A match on just one of them throws below. Example: an
         // existing "sales" proxy with "X-Garvovex-SALES-Session", and a request for "sales" with
         // another header name, ends in the first exception.
         var requestedProxy = existingVirtualProxies.SingleOrDefault(p => string.Compare(p.Prefix, request.Prefix, StringComparison.InvariantCultureIgnoreCase) == 0 
                                                                       && string.Compare(p.SessionCookieHeaderName, request.SessionCookieHeaderName, StringComparison.InvariantCultureIgnoreCase) == 0);
         if(requestedProxy == null && existingVirtualProxies.Any(p => string.Compare(p.Prefix, request.Prefix, StringComparison.InvariantCultureIgnoreCase) == 0))
         {
            throw new Exception($"A proxy with the prefix '{request.Prefix}' but different session cookie header name already exists");
         }
         if (requestedProxy == null && existingVirtualProxies.Any(p => string.Compare(p.SessionCookieHeaderName, request.SessionCookieHeaderName, StringComparison.InvariantCultureIgnoreCase) == 0))
         {
            throw new Exception($"A proxy with the session cookie header name '{request.SessionCookieHeaderName}' but different prefix already exists");
         }
         // These locals are shared by the create, update and linking steps below, and each step
         // overwrites them.
         string payload = null;
         string uri = null;

         HttpResponseMessage response = null;
         var json = string.Empty;

         // A copy of the defaults used for every URI built in this method.
         var parameters = new Dictionary<string, string>(_defaultParameters);

         if(requestedProxy == null)
         {
            payload = JsonConvert.SerializeObject(request);
            uri = QueryHelper.CreateUri($"virtualproxyconfig", parameters); 

            _logger.LogDebug($"QrsRestClient::CreateVirtualProxy POST: {uri}");
            _logger.LogDebug($"QrsRestClient::CreateVirtualProxy Payload: {payload}");

            using(var content = new StringContent(payload, Encoding.UTF8, "application/json"))
            {
               response = await HandleHttpResponse(() => _client.PostAsync(uri, content), uri);
               json = await response.Content.ReadAsStringAsync();

               _logger.LogDebug($"QrsRestClient::CreateVirtualProxy Response: {json}");

               // The server's reply supplies the new proxy's Id, which the linking loop below
               // depends on.
               requestedProxy = JsonConvert.DeserializeObject<VirtualProxyResponse>(json);
               existingVirtualProxies.Add(requestedProxy);
            }
         }
         else
         {
            // Check the requested tags have been assigned
            if(requestedProxy.Tags.Select(t => t.Id).Intersect(request.Tags.Select(t => t.Id)).Count() != request.Tags.Count)
            {
               // Uses the same distinct-id count as CreateSecurityRule. When all requested tag ids
               // are already present, no PUT is sent and the listed proxy is used as is.
               requestedProxy.Tags.AddRange(request.Tags);
               payload = JsonConvert.SerializeObject(requestedProxy);

               uri = QueryHelper.CreateUri($"virtualproxyconfig/{requestedProxy.Id}", parameters);

               _logger.LogDebug($"QrsRestClient::CreateVirtualProxy PUT: {uri}");
               _logger.LogDebug($"QrsRestClient::CreateVirtualProxy Payload: {payload}");

               using(var content = new StringContent(payload, Encoding.UTF8, "application/json"))
               {
                  response = await HandleHttpResponse(() => _client.PutAsync(uri, content), uri);
                  json = await response.Content.ReadAsStringAsync();

                  _logger.LogDebug($"QrsRestClient::CreateVirtualProxy Response: {json}");

                  // The server's reply replaces the listed proxy object for the linking and the
                  // return value.
                  requestedProxy = JsonConvert.DeserializeObject<VirtualProxyResponse>(json);
               }
            }
         }

         // May come from the cache. Each service object that lacks the proxy is changed in place
         // before it is sent.
         var proxyServices = await GetProxyServices();
         // An empty service list throws, because the proxy could not be linked anywhere.
         if(!proxyServices.Any())
         {
            throw new Exception($"Unable to retrieve any existing proxy services");
         }

         foreach (var ps in proxyServices)
         {
            // Services that already list the proxy's Id are skipped, so repeating the call for a
            // linked proxy sends no PUT.
            if(!ps.Settings.VirtualProxies.Any(p => p.Id == requestedProxy.Id))
            {
               ps.Settings.VirtualProxies.Add(requestedProxy);
               payload = JsonConvert.SerializeObject(ps);

               using(var content = new StringContent(payload, Encoding.UTF8, "application/json"))
               {
                  uri = QueryHelper.CreateUri($"proxyservice/{ps.Id}", parameters);

                  _logger.LogDebug($"QrsRestClient::CreateVirtualProxy POST: {uri}");
                  _logger.LogDebug($"QrsRestClient::CreateVirtualProxy Payload: {payload}");

                  // Each PUT sends the whole service, including its full VirtualProxies list with
                  // the new entry.
                  response = await HandleHttpResponse(() => _client.PutAsync(uri, content), uri);
                  json = await response.Content.ReadAsStringAsync();

                  _logger.LogDebug($"QrsRestClient::CreateVirtualProxy Response: {json}");

                  var proxyResponse = JsonConvert.DeserializeObject<ProxyServiceResponse>(json);

                  // The service returned by the server must list the proxy's Id, or linking is
                  // treated as failed.
                  if (!proxyResponse.Settings.VirtualProxies.Any(p => p.Id == requestedProxy.Id))
                  {
                     throw new Exception($"Unable to link virtual proxy");
                  }
               }
            }
         }

         return requestedProxy;
      }

      /// <summary>
      /// Fetched once and then served from the cache. The returned list is the one
      /// CreateVirtualProxy appends new proxies to.
      /// </summary>
      public async Task<List<VirtualProxyResponse>> GetVirtualProxies()
      {
         const string cacheKey = "QrsRestClient:GetVirtualProxies";

         List<VirtualProxyResponse> qrsResponse = null;
         if (GetCacheEntry(cacheKey, out qrsResponse))
         {
            return qrsResponse;
         }

         var parameters = new Dictionary<string, string>(_defaultParameters);
         string uri = QueryHelper.CreateUri("virtualproxyconfig/full", parameters);

         _logger.LogDebug($"QrsRestClient::GetVirtualProxies GET: {uri}");
         var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

         var json = await response.Content.ReadAsStringAsync();

         _logger.LogDebug($"QrsRestClient::GetVirtualProxies Response: {json}");

         qrsResponse = JsonConvert.DeserializeObject<List<VirtualProxyResponse>>(json);

         AddCacheEntry(cacheKey, qrsResponse);
         return qrsResponse;
      }

      /// <summary>
      /// Same fetch-once caching as GetVirtualProxies, under its own key.
      /// </summary>
      public async Task<List<ProxyServiceResponse>> GetProxyServices()
      {
         const string cacheKey = "QrsRestClient:GetProxyServices";

         List<ProxyServiceResponse> qrsResponse = null;
         if(GetCacheEntry(cacheKey, out qrsResponse))
         {
            return qrsResponse;
         }

         var parameters = new Dictionary<string, string>(_defaultParameters);
         string uri = QueryHelper.CreateUri("proxyservice/full", parameters);

         _logger.LogDebug($"QrsRestClient::GetProxyServices GET: {uri}");
         var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

         var json = await response.Content.ReadAsStringAsync();

         _logger.LogDebug($"QrsRestClient::GetProxyServices Response: {json}");

         qrsResponse = JsonConvert.DeserializeObject<List<ProxyServiceResponse>>(json);

         AddCacheEntry(cacheKey, qrsResponse);
         return qrsResponse;
      }

      /// <summary>
      /// Cached under GetTagsCacheKey, the key CreateTag also uses.
      /// </summary>
      public async Task<TagResponse> GetTags()
      {
         TagResponse qrsResponse = null;
         if(GetCacheEntry(GetTagsCacheKey, out qrsResponse))
         {
            return qrsResponse;
         }

         var parameters = new Dictionary<string, string>(_defaultParameters);
         string uri = QueryHelper.CreateUri("tag/full", parameters);

         _logger.LogDebug($"QrsRestClient::GetTags GET: {uri}");
         var response = await HandleHttpResponse(() => _client.GetAsync(uri), uri);

         var json = await response.Content.ReadAsStringAsync();

         _logger.LogDebug($"QrsRestClient::GetTags Response: {json}");

         qrsResponse = JsonConvert.DeserializeObject<TagResponse>(json);

         AddCacheEntry(GetTagsCacheKey, qrsResponse);
         return qrsResponse;
      }

      /// <summary>
      /// POSTs a tag holding only a name. No lookup is made first, so an existing tag with the same
      /// name is not detected here.
      /// </summary>
      public async Task<TagItem> CreateTag(string name)
      {
         var payload = JsonConvert.SerializeObject(new TagItem { Name = name });

         var parameters = new Dictionary<string, string>(_defaultParameters);
         string uri = QueryHelper.CreateUri("tag", parameters);

         _logger.LogDebug($"QrsRestClient::CreateTag POST: {uri}");
         _logger.LogDebug($"QrsRestClient::CreateTag Payload: {payload}");

         HttpResponseMessage response = null;
         var json = string.Empty;
         // Replaced by the deserialized reply inside the block below; if the request throws, this
         // value is never returned.
         var qrsResponse = new TagItem { Name = name };
         using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
         {
            response = await HandleHttpResponse(() => _client.PostAsync(uri, content), uri);
            json = await response.Content.ReadAsStringAsync();

            _logger.LogDebug($"QrsRestClient::CreateTag Response: {json}");

            qrsResponse = JsonConvert.DeserializeObject<TagItem>(json);
         }

         // The new tag is appended only when the tag list is already cached. Otherwise the next
         // GetTags fetches the list from the server, which includes the new tag.
         if (GetCacheEntry(GetTagsCacheKey, out TagResponse tags))
         {
            tags.Add(qrsResponse);
         }

         return qrsResponse;
      }

      /// <summary>
      /// Disposes only the HttpClient; the cache is left as it is.
      /// </summary>
      public void Dispose()
      {
         _client?.Dispose();
      }

      /// <summary>
      /// Without a cache this does nothing. Nothing in this class removes or replaces entries;
      /// CreateVirtualProxy and CreateTag add what they create to the cached lists.
      /// </summary>
      private void AddCacheEntry(string key, object value)
      {
         _cache?.CreateEntry(key, value);
      }

      /// <summary>
      /// Returns false with value set to default(T) when there is no cache. Otherwise returns the
      /// cache's TryGetValue result.
      /// </summary>
      private bool GetCacheEntry<T>(string key, out T value)
      {
         value = default(T);
         return _cache != null && _cache.TryGetValue(key, out value);
      }

      /// <summary>
      /// userNameParts needs at least two elements. Example: ["DIR","user1"] gives "userId eq
      /// 'user1' and userDirectory eq 'DIR'", ["DIR",""] gives "userDirectory eq 'DIR'", and two
      /// empty parts give an empty string.
      /// </summary>
      private string ToUserFilter(string[] userNameParts)
      {
         // The FQUserName extension returns [directory, userId]
         // so need to reverse these in order to call QRS GET using 'filter' parameter
         return !string.IsNullOrEmpty(userNameParts[0]) && !string.IsNullOrEmpty(userNameParts[1])
                   ? string.Format("userId eq '{0}' and userDirectory eq '{1}'", EscapeFilterValue(userNameParts[1]), EscapeFilterValue(userNameParts[0]))
                   : !string.IsNullOrEmpty(userNameParts[0])
                      ? string.Format("userDirectory eq '{0}'", EscapeFilterValue(userNameParts[0]))
                      : !string.IsNullOrEmpty(userNameParts[1])
                         ? string.Format("userId eq '{0}'", EscapeFilterValue(userNameParts[1]))
                         : string.Empty;
      }

      /// <summary>
      /// Doubles each single quote so a value stays inside its quoted filter literal; for example,
      /// a'b becomes a''b. The callers above pass only non-empty values.
      /// </summary>
      private static string EscapeFilterValue(string value)
      {
         return value.Replace("'", "''");
      }

      /// <summary>
      /// Runs the deferred call, logs a BadRequest body, and sends other non-success codes to
      /// WorkflowExceptionStrategy.ThrowException. No caller in this class passes
      /// ignoredStatusCodes.
      /// </summary>
      private async Task<HttpResponseMessage> HandleHttpResponse(Func<Task<HttpResponseMessage>> clientCall, string uri, params HttpStatusCode[] ignoredStatusCodes)
      {
         HttpResponseMessage response;
         try
         {
            response = await clientCall();
            if(response.StatusCode == HttpStatusCode.BadRequest)
            {
               // Falls back to "{}" when the body string is null, so the warning always has
               // content to log.
               var content = await response.Content.ReadAsStringAsync() ?? "{}";
               _logger.LogWarning("'{statusCode}' BadRequest returned when sending '{method}' request to '{requestUri}' : '{responseContent}'", response.StatusCode, response.RequestMessage.Method, response.RequestMessage.RequestUri, content);
            }
            // Status codes passed in ignoredStatusCodes come back to the caller like a success, so
            // such callers must check the status themselves.
            if (!response.IsSuccessStatusCode && !ignoredStatusCodes.Contains(response.StatusCode))
            {
               _logger.LogWarning("Could not '{method}' on '{requestUri}' - Response code: '{responseCode}' Reason phrase: {reason}", response.RequestMessage.Method, response.RequestMessage.RequestUri, response.StatusCode, response.ReasonPhrase);
               WorkflowExceptionStrategy.ThrowException(response);
            }
         }
         catch(Exception ex)
         {
            // Any exception, including one thrown by ThrowException above, is logged here with the
            // full address. A failed status can therefore produce both a warning and an error
            // entry.
            _logger.LogError(ex, "Exception caught sending request to : '{baseAddress}{uri}' Message: {message}", _baseAddress, uri, ex.Message);
            // A bare throw rethrows the exception with its original stack trace.
            throw;
         }

         return response;
      }
   }
}
