using System.DirectoryServices;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    /// <summary>
    /// Virtual factory methods, so tests can override them and hand back fake nodes and searchers
    /// instead of live directory objects.
    /// </summary>
    public class LDAPInstantiator
    {
        public virtual LDAPNode NewNode(string path, string username, string password, AuthenticationTypes authenticationType)
		{
			return new LDAPNode(new DirectoryEntry(path, username, password, authenticationType));
        }

		/// <summary>
		/// Encapsulates static utility class instantiation for Search into a formal instantiatable object.
		/// Returns LDAPSearcher.
		/// </summary>
		/// <param name="searchRoot">Defines the location in the directory from which to start the search.</param>
		/// <param name="filter">Defines the search filter (RFCs 2254).</param>
		/// <param name="propertiesToLoad">A string array that represents the properties set to load for the result set. Properties not in this list will result in a trip back to the server.</param>
		/// <param name="searchScope">The scope of the search.</param>
		/// <returns>LDAPSearcher</returns>
		public virtual LDAPSearcher NewSearcher(LDAPNode searchRoot, string filter, string[] propertiesToLoad, SearchScope searchScope)
		{
			// The searcher starts from the DirectoryEntry that searchRoot wraps, so searchRoot
			// must stay undisposed while the search runs.
			return new LDAPSearcher(new DirectorySearcher(searchRoot.Entry, filter, propertiesToLoad, searchScope));
        }
    }
}
