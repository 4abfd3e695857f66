/*
 * Connects to an LDAP directory and turns its users and groups into UdcEntity objects for
 * synchronization. Setup must run first: it stores the logger and builds the LDAPRoot that every
 * search starts from, and SyncUsers throws while that root is null. SyncUsers picks either one
 * combined user-and-group query or an optimized user query, runs it through SearchForEntities, and
 * collects results keyed by ExternalId. In optimized mode it keeps querying for groups whose
 * member attribute names entities found so far, until a round adds nothing new. Every query and
 * attribute name comes from the UdcSetting properties built in the constructor.
 */
namespace Repository.UserDirectoryConnectors.LDAP
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    using Garvovex.Sense.UserDirectoryConnector;
    using Garvovex.Sense.UserDirectoryConnector.Exceptions;

    using Repository.UserDirectoryConnectors.LDAP.Support;
    using Repository.UserDirectoryConnectors.LDAP.Wrappers;
    using Repository.Localization;

    public class GenericLDAP : IUserDirectoryConnector
    {
        /// <summary>
        /// Shared empty sequence that GetProps falls back to when an attribute is missing, so
        /// callers never get null.
        /// </summary>
        private static readonly IEnumerable<string> _emptyValues = Enumerable.Empty<string>();
        /// <summary>
        /// If the first optimized pass returns more than this many entities (51 or more), SyncUsers
        /// fetches every group in one query instead of walking membership round by round.
        /// </summary>
        private const int CRITICAL_NUMBER_OF_USERS_THRESHOLD = 50;

        /// <summary>
        /// Stays null until Setup runs FindRoot; SyncUsers checks it, and Dispose releases it.
        /// </summary>
        private LDAPRoot _ldapRoot;
        private Logger _logger;

        /// <summary>
        /// Does nothing when no logger was passed to Setup, so code that runs before Setup, or with
        /// a null logger, can still log.
        /// </summary>
        internal void Log(LogType type, string msg)
        {
            if (_logger != null)
                _logger(type, msg);
        }

        internal UdcSetting Filter { get; set; }
        internal UdcSetting NodeAccountName { get; set; }
        internal UdcSetting NodeEmail { get; set; }
        internal UdcSetting NodeFullName { get; set; }
        internal UdcSetting NodeMember { get; set; }
        internal UdcSetting NodeMemberOf { get; set; }
        internal UdcSetting NodeType { get; set; }
        // Attribute name of the user clauses when it differs from NodeType (ActiveDirectory); null
        // means the NodeType setting's current value.
        internal string UserNodeType { get; set; }
        internal UdcSetting NodeTypeGroup { get; set; }
        internal UdcSetting NodeTypeUser { get; set; }
        internal UdcSetting Password { get; set; }
        internal UdcSetting Path { get; set; }
        internal UdcSetting SyncTimeoutInSeconds { get; set; }
        internal UdcSetting PageSize { get; set; }
        internal UdcSetting UserDirectoryNameSetting { get; set; }
        internal UdcSetting UserName { get; set; }
        internal UdcSetting UseOptimizedQuery { get; set; }
        internal UdcSetting AuthenticationType { get; set; }

        /// <summary>
        /// The categories are functions of a culture, so the setting labels are localized each time
        /// they are read rather than once at construction.
        /// </summary>
        internal static Func<CultureInfo, string> ConnectionCategory => (cultureInfo) => cultureInfo.Localize(()=> QRS.repository_userdirectoryconnectors_conn_category);
        internal static Func<CultureInfo, string> AdvancedCategory => (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_adv_category);
        internal static Func<CultureInfo, string> NodeAttributeCategory => (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodeattr_category);

        /// <summary>
        /// Each setting gets a key name, a category, a localized label and a default value. The
        /// node-attribute defaults mix Active Directory names (sAMAccountName, memberOf) with the
        /// inetOrgPerson user class, so a real directory usually needs some of them changed.
        /// </summary>
        public GenericLDAP()
        {
            Instantiator = new LDAPInstantiator();
            Filter = new UdcSetting("LDAP Filter", AdvancedCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_filter_setting), false, SettingType.String, string.Empty);

            NodeAccountName = new UdcSetting("Attribute name of account", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attraccount_setting), false, SettingType.String, "sAMAccountName");
            NodeEmail = new UdcSetting("Attribute name of email", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attremail_setting), false, SettingType.String, "mail");
            NodeFullName = new UdcSetting("Attribute name of display name", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrfullname_setting), false, SettingType.String, "name");
            NodeMember = new UdcSetting("Attribute name of members of node", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrmember_setting), false, SettingType.String, "member");
            NodeMemberOf = new UdcSetting("Attribute name of group membership", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrmemberof_setting), false, SettingType.String, "memberOf");
            NodeType = new UdcSetting("Attribute name of node type", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_attrnodetype_setting), false, SettingType.String, "objectClass");
            NodeTypeGroup = new UdcSetting("Attribute value of node type identifying a group", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodetypegroup_setting), false, SettingType.String, "group");
            NodeTypeUser = new UdcSetting("Attribute value of node type identifying a user", NodeAttributeCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodetypeuser_setting), false, SettingType.String, "inetOrgPerson");

            Password = new UdcSetting("Password", ConnectionCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_password_setting), true, SettingType.String, string.Empty);
            Path = new UdcSetting("Path", ConnectionCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_path_setting), false, SettingType.String, "ldap://company.domain.com", false);
            SyncTimeoutInSeconds = new UdcSetting("Synchronization timeout in seconds", AdvancedCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_synctimeout_setting), false, SettingType.Int, "240");
            PageSize = new UdcSetting("Page size", AdvancedCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_pagesize_setting), false, SettingType.Int, "2000");
            UserDirectoryNameSetting = new UdcSetting("User directory name", ConnectionCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_udname_setting), false, SettingType.String, string.Empty, false);
            UserName = new UdcSetting("User name", ConnectionCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_username_setting), false, SettingType.String, string.Empty);
            UseOptimizedQuery = new UdcSetting("Use optimized query", AdvancedCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_useoptimizedquery_setting), false, SettingType.Bool, "false", false);
            AuthenticationType = new UdcSetting("Auth type", AdvancedCategory, (cultureInfo) => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_AuthType_setting), false, SettingType.String, string.Empty);
        }

        protected internal virtual LDAPInstantiator Instantiator { get; }
        /// <summary>
        /// True only after Setup built a root whose UserDirectoryName is non-empty.
        /// </summary>
        public bool IsOperational => !string.IsNullOrEmpty(UserDirectoryName);
        public string UserDirectoryName => _ldapRoot?.UserDirectoryName;
        public virtual string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_generic_ldap_userdirectorytype;

        public IList<UdcEntity> SyncUsers(params string[] usersToFilterOn)
        {
            // Fails before any query is built when Setup has not run, or when the FindRoot it
            // called returned null.
            if (_ldapRoot is null)
            {
                Log(LogType.Error, QRS.repository_userdirectoryconnectors_ldap_genericldap_ldap_root_is_null);
                throw new UdcException(()=>QRS.repository_userdirectoryconnectors_ldap_genericldap_ldap_root_is_null);
            }

            // bool.Parse throws if the setting holds anything other than "true" or "false"
            // (case-insensitive).
            bool optimizedQuery = bool.Parse(UseOptimizedQuery.Value);
            string query = optimizedQuery ? GenerateUserQuery(usersToFilterOn) : GenerateGenericQuery(usersToFilterOn);

            IDictionary<string, UdcEntity> synced = new Dictionary<string, UdcEntity>();

            // The returned set holds the ExternalIds of the entities this pass newly added. In
            // optimized mode these become the member values the next group query searches for.
            HashSet<string> unresolvedMemberDns = ResolveEntitiesReturnNewUnresolvedMemberDns(query, synced);

            // Decided once from the first pass. For example, 60 users found means one query for
            // all groups, and the loop breaks after a single round.
            bool fetchAllGroups = synced.Count > CRITICAL_NUMBER_OF_USERS_THRESHOLD;
            // Each round only returns groups not yet in synced, because duplicates are skipped and
            // never added to the set. The set therefore becomes empty once a round finds nothing
            // new, which ends the loop. With the generic query all groups arrive in the first pass
            // and the loop is skipped.
            while (optimizedQuery && unresolvedMemberDns.Any())
            {
                query = GenerateGroupQuery(unresolvedMemberDns, fetchAllGroups);
                unresolvedMemberDns = ResolveEntitiesReturnNewUnresolvedMemberDns(query, synced);
                if (fetchAllGroups)
                {
                    break;
                }
            }
            return synced.Values.ToList();
        }

        private HashSet<string> ResolveEntitiesReturnNewUnresolvedMemberDns(string query, IDictionary<string, UdcEntity> resultingEntities)
        {
            HashSet<string> unresolvedMemberDns = new HashSet<string>();
            // An exception inside the try only drops that one result after logging it. Its
            // ExternalId is not added, so it plays no part in later membership rounds.
            foreach (LDAPResult result in SearchForEntities(query))
            {
                try
                {
                    LDAPResultProperties resultProps = result.Properties;

                    IList<string> nodeTypes = GetProps((string)NodeType, resultProps).ToList();
                    string uSubPath = _ldapRoot.UserSubPath;
                    // A user is kept only when its path ends with the root's user subpath,
                    // compared case-insensitively. Groups are kept wherever they sit.
                    if (IsUser(nodeTypes) && !result.Path.EndsWith(uSubPath, StringComparison.OrdinalIgnoreCase)) // Excludes users that are not located within the userSubPath
                    {
                        continue;
                    }

                    // memberOf values are stored as Group attributes, member values as
                    // INVALID-typed attributes, and mail values as Email attributes. A HashSet
                    // drops repeated type/value pairs, as far as UdcAttribute equality allows.
                    IList<string> membersOf = GetProps((string)NodeMemberOf, resultProps);
                    IList<string> members = GetProps((string)NodeMember, resultProps);
                    IList<string> mails = GetProps((string)NodeEmail, resultProps);

                    HashSet<UdcAttribute> attributes = new HashSet<UdcAttribute>();
                    AddAttrs(attributes, AttributeType.Group, membersOf);
                    AddAttrs(attributes, AttributeType.INVALID, members);
                    AddAttrs(attributes, AttributeType.Email, mails);
                    UdcEntity synced = new UdcEntity()
                    {
                        // ExternalId needs to be unique; the distinguished name is used for it.
                        ExternalId = result.Path.Substring(Regex.Match(result.Path, @"(?<!\\)/", RegexOptions.RightToLeft).Groups[0].Index + 1).Replace(@"\/", @"/"),
                        Account = GetProp((string)NodeAccountName, resultProps),
                        FullName = GetProp((string)NodeFullName, resultProps),
                        Attributes = attributes,
                        IsUser = IsUser(nodeTypes)
                    };

                    // The first entity seen with a given ExternalId wins. Later copies, such as a
                    // group returned again in a later round, are logged and ignored.
                    if (resultingEntities.ContainsKey(synced.ExternalId))
                    {
                        Log(LogType.Warn, $"Duplicate entity with userId '{synced.ExternalId}' found in UDC '{(string)UserDirectoryNameSetting}' skipping this one");
                        continue;
                    }

                    resultingEntities.Add(synced.ExternalId, synced);
                    unresolvedMemberDns.Add(synced.ExternalId);
                }
                catch (Exception e)
                {
                    Log(LogType.Error, $"Node initialization exception: {e.Message}");
                }
            }
            return unresolvedMemberDns;
        }

        private string GenerateUserQuery(string[] toFilterOn)
        {
            if (string.IsNullOrWhiteSpace((string)NodeTypeUser))
            {
                throw new UdcException(new UdcLocalizedResource(()=>QRS.repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty, UserDirectoryName));
            }

            // UserNodeType overrides the attribute name for the user clause only. Group clauses
            // always use NodeType.
            string generatedQuery = $"({UserNodeType ?? (string)NodeType}={(string)NodeTypeUser})";

            // A null or empty array means no account filter. One name adds a single clause, and
            // two or more are wrapped in "(|...)". For example, ["a","b"] appends
            // "(|(sAMAccountName=a)(sAMAccountName=b))".
            bool nameFilterSpecifiedInCall = toFilterOn != null && toFilterOn.Length > 0;
            if (nameFilterSpecifiedInCall)
            {
                if (toFilterOn.Length > 1)
                {
                    generatedQuery += "(|";
                }
                generatedQuery = toFilterOn.Aggregate(generatedQuery, (current, userId) => current + $"({(string)NodeAccountName}={FilterSupport.EscapeFilter(userId)})");
                if (toFilterOn.Length > 1)
                {
                    generatedQuery += ")";
                }
            }

            string actualFilter = (string)Filter;
            // Stripping one pair of outer parentheses and adding them back below means "dept=x"
            // and "(dept=x)" both end up as "(dept=x)".
            if (actualFilter.StartsWith("(") && actualFilter.EndsWith(")"))
            {
                actualFilter = actualFilter.Substring(1, actualFilter.Length - 2);
            }
            bool noFilterEnteredInHub = string.IsNullOrWhiteSpace(actualFilter);

            string wholeQuery;
            // With no filter and no names the query is the bare clause, for example
            // "(objectClass=inetOrgPerson)". Otherwise the clauses are ANDed:
            // "(&(objectClass=inetOrgPerson)(|(sAMAccountName=a)(sAMAccountName=b))(dept=x))".
            if (noFilterEnteredInHub && !nameFilterSpecifiedInCall)
            {
                wholeQuery = generatedQuery;
            }
            else
            {
                wholeQuery = $"(&{generatedQuery}{(noFilterEnteredInHub ? "" : $"({actualFilter})")})";
            }
            return wholeQuery;
        }

        private string GenerateGroupQuery(IEnumerable<string> groupDns, bool fetchAllGroups)
        {
            // Only a warning is logged here; the query is still built with the empty group value.
            if (string.IsNullOrWhiteSpace((string)NodeTypeGroup))
            {
                Log(LogType.Warn, $"Group type is empty; not doing group resolution for {UserDirectoryName}");
            }

            if (!fetchAllGroups)
            {
                // Always builds an OR over every DN, even a single one. For example, DNs "CN=u1"
                // and "CN=u2" give "(&(objectClass=group)(|(member=CN=u1)(member=CN=u2)))". Each
                // DN is escaped before it goes into the filter.
                string generatedQuery = $"(&({(string)NodeType}={(string)NodeTypeGroup})(|";
                string condition = groupDns.Aggregate(generatedQuery, (current, nodeMemberDn) => current + $"({(string)NodeMember}={FilterSupport.EscapeFilter(nodeMemberDn)})");
                condition += "))";
                return condition;
            }
            // Fetches every group of the configured type, without regard to membership.
            return $"({(string)NodeType}={(string)NodeTypeGroup})";
        }

        /// <summary>
        /// Builds a single query that returns users and groups together. The group clause is left
        /// out of the AND with the filter, so every group comes back whatever the filter says.
        /// </summary>
        private string GenerateGenericQuery(string[] usersToFilterOn)
        {
            string memberString;
            if (string.IsNullOrWhiteSpace((string)NodeTypeGroup))
            {
                memberString = "";
                Log(LogType.Warn, $"Group type is empty; not doing group resolution for {UserDirectoryName}");
            }
            else
            {
                memberString = $"({(string)NodeType}={(string)NodeTypeGroup})";
            }

            if (string.IsNullOrWhiteSpace((string)NodeTypeUser))
            {
                throw new UdcException(new UdcLocalizedResource(()=>QRS.repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty, UserDirectoryName));
            }

            string userString = $"({UserNodeType ?? (string)NodeType}={(string)NodeTypeUser})";

            bool nameFilterSpecifiedInCall = usersToFilterOn != null && usersToFilterOn.Length > 0;
            if (nameFilterSpecifiedInCall)
            {
                if (usersToFilterOn.Length > 1)
                {
                    userString += "(|";
                }
                userString = usersToFilterOn.Aggregate(userString, (current, userId) => current + $"({(string)NodeAccountName}={FilterSupport.EscapeFilter(userId)})");
                if (usersToFilterOn.Length > 1)
                {
                    userString += ")";
                }
            }

            string usersAndGroups;

            // Unlike GenerateUserQuery, the filter setting is used exactly as entered and wrapped
            // in one more pair of parentheses.
            bool noFilterEnteredInHub = string.IsNullOrWhiteSpace((string)Filter);
            if (noFilterEnteredInHub && !nameFilterSpecifiedInCall)
            {
                usersAndGroups = userString + memberString;
            }
            else
            {
                // Not using filter in generated query for groups as we might loose members of selected groups
                string persistentFilterString = noFilterEnteredInHub ? "" : $"({(string)Filter})";
                usersAndGroups = $"(&{userString}{persistentFilterString}){memberString}";
            }
            // With both clauses the result is, for example,
            // "(|(&(objectClass=inetOrgPerson)(dept=x))(objectClass=group))", or
            // "(|(objectClass=inetOrgPerson)(objectClass=group))" with no filter or names. When
            // the group type is empty, only the user part is returned, without the outer OR.
            if (!string.IsNullOrEmpty(memberString))
            {
                return $"(|{usersAndGroups})";
            }
            return usersAndGroups;
        }

        private IEnumerable<LDAPResult> SearchForEntities(string query)
        {
            Log(LogType.Debug, $"query: '{query}'");
            Log(LogType.Debug, $"search for users from {_ldapRoot.WholePath} (subpath is {_ldapRoot.UserSubPath}) and groups from {_ldapRoot.RootEntry.Path}");

            // Only these attributes are requested for each node. Blank attribute names are removed
            // so the searcher is not asked for an empty property.
            IEnumerable<string> props = new List<string> { (string)NodeType, (string)NodeFullName, (string)NodeEmail, (string)NodeAccountName, (string)NodeMemberOf, (string)NodeMember };
            props = props.Where(nodeProp => !string.IsNullOrEmpty(nodeProp));
            Log(LogType.Debug, $"properties to load for each node: {string.Join(",", props)}");

            // The search runs over the whole subtree below the root entry, with a scope of
            // Subtree.
            using (LDAPSearcher searcher = Instantiator.NewSearcher(_ldapRoot.RootEntry, query, props.ToArray(), SearchScope.Subtree))
            {
                // A blank page size leaves the searcher's default paging in place. A non-numeric
                // value, here or in the timeout, makes int.Parse throw a FormatException.
                if (!string.IsNullOrWhiteSpace((string)PageSize))
                {
                    searcher.PageSize = int.Parse((string)PageSize);
                }
                searcher.ClientTimeout = TimeSpan.FromSeconds(int.Parse((string)SyncTimeoutInSeconds));
                return searcher.FindAll();
            }
        }

        /// <summary>
        /// The list order sets the order in which settings are presented. The list returns the
        /// connector's own UdcSetting instances, not copies.
        /// </summary>
        public virtual IEnumerable<UdcSetting> GetConfiguration()
        {
            return new List<UdcSetting>
            {
                UserDirectoryNameSetting,
                Path,
                UserName,
                Password,
                Filter,
                SyncTimeoutInSeconds,
                PageSize,
                NodeType,
                NodeTypeUser,
                NodeTypeGroup,
                NodeAccountName,
                NodeEmail,
                NodeFullName,
                NodeMemberOf,
                NodeMember,
                UseOptimizedQuery,
                AuthenticationType
            };
        }

        public bool Setup(Logger logger)
        {
            // The logger is stored before FindRoot so that path validation inside FindRoot can
            // already log.
            _logger = logger;
            _ldapRoot = FindRoot();
            return IsOperational;
        }

        public void Dispose()
        {
            _ldapRoot?.Dispose();
        }

        public AuthenticationTypes GetAuthenticationTypes()
        {
            // The value is a comma-separated list of AuthenticationTypes names, parsed
            // case-insensitively and ORed together; for example, "Secure,Sealing" gives Secure |
            // Sealing. Any unknown name throws. An empty value gives FastBind, while a value of
            // only commas gives None.
            if (!string.IsNullOrEmpty(AuthenticationType.Value))
            {
                AuthenticationTypes authenticationTypes = AuthenticationTypes.None;
                foreach (string authItem in AuthenticationType.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!Enum.TryParse(authItem, true, out AuthenticationTypes parsedAuthType))
                    {
                        throw new UdcException(() => QRS.repository_userdirectoryconnectors_ldap_genericldap_invalid_authenticationtype);
                    }
                    authenticationTypes |= parsedAuthType;
                }
                return authenticationTypes;
            }
            return AuthenticationTypes.FastBind;
        }

        private bool IsUser(IList<string> nodeTypes)
        {
            // Compares with the configured user type value, case-insensitively with the invariant
            // culture, against every value of the node-type attribute.
            return nodeTypes.Contains((string)NodeTypeUser, StringComparer.InvariantCultureIgnoreCase);
        }

        private static void AddAttrs(HashSet<UdcAttribute> attrs, AttributeType attributeType, IList<string> propVals)
        {
            foreach (string s in propVals)
            {
                attrs.Add(new UdcAttribute(attributeType, s));
            }
        }

        private static string GetProp(string propName, LDAPResultProperties props)
        {
            IEnumerable<string> propVals = GetProps(propName, props);
            // Returns the first value, or "" when the attribute is absent or has no values, so
            // Account and FullName are never null.
            if (propVals == null || !propVals.Any())
            {
                return "";
            }
            return propVals.First();
        }

        private static IList<string> GetProps(string propName, LDAPResultProperties props)
        {
            // Each value is converted with ToString. A null property collection, a missing
            // attribute, or an attribute with zero values all give an empty list.
            return (props != null && props.Contains(propName) && props[propName].Count > 0 ? props[propName].OfType<object>().Select(o => o.ToString()) : _emptyValues).ToList();
        }

        /// <summary>
        /// Virtual so a derived connector can supply its own root. Path validation reports through
        /// Log, and the root receives this connector along with the path and the directory name.
        /// </summary>
        internal virtual LDAPRoot FindRoot()
        {
            LDAPRoot.ValidateLdapPath((string)Path, Log);
            return new LDAPRoot((string)Path, (string)UserDirectoryNameSetting, this);
        }
    }
}
