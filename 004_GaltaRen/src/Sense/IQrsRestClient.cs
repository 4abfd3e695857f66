using GaltaRen.Sense.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GaltaRen.Sense
{
    /// <summary>
    /// Client for the platform's repository API; callers own the instance and must dispose it when
    /// done.
    /// </summary>
    public interface IQrsRestClient : IDisposable
    {
        /// <summary>
        /// Sets http headers for garvovex rest requests
        /// </summary>
        /// <param name="headers">name, value pairs</param>
        /// <returns>the QrsRestClient instance on which the headers where set</returns>
        IQrsRestClient SetHeaders(IDictionary<string, string> headers);

        /// <summary>
        /// Evaluates rules and returns permissions on which the user in the rule has
        /// </summary>
        /// <param name="request">contains rules for evaluation</param>
        /// <returns>a collection of security evaluation for each subject in the request</returns>
        Task<SecurityRulesEvaluationResponse> EvaluateSecurityRules(SecurityRulesEvaluationRequest request);

        /// <summary>
        /// Retrieve DataConnections based on the supplied filter criteria
        /// </summary>
        /// <param name="userName">The name of the user used in the filter security criteria</param>
        /// <returns>An enumerable of DataConnection</returns>
        Task<DataConnectionsResponse> GetDataConnections(string userName = null);

        /// <summary>
        /// Create a VirtualProxy based on the supplied url prefix, certificate filenames and attached node.
        /// </summary>
        /// <param name="prefix">URL prefix</param>
        /// <param name="centralNode">The central node for the load balancing</param>
        /// <param name="cert">The client certificate filename relative to the %programdata path of the server agent. Required for mod_ntlm and mod_header authentication</param>
        /// <returns>The created virtual proxy</returns>
        Task<VirtualProxyResponse> CreateVirtualProxy(string prefix, Guid centralNode, string cert);

        /// <summary>
        /// Create a Virtual Proxy
        /// </summary>
        /// <param name="request">The JSON request to use</param>
        /// <returns>The created virtual proxy</returns>
        Task<VirtualProxyResponse> CreateVirtualProxy(VirtualProxyRequest request);

        /// <summary>
        /// Gets service node configuration.
        /// </summary>
        /// <returns>The service node configuration.</returns>
        Task<ServiceNodeConfigurationResponse> GetServiceNodeConfiguration();

        /// <summary>
        /// Gets the user with the specified user name.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <returns>The user.</returns>
        Task<UserResponse> GetUser(string userName);

        /// <summary>
        /// Grants the user the specified role name.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="roleName">Name of the role.</param>
        /// <returns>An authorized User with the requested role.</returns>
        Task<UserItem> GrantUserRole(string userName, string roleName);

        /// <summary>
        /// Grants the user the specified role name.
        /// </summary>
        /// <param name="user">User to authorized with a role.</param>
        /// <param name="roleName">Name of the role.</param>
        /// <returns>An authorized User with the requested role.</returns>
        Task<UserItem> GrantUserRole(UserItem user, string roleName);

        /// <summary>
        /// Tag the user with the specified tag.
        /// </summary>
        /// <param name="user">The user to tag.</param>
        /// <param name="tag">The tag to apply to the user.</param>
        /// <returns>A tagged user.</returns>
        Task<UserItem> TagUser(UserItem user, TagItem tag);

        /// <summary>
        /// Gets the collection of Virtual Proxies.
        /// </summary>
        Task<List<VirtualProxyResponse>> GetVirtualProxies();

        /// <summary>
        /// Gets the collection of Proxy Services.
        /// </summary>
        Task<List<ProxyServiceResponse>> GetProxyServices();

        /// <summary>
        /// Gets a collection of tags.
        /// </summary>
        Task<TagResponse> GetTags();

        /// <summary>
        /// Creates a tag with the provided name.
        /// </summary>
        /// <param name="name">Name of the tag.</param>
        /// <returns>The created tag.</returns>
        Task<TagItem> CreateTag(string name);

        /// <summary>
        /// Creates a security rule
        /// </summary>
        Task<bool> CreateSecurityRule(SecurityRuleRequest request);
    }
}
