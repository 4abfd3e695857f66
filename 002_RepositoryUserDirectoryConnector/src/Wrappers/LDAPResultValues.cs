/*
 * Wraps the value list of one search result property and gives indexed access, a count and
 * filtering by type.
 */
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class LDAPResultValues
    {
        private readonly ResultPropertyValueCollection _resultValues;
        public LDAPResultValues(ResultPropertyValueCollection resultValues)
        {
            _resultValues = resultValues;
        }
        public virtual object this[int ix] => _resultValues[ix];
        public virtual int Count => _resultValues.Count;
        /// <summary>
        /// Yields only the values that are of type T, skipping the rest, in their stored order.
        /// </summary>
        public virtual IEnumerable<T> OfType<T>() => _resultValues.OfType<T>();
    }
}
