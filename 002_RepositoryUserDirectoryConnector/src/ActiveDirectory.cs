/*
 * Sets up an LDAP connector for Active Directory and works out the NetBIOS domain qualifier used
 * for its users. The constructor sets AD defaults: users are matched on objectCategory "person",
 * and the optimized query is on. It also tries to prefill the path from the global catalog.
 * FindRoot splits the configured path and reads the configuration naming context. It then searches
 * the Partitions container for the entry whose nCName equals the domain's dc= part. That entry's
 * NetBIOS name becomes the qualifier of the returned LDAPRoot; if none matches, null is returned.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;
using Localization = Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP
{
    public class ActiveDirectory : GenericLDAP
    {
        /// <summary>
        /// Replaced by "LDAP" in the first global catalog path found, so the default path uses a
        /// regular LDAP binding.
        /// </summary>
        private const string GlobalCatalogName = "GC";

        /// <summary>
        /// The netBiosName.
        /// </summary>
        private const string NetBiosName = "nETBIOSName";

        /// <summary>
        ///  The ldapDisplayName
        /// </summary>
        private const string ldapDisplayName = "nCName";

        public ActiveDirectory()
        {
            NodeTypeUser = new UdcSetting(
                "Attribute value of node type identifying a user",
                GenericLDAP.NodeAttributeCategory,
                cultureInfo => cultureInfo.Localize(() => Localization.QRS.repository_userdirectoryconnectors_ldap_nodetypeuser_setting),
                false,
                SettingType.String,
                "person",
                true);

            UserNodeType = "objectCategory";

            UseOptimizedQuery = new UdcSetting(
                "Use optimized query",
                GenericLDAP.AdvancedCategory,
                cultureInfo => cultureInfo.Localize(() => Localization.QRS.repository_userdirectoryconnectors_ldap_useoptimizedquery_setting),
                false,
                SettingType.Bool,
                "true",
                false);

            // Try and find a global catalog serving this domain (default subdomain is GC)
            try
            {
                AuthenticationTypes authenticationTypes = this.GetAuthenticationTypes();
                this.Log(LogType.Debug, string.Format("ActiveDirectory: AuthenticationTypes:{0}", authenticationTypes));

                // The children of the "GC:" node are the global catalogs; only the first one is
                // used.
                List<LDAPNode> globalRootNodes =
                    Instantiator.NewNode("GC:", null, null, authenticationTypes).Children;

                if (globalRootNodes.Any())
                {
                    Path.Value = globalRootNodes[0].Path.Replace(GlobalCatalogName, "LDAP");
                }
            }
            catch (Exception)
            {
            }
        }

        public override string UserDirectoryTypeLocalizedName => Localization.QRS.repository_userdirectoryconnectors_activedirectory_userdirectorytype;

        /// <summary>
        /// NodeTypeUser and UseOptimizedQuery, although set in the constructor, are not among the
        /// settings returned here.
        /// </summary>
        public override IEnumerable<UdcSetting> GetConfiguration()
        {
            return new List<UdcSetting>
            {
                this.Path,
                this.UserName,
                this.Password,
                this.Filter,
                this.SyncTimeoutInSeconds,
                this.PageSize,
                this.AuthenticationType,
            };
        }

        internal override LDAPRoot FindRoot()
        {
            try
            {
                // Get the server name, domain name and ldap path
                string serverName, domainName, ldapPath;
                // serverName and domainName come back through out parameters and may be empty;
                // both cases are handled below.
                string adPath = LDAPRoot.ExtractCorrectAdPath((string)this.Path, this.Log, out serverName, out domainName, out ldapPath);
                string domainQualifier = null;

                try
                {
                    // If the entry or its configurationNamingContext cannot be read, the exception
                    // reaches the catch below, where it is logged and rethrown.
                    string partitionCN = LDAPRoot
                                            .FindEntry(ldapPath, this)
                                            .Properties["configurationNamingContext"].Value
                                            .ToString();

                    // Keeps the same scheme as adPath, compared case-insensitively, so an LDAPS
                    // connection also looks up partitions over LDAPS.
                    string cnPartitions = adPath.StartsWith("ldaps://", StringComparison.InvariantCultureIgnoreCase) ?
                        "LDAPS://" :
                        "LDAP://";

                    if (!string.IsNullOrEmpty(serverName))
                    {
                        cnPartitions += serverName + "/";
                    }

                    cnPartitions += "CN=Partitions," + partitionCN;

                    // With no domain in the path, the distinguished name of the root entry is used
                    // as the domain to match.
                    if (string.IsNullOrEmpty(domainName))
                    {
                        using (LDAPNode root = LDAPRoot.FindEntry(adPath, this))
                        {
                            // In case we connect to the root partion we cannot access the ncName property.
                            // Hence, we have to use the distinguished name.
                            try
                            {
                                domainName = root.Properties["distinguishedName"][0].ToString();
                            }
                            catch (DirectoryServicesCOMException e)
                            {
                                this.Log(LogType.Error, "Exception while fetching LDAPNode distinguishedName:" + e.Message);
                                throw new UdcException(() => Localization.QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection);
                            }
                        }

                        this.Log(LogType.Debug, "Finding nCName: " + domainName);
                    }

                    try
                    {
                        var searchForPropertiesList = new[] { NetBiosName, ldapDisplayName };

                        // Enumerate Partition container used for determining the domain qualifier
                        // http://msdn2.microsoft.com/en-us/library/ms677029.aspx
                        // ms-DS-SPN-Suffixes however appears not to store any
                        // usable/accessible information on newly installed AD servers
                        this.Log(LogType.Debug, "Looking up node: " + cnPartitions);

                        using (LDAPNode root = LDAPRoot.FindEntry(cnPartitions, this))
                        {
                            this.Log(LogType.Debug, "Searching for netbiosname...");

                            // OneLevel scope limits the search to direct children of Partitions
                            // that carry both a GUID and a NetBIOS name. Only the two compared
                            // attributes are requested.
                            using (LDAPSearcher searcher = Instantiator.NewSearcher(root, "(&(objectGUID=*)(nETBIOSName=*))", searchForPropertiesList, SearchScope.OneLevel))
                            {
                                // Cuts everything before the first "dc=" and lowercases it, so
                                // "OU=x,DC=a,DC=b" becomes "dc=a,dc=b". Without any "dc=", IndexOf
                                // returns -1 and Substring throws; the catch below turns that into
                                // a UdcException.
                                domainName = domainName.Substring(domainName.IndexOf("dc=", StringComparison.InvariantCultureIgnoreCase)).ToLower();
                                foreach (LDAPResult result in searcher.FindAll())
                                {
                                    string netBios = result.Properties[NetBiosName][0].ToString().ToLower();
                                    string nCName = result.Properties[ldapDisplayName][0].ToString().ToLower();

                                    this.Log(LogType.Debug, "Search hit: " + result.Path + " with netbiosname " + netBios + " and ncname: " + nCName);
                                    // Both sides are lowercased, so the match ignores case but
                                    // must otherwise be exact. If several entries match, the last
                                    // one found wins.
                                    if (domainName == nCName)
                                    {
                                        this.Log(LogType.Debug, "Setting netbiosname " + netBios + " as domain qualifier");
                                        domainQualifier = netBios;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception problemSearchingForNetbiosname)
                    {
                        this.Log(LogType.Error, "Exception while searching for netbiosname: " + problemSearchingForNetbiosname.Message);
                        throw new UdcException(() => Localization.QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection);
                    }

                    // The domain Netbiosname will be used by the user qualifier
                    if (domainQualifier == null)
                    {
                        this.Log(LogType.Error, "No netbiosname found!");
                    }
                } 
                catch (Exception problemConfiguringUdc)
                {
                    this.Log(LogType.Error, "Exception while initializing " + adPath + ": " + problemConfiguringUdc.Message);
                    // The rethrown exception is also logged as a warning by the outer catch, so
                    // one failure produces two log entries.
                    throw;
                }

                // The root is built from the full adPath, not ldapPath, with the NetBIOS name as
                // the user qualifier.
                return domainQualifier == null ? null : new LDAPRoot(adPath, domainQualifier, this);
            }
            catch (Exception e)
            {
                this.Log(LogType.Warn, "Setup of ActiveDirectory UDC not successful: " + e.Message);
                throw;
            }
        }
    }
}
