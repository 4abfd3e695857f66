/*
 * Wraps a SearchResult and exposes its path and its properties through overridable members.
 */
using System.DirectoryServices;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class LDAPResult
    {
        private readonly SearchResult _result;
        public LDAPResult(SearchResult result)
        {
            _result = result;
        }
        /// <summary>
        /// Builds a new wrapper on every access, over the same collection.
        /// </summary>
        public virtual LDAPResultProperties Properties => new LDAPResultProperties(_result.Properties);
        public virtual string Path => _result.Path;
    }
}
