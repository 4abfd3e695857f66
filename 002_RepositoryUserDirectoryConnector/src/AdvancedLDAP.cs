/*
 * Implements a user directory connector that reads users and groups from an LDAP server, driven by
 * a table of string settings built in the constructor. SyncUsers builds an LDAP filter string from
 * those settings and any requested account names, gets a searcher from Instantiator once, and runs
 * each query over its own connection. The same entity list is passed into every conversion, so
 * results from all queries end up in one list. In optimized mode, the group DNs each fetch returns
 * drive further group queries until none come back; generic mode sends one combined user-or-group
 * filter. Logging reaches nothing until Setup runs, and after Dispose clears the settings, any
 * call that reads a setting throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;

namespace Repository.UserDirectoryConnectors.LDAP
{
    using System.Collections.Concurrent;
    using System.DirectoryServices.Protocols;
    using System.Globalization;
    using System.Linq.Expressions;
    using Repository.Localization;
    using Support;

    public class AdvancedLDAP : IUserDirectoryConnector
    {
        /// <summary>
        /// Checked once, after the first fetch. If that fetch yields 51 or more entities, group
        /// resolution sends a single query for every group and stops, instead of following group
        /// DNs level by level.
        /// </summary>
        private const int CRITICAL_NUMBER_OF_USERS_THRESHOLD = 50;

        /// <summary>
        /// Keyed by the short ids used throughout the query builders, such as "node", "userId" and
        /// "filter". Renaming a key here means changing every lookup, or the indexer throws.
        /// </summary>
        private readonly Dictionary<string, UdcSetting> _settings;
        /// <summary>
        /// Stays null until Setup is called. Log checks for null, so logging before Setup is
        /// silently dropped.
        /// </summary>
        private Logger _logger;

        public AdvancedLDAP()
        {
            // Assigns the get-only auto-property's backing value. A subclass that overrides
            // Instantiator supplies the searcher that SyncUsers actually uses.
            Instantiator = new AdvancedLdapInstantiator();
            // Only "name", "host" and "useOptimizedQuery" pass false for optional; every other
            // setting uses GetUdc's default of true. The "useOptimizedQuery" default must stay a
            // string that bool.Parse accepts, or SyncUsers throws.
            _settings = new Dictionary<string, UdcSetting>()
            {
                {"name", GetUdc("User directory name",ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_udname_setting), false, SettingType.String, "", false)},
                {"host", GetUdc("Host", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_host_setting), false, SettingType.String, "company.com:port", false)},
                {"username", GetUdc("User name", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_username_setting), false, SettingType.String, "")},
                {"password", GetUdc("Password", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_password_setting), true, SettingType.String, "")},
                {"timeout", GetUdc("Connection timeout in seconds", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_timeout_setting), false, SettingType.Int, "500")},
                {"baseDn", GetUdc("Base DN", ConnectionCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_basedn_setting), false, SettingType.String, "cn=builtin,dc=company,dc=com")},
                { "pageSize", GetUdc("Page size", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_pagesize_setting), false, SettingType.Int, "")},
                { "useOptimizedQuery", GetUdc("Use optimized query", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_useoptimizedquery_setting), false, SettingType.Bool, "false", false)},
                { "syncTimeout", GetUdc("Synchronization timeout in seconds", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_timeout_setting), false, SettingType.Int, "400")},
                { "authType", GetUdc("Auth type", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_authtype_setting), false, SettingType.String, "")},
                { "flags", GetUdc("Flags", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_flags_setting), false, SettingType.String, "")},
                { "lcFlags", GetUdc("Locator Flags", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_locatorflags_setting), false, SettingType.String, "")},
                { "filter", GetUdc("LDAP Filter", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_searchldapfilter_setting), false, SettingType.LargeString, "")},
                { "protocol", GetUdc("Protocol Version", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_protocolversion_setting), false, SettingType.Int, "3")},
                { "sasl", GetUdc("Sasl Method", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_saslmethod_setting), false, SettingType.String, "")},
                { "certPath", GetUdc("Certificate path", AdvancedCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_certificatepath_setting), false, SettingType.String, "")},
                { "node", GetUdc("Attribute name of node type", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_type_setting), false, SettingType.String, "objectClass")},
                { "userId", GetUdc("Attribute value of node type identifying a user", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_useridentifier_setting), false, SettingType.String, "inetOrgPerson")},
                { "groupId", GetUdc("Attribute value of node type identifying a group", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_groupidentifier_setting), false, SettingType.String, "group")},
                { "account", GetUdc("Attribute name of account", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attraccount_setting), false, SettingType.String, "sAMAccountName")},
                { "email", GetUdc("Attribute name of email", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attremail_setting), false, SettingType.String, "mail") },
                { "displayName", GetUdc("Attribute name of display name", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attrfullname_setting), false, SettingType.String, "name")},
                { "memberOf", GetUdc("Attribute name of group membership", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_attrmemberof_setting), false, SettingType.String, "memberOf")},
                { "member", GetUdc("Attribute name of members of node", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_directoryentry_setting), false, SettingType.String, "member")},
                { "customAttributes", GetUdc("Custom Attributes", AttributesCategory, cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_advancedldap_customattributes_setting), false, SettingType.String, "")},
            };

            // Setup cannot have run inside the constructor, so _logger is still null here and this
            // message is not delivered.
            Log(LogType.Info, "AdvancedLDAP: Settings initiated");
        }

        /// <summary>
        /// Callers holding the class type get an empty string. Callers going through
        /// IUserDirectoryConnector get the explicit implementation below instead.
        /// </summary>
        public string UserDirectoryTypeLocalizedName => string.Empty;

        // Read from the "node" setting on each use, so a later change to it reaches the queries.
        internal string UserNodeType => (string)_settings["node"];

        /// <summary>
        /// Declared virtual so that a derived connector can substitute how the LDAP searcher is
        /// created.
        /// </summary>
        protected internal virtual AdvancedLdapInstantiator Instantiator { get; }
        /// <summary>
        /// Each access returns a new delegate. The category text is localized only when a culture
        /// is supplied, not when the settings are built.
        /// </summary>
        internal static Func<CultureInfo, string> ConnectionCategory =>
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_conn_category);

        internal static Func<CultureInfo, string> AdvancedCategory =>
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_adv_category);

        internal static Func<CultureInfo, string> AttributesCategory =>
            cultureInfo => cultureInfo.Localize(() => QRS.repository_userdirectoryconnectors_ldap_nodeattr_category);

        /// <summary>
        /// This explicit implementation is what the interface exposes, so interface callers see
        /// "Advanced LDAP" rather than the empty public property.
        /// </summary>
        string IUserDirectoryConnector.UserDirectoryTypeLocalizedName => "Advanced LDAP";

        /// <summary>
        /// Unless there is a configuration error the connector should always be operational.
        /// </summary>
        public bool IsOperational => true;

        /// <summary>
        /// Reads the setting's Value directly. It is also used in exception and warning messages
        /// when a node-type setting is blank.
        /// </summary>
        public string UserDirectoryName => _settings["name"].Value;

        public IList<UdcEntity> SyncUsers(params string[] usersToFilterOn)
        {
            try
            {
                Log(LogType.Info, "AdvancedLDAP:SyncUsers start : "+ _settings["host"].Value);

                // bool.Parse accepts "true" or "false" in any letter case. Anything else throws
                // FormatException, which the catch below logs and rethrows.
                var useOptimizedQuery = bool.Parse(_settings["useOptimizedQuery"].Value);

                var ldapQuery = useOptimizedQuery ? this.GenerateUserQuery(usersToFilterOn) : this.GenerateGenericQuery(usersToFilterOn);

                var users = new List<UdcEntity>();

                // Init runs once per sync. Each FetchEntitiesFromLdap call then opens and disposes
                // its own connection from this searcher.
                var ldapSearcher = Instantiator.Init(_settings, _logger);

                Log(LogType.Info, "AdvancedLDAP:Instantiator::Init done:: " + _settings["host"].Value);
                                

                // Fills users from the user query and keeps the returned group DN set, which seeds
                // group resolution. In the non-optimized path the loop never runs, so this is the
                // only request.
                var groupDns = this.FetchEntitiesFromLdap(ldapSearcher, ldapQuery, users);

                var amountOfUsersIsAboveThreshold = users.Count > CRITICAL_NUMBER_OF_USERS_THRESHOLD;

                // Each pass asks for the groups whose member attribute matches the previous DNs
                // and replaces groupDns with what that fetch returns. The loop ends when a fetch
                // returns an empty set; a null response also yields an empty set.
                while (useOptimizedQuery && groupDns.Any())
                {
                    // For example, with 10 users and DNs {dnA, dnB}, the query is
                    // "(&(objectClass=group)(|(member=dnA)(member=dnB)))". With 51 users, it is
                    // just "(objectClass=group)", followed by a break.
                    ldapQuery = this.GenerateGroupQuery(groupDns, amountOfUsersIsAboveThreshold);
                    groupDns = this.FetchEntitiesFromLdap(ldapSearcher, ldapQuery, users);

                    if (amountOfUsersIsAboveThreshold)
                    {
                        break;
                    }
                }
                
                return users;
            }
            catch (Exception ex)
            {
                // Errors are logged at Info level with the stack trace. The rethrow keeps the
                // original exception for the caller.
                Log(LogType.Info, "AdvancedLDAP: Error: " + ex.Message + " @ " + ex.StackTrace);
                throw;
            }
        }

        public IEnumerable<UdcSetting> GetConfiguration()
        {
            // Dictionary.Values is a live view of the dictionary, not a copy, so it shows as empty
            // after Dispose.
            return _settings.Values;
        }

        /// <summary>
        /// Function for setting up logging.
        /// Logger must be called if set.
        /// </summary>
        public bool Setup(Logger logger)
        {
            _logger = logger;
            return true;
        }

        internal void Log(LogType type, string msg)
        {
            // A no-op until Setup has supplied a logger.
            _logger?.Invoke(type, msg);
        }

        private UdcSetting GetUdc(string idName, Func<CultureInfo, string> localizeCategory, Func<CultureInfo, string> localizeName, bool secret, SettingType type, string defaultValue, bool optional = true)
        {
            return new UdcSetting(idName, localizeCategory, localizeName, secret, type, defaultValue, optional);
        }

        /// <summary>
        /// The caller's list receives the converted entities, and only the group DN set is
        /// returned. A null response returns an empty set, which ends SyncUsers' group loop.
        /// </summary>
        private HashSet<string> FetchEntitiesFromLdap(AdvancedLdapSearcher ldapSearcher, string query, List<UdcEntity> udcEntities)
        {
            var groupDns = new HashSet<string>();
            Log(LogType.Info, "AdvancedLDAP:NewConnection establishing:: " + _settings["host"].Value);
            using (var ldapConnection = ldapSearcher.CreateAdvancedLdapConnection())
            {
                Log(LogType.Info, "AdvancedLDAP:performing SendRequest:: " + _settings["host"].Value);
                var response = ldapConnection.SendRequest(query);
                if (response == null)
                {
                    Log(LogType.Info, "AdvancedLDAP: No response !");
                    return groupDns;
                }
                Log(LogType.Info, $"AdvancedLDAP: Request result code: { response.ResultCode }, Entries:{response.Count}");

                groupDns = response.ConvertToUdcEntities(udcEntities, _settings);

                Log(LogType.Info, $"AdvancedLDAP: Finished returning {udcEntities.Count} entities");
            }

            return groupDns;
        }

        private string GenerateUserQuery(string[] toFilterOn)
        {
            // A blank user node value would produce a filter matching nothing useful, so the sync
            // fails early with a localized UdcException.
            if (string.IsNullOrWhiteSpace(_settings["userId"].Value))
            {
                throw new UdcException(new UdcLocalizedResource(() =>
                    QRS
                        .repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty,
                    UserDirectoryName));
            }

            var queryBase = "(" + UserNodeType + "=" + _settings["userId"].Value + ")";

            var hasUsersToFilterOn = toFilterOn != null && toFilterOn.Any();
            if (hasUsersToFilterOn)
            {
                // A single account is appended as a bare term. Two or more are wrapped in "(|...)"
                // so any of them matches. A null entry becomes an empty "(account=)" term.
                if (toFilterOn.Length > 1)
                    queryBase += "(|";
                queryBase = toFilterOn.Aggregate(queryBase, (current, userId) => current + "(" + (string)_settings["account"] + "=" + (userId == null ? "" : FilterSupport.EscapeFilter(userId)) + ")");
                if (toFilterOn.Length > 1)
                    queryBase += ")";
            }

            var query = string.Empty;
            var rawFilterSetting = FilterSettingWithoutOuterParentheses();

            var isFilterSettingEmpty = string.IsNullOrWhiteSpace(rawFilterSetting);

            // For example, users ["a","b"] and filter "(dept=x)" give
            // "(&(objectClass=inetOrgPerson)(|(sAMAccountName=a)(sAMAccountName=b))(dept=x))".
            // With no users and no filter, the bare "(objectClass=inetOrgPerson)" is sent.
            if (isFilterSettingEmpty && !hasUsersToFilterOn)
            {
                query = queryBase;
            }
            else
            {
                query = "(&" + queryBase + (isFilterSettingEmpty ? "" : "(" + rawFilterSetting + ")") + ")";
            }

            return query;
        }

        /// <summary>
        /// One outer pair of parentheses is removed so the filter can be wrapped again without
        /// doubling them.
        /// </summary>
        private string FilterSettingWithoutOuterParentheses()
        {
            var rawFilterSetting = (string)_settings["filter"];
            // Only one pair is stripped: "((x))" becomes "(x)", and "()" becomes the empty string,
            // which the callers then treat as no filter.
            if (rawFilterSetting.StartsWith("(") && rawFilterSetting.EndsWith(")"))
            {
                rawFilterSetting = rawFilterSetting.Substring(1, rawFilterSetting.Length - 2);
            }

            return rawFilterSetting;
        }

        private string GenerateGroupQuery(IEnumerable<string> groupDns, bool fetchAllGroups)
        {
            if (string.IsNullOrWhiteSpace((string)_settings["groupId"]))
            {
                // Only a warning: the query is still built with the blank value.
                this.Log(LogType.Warn, "Group type is empty; not doing group resolution for " + this.UserDirectoryName);
            }

            if (!fetchAllGroups)
            {
                // Each DN is escaped before it goes into a member term. SyncUsers calls this only
                // when groupDns is non-empty, so the "(|" clause always has at least one term.
                return groupDns.Aggregate(
                    "(&(" + UserNodeType + "=" + (string)_settings["groupId"] + ")(|", 
                    (current, nodeMemberDn) => current + "(" + (string)_settings["member"] + "=" + FilterSupport.EscapeFilter(nodeMemberDn) + ")") + "))";
            }

            // With fetchAllGroups set, the DNs are ignored and every entry of the group node type
            // is requested in one query.
            return "(" + UserNodeType + "=" + (string)_settings["groupId"] + ")";
        }

        /// <summary>
        /// Builds a single filter that returns users and, when a group node value is set, all
        /// groups in the same request. The warning for a blank group value is logged before the
        /// user-node check can throw.
        /// </summary>
        private string GenerateGenericQuery(string[] usersToFilterOn)
        {
            string groupQuery = "";
            if (string.IsNullOrWhiteSpace((string)_settings["groupId"]))
            {
                this.Log(LogType.Warn, "Group type is empty; not doing group resolution for " + this.UserDirectoryName);
            }
            else
            {
                groupQuery = "(" + UserNodeType + "=" + (string)_settings["groupId"] + ")";
            }

            if (string.IsNullOrWhiteSpace((string)_settings["userId"]))
            {
                throw new UdcException(new UdcLocalizedResource(() =>
                    QRS
                        .repository_userdirectoryconnectors_ldap_genericldap_user_attribute_is_empty,
                    UserDirectoryName));
            }
            var queryBase = "(" + UserNodeType + "=" + (string)_settings["userId"] + ")";

            var hasUsersToFilter = usersToFilterOn != null && usersToFilterOn.Any();
            if (hasUsersToFilter)
            {
                if (usersToFilterOn.Length > 1)
                    queryBase += "(|";
                queryBase = usersToFilterOn.Aggregate(queryBase, (current, userId) => current + "(" + (string)_settings["account"] + "=" + (userId == null ? "" : FilterSupport.EscapeFilter(userId)) + ")");
                if (usersToFilterOn.Length > 1)
                    queryBase += ")";
            }

            string query;
            // As in the optimized path, one outer pair of parentheses is removed before the filter
            // setting is wrapped.
            var isFilterSettingEmpty = string.IsNullOrWhiteSpace((string)_settings["filter"]);
            // For example, with no users and no filter:
            // "(objectClass=inetOrgPerson)(objectClass=group)", which the wrap below turns into
            // "(|(objectClass=inetOrgPerson)(objectClass=group))".
            if (isFilterSettingEmpty && !hasUsersToFilter)
            {
                query = $"{queryBase}{groupQuery}";
            }
            else
            {
                var querySafeFilter = isFilterSettingEmpty ? "" : "(" + FilterSettingWithoutOuterParentheses() + ")";
                // The account names and the filter setting narrow only the user term. The group
                // term is OR-ed in unrestricted, so every group is still returned.
                query = "(&" + queryBase + querySafeFilter + ")" + $"{groupQuery}";
            }
            // The user part and the group term are two sibling filters, which need the "(|...)"
            // wrap to form one valid expression. Without a group term, the user part is already a
            // single filter.
            if (!String.IsNullOrEmpty(groupQuery))
            {
                return "(|" + query + ")";
            }
            return query;
        }

        public void Dispose()
        {
            // Clears the shared table. Any later indexer lookup, such as UserDirectoryName or
            // SyncUsers, throws KeyNotFoundException.
            this._settings.Clear();
        }
    }
}
