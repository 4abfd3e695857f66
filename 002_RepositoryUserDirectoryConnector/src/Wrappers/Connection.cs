/*
 * Runs an LDAP subtree search over a supplied LdapConnection, taking the base DN, time limit and
 * page size from the settings dictionary, and collects every page into an AdvancedLdapResponse.
 * SendRequest builds the request through CreateSearchRequest, then resends it with the server's
 * cookie until paging ends. Dispose releases the wrapped connection at most once.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class Connection : IDisposable
    {
        /// <summary>
        /// Fallback time limit in seconds, used when the syncTimeout setting's value is null.
        /// </summary>
        private const string SYNC_TIMEOUT = "500";
        private bool _isDisposed;
        private readonly string[] _flags;
        private readonly LdapConnection _ldapConnection;
        private readonly Logger _logger;
        private readonly string[] _props;
        private readonly Dictionary<string, UdcSetting> _settings;
 
        public Connection(LdapConnection ldapConnection, Dictionary<string, UdcSetting> settings, Logger logger,
            string[] flags, string[] props)
        {
            _ldapConnection = ldapConnection;
            _settings = settings;
            _logger = logger;
            _flags = flags;
            _props = props;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Errors during disposal are logged and swallowed, in which case _isDisposed stays
            // false.
            try
            {
                if (_isDisposed)
                    return;

                if (disposing)
                {
                    _ldapConnection?.Dispose();
                }
                _isDisposed = true;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Connection:Dispose:: Error: " + ex.Message + " @ " + ex.StackTrace);
            }
        }

        public virtual AdvancedLdapResponse SendRequest(string filter)
        {
            Log(LogType.Info, "AdvancedLDAP: Connection bound with props : " + string.Join(",", _props));
            // The allprops flag passes a null attribute list, which asks the server for all
            // attributes instead of only _props.
            SearchRequest searchRequest = CreateSearchRequest(_settings["baseDn"].Value, filter,
                _flags.Contains("allprops") ? null : _props, _settings["syncTimeout"].Value, _settings["pageSize"].Value);
            // With a page size the entries come page by page, until the server sends no cookie.
            var searchResponses = new List<SearchResponse>();
            // This is null when no page size is configured; the loop condition then evaluates null
            // > 0, which is false, so exactly one request is sent.
            var pageRequest = searchRequest.Controls.OfType<PageResultRequestControl>().SingleOrDefault();
            do
            {
                SearchResponse searchResponse = (SearchResponse)_ldapConnection.SendRequest(searchRequest);
                searchResponses.Add(searchResponse);
                // Copying the response cookie into the request asks for the next page, and a
                // missing response control becomes an empty cookie, which ends the loop.
                if (pageRequest != null)
                    pageRequest.Cookie = searchResponse.Controls.OfType<PageResultResponseControl>().SingleOrDefault()?.Cookie ?? new byte[0];
            } while (pageRequest?.Cookie.Length > 0);
            return new AdvancedLdapResponse(searchResponses, _logger);
        }

        internal void Log(LogType type, string msg)
        {
            _logger?.Invoke(type, msg);
        }

        private SearchRequest CreateSearchRequest(string baseDn, string filter, string[] attributes,
            string syncTimeout, string pageSize)
        {
            // TimeLimit is measured in seconds, and a non-numeric timeout or page size makes
            // int.Parse throw FormatException.
            SearchRequest searchRequest = new SearchRequest(baseDn, filter, SearchScope.Subtree, attributes)
            {
                TimeLimit = new TimeSpan(0, 0, int.Parse(syncTimeout ?? SYNC_TIMEOUT))
            };

            // A page size that is blank or only whitespace leaves paging off.
            if (!string.IsNullOrWhiteSpace(pageSize))
                searchRequest.Controls.Add(new PageResultRequestControl(int.Parse(pageSize)));

            Log(LogType.Info,
                "AdvancedLDAP: Initiating search on base DN " + baseDn + " with filter " + filter);
            return searchRequest;
        }
    }
}
