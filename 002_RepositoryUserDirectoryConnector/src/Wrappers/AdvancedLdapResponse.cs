/*
 * Turns the raw LDAP search responses of one query, possibly several pages, into UdcEntity
 * records. Count and ResultCode read across the stored pages. ConvertToUdcEntities passes each
 * page's entries through Convert, which maps attribute names from the settings dictionary onto
 * typed attributes. Convert appends each new entity to a caller-owned list, skips any
 * distinguished name already in that list, and reports the names it added.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class AdvancedLdapResponse
    {
        private readonly Logger _logger;
        /// <summary>
        /// One response per page, in the order the pages were received.
        /// </summary>
        private readonly List<SearchResponse> _searchResponses;

        public AdvancedLdapResponse(List<SearchResponse> searchResponses, Logger logger)
        {
            _searchResponses = searchResponses;
            _logger = logger;
        }

        public AdvancedLdapResponse()
        {
        }

        public virtual string ResultCode
        {
            // Only the final page's status is reported, and an empty list makes Last throw.
            get { return _searchResponses.Last().ResultCode.ToString(); }
        }

        public virtual int Count
        {
            // Totals the entries on every page, so pages of 500 and 120 entries give 620.
            get { return _searchResponses.Sum(searchResponse => searchResponse.Entries.Count); }
        }

        /// <summary>
        /// The udcEntities list is both input and output: entities already in it block duplicates,
        /// and new ones are appended to it. The returned set holds only the distinguished names
        /// added by this call.
        /// </summary>
        public virtual HashSet<string> ConvertToUdcEntities(List<UdcEntity> udcEntities,
            Dictionary<string, UdcSetting> settings)
        {
            var addedEntities = new HashSet<string>();
            foreach (var searchResponse in _searchResponses)
            {
                addedEntities.UnionWith(Convert(searchResponse.Entries, udcEntities, settings));
            }
            return addedEntities;
        }

        private HashSet<string> Convert(SearchResultEntryCollection resultEntryCollection, List<UdcEntity> udcEntities,
            Dictionary<string, UdcSetting> settings)
        {
            var addedEntities = new HashSet<string>();
            foreach (SearchResultEntry searchResponseEntry in resultEntryCollection)
            {
                var attributes = searchResponseEntry.Attributes;
                var udcAttributes = new HashSet<UdcAttribute>();
                // Each settings key read here must exist, or the dictionary indexer throws
                // KeyNotFoundException; a null attribute is ignored by AddAttrs.
                AddAttrs(udcAttributes, AttributeType.Email, attributes[settings["email"].Value]);
                AddAttrs(udcAttributes, AttributeType.MemberOf, attributes[settings["memberOf"].Value]);
                AddAttrs(udcAttributes, AttributeType.Member, attributes[settings["member"].Value]);
                if (!string.IsNullOrEmpty((string) settings["customAttributes"]))
                {
                    var customAttributeValues =
                        settings["customAttributes"].Value.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var customAttribute in customAttributeValues)
                    {
                        AddAttrs(udcAttributes, customAttribute, attributes[customAttribute]);
                    }
                }
                AddAttrs(udcAttributes, "distinguishedName", attributes["distinguishedName"]);
                // The check covers entities from earlier pages and earlier calls that share the
                // list, so the first entry with a given DN wins.
                if (udcEntities.Any(entity => entity.ExternalId == searchResponseEntry.DistinguishedName))
                {
                    Log(LogType.Warn,
                        "Duplicate entity with userId '" + searchResponseEntry.DistinguishedName +
                        "' found in UDC '" + settings["name"].Value + "' skipping this one");
                    continue;
                }
                // The account and the full name take only the first value of their attributes, and
                // the user directory is derived from the DN.
                udcEntities.Add(new UdcEntity
                {
                    Account = GetProp(attributes, settings["account"].Value),
                    Attributes = udcAttributes,
                    ExternalId = searchResponseEntry.DistinguishedName,
                    FullName = GetProp(attributes, settings["displayName"].Value),
                    IsUser = IsUser(attributes[settings["node"].Value], settings["userId"].Value),
                    UserDirectory = DomainNameParser.Parse(searchResponseEntry.DistinguishedName)
                });
                addedEntities.Add(searchResponseEntry.DistinguishedName);
            }
            return addedEntities;
        }

        /// <summary>
        /// Returns true when any value equals the check value under case-sensitive string equality,
        /// so for the values "top" and "person" the check value "person" gives true and "Person"
        /// gives false.
        /// </summary>
        private bool IsUser(DirectoryAttribute directoryAttribute, string attribValToCheck)
        {
            if (directoryAttribute == null)
            {
                return false;
            }
            for (int i = 0; i < directoryAttribute.Count; i++)
            {
                if (directoryAttribute[i].ToString() == attribValToCheck)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds one attribute per value; because the target is a set, values that UdcAttribute's
        /// equality treats as equal collapse into one.
        /// </summary>
        private void AddAttrs(HashSet<UdcAttribute> attrs, AttributeType attributeType,
            DirectoryAttribute directoryAttribute)
        {
            if (directoryAttribute == null)
                return;

            for (int i = 0; i < directoryAttribute.Count; i++)
            {
                attrs.Add(new UdcAttribute(attributeType, directoryAttribute[i].ToString(), null));
            }
        }

        private void AddAttrs(HashSet<UdcAttribute> attrs, string attributeType,
            DirectoryAttribute directoryAttribute)
        {
            if (directoryAttribute == null)
                return;

            for (int i = 0; i < directoryAttribute.Count; i++)
            {
                attrs.Add(new UdcAttribute(attributeType, directoryAttribute[i].ToString(), null));
            }
        }

        /// <summary>
        /// Returns "" rather than null when the collection is null, lacks the name or has no
        /// values.
        /// </summary>
        private string GetProp(SearchResultAttributeCollection attrs, string propName)
        {
            return attrs != null && attrs.Contains(propName) && attrs[propName].Count > 0
                ? attrs[propName][0].ToString()
                : "";
        }

        private void Log(LogType type, string msg)
        {
            // A null logger silences logging instead of throwing.
            _logger?.Invoke(type, msg);
        }
    }
}
