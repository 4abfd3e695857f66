/*
 * Wraps a search result's property collection, so properties are looked up by name and their
 * values come back wrapped in LDAPResultValues.
 */
using System.DirectoryServices;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class LDAPResultProperties
    {
        private readonly ResultPropertyCollection _collection;
        public LDAPResultProperties(ResultPropertyCollection collection)
        {
            _collection = collection;
        }
        /// <summary>
        /// Each lookup wraps the collection's value list for that name in a new wrapper.
        /// </summary>
        public virtual LDAPResultValues this[string propName] => new LDAPResultValues(_collection[propName]);

        public virtual bool Contains(string propName)
        {
            return _collection.Contains(propName);
        }
    }
}
