/*
 * Creates an AdvancedLdapSearcher from connector settings and a logger; Init is virtual, so a
 * subclass can return a different searcher.
 */
using System.Collections.Generic;
using Garvovex.Sense.UserDirectoryConnector;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class AdvancedLdapInstantiator
    {
        public virtual AdvancedLdapSearcher Init(Dictionary<string, UdcSetting> settings, Logger logger)
        {
            return new AdvancedLdapSearcher(settings, logger);
        }
    }
}
