/*
 * Extracts the value of the first "DC=" component of a distinguished name, matching "DC=" in any
 * letter case. TryParse returns an empty string when the input is blank or has no "DC=", while
 * Parse throws in those cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class DomainNameParser
    {
        private const string DC = "DC=";


        public static string TryParse(string attributeValue)
        {
            // Once this check passes, the First call below always finds a part, since "DC="
            // contains no comma and so stays whole inside one part after the split.
            if (string.IsNullOrWhiteSpace(attributeValue) || attributeValue.Contains(DC, StringComparison.OrdinalIgnoreCase) == false)
            {
                return "";
            }
            //DefaultNamingContext Example: DC=server,DC=domain
            return attributeValue.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).First(s => s.Contains(DC, StringComparison.OrdinalIgnoreCase)).Replace(DC, "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "DC=server,DC=domain" splits into two parts, and both contain "DC=". Removing
        /// it leaves "server" and "domain", and the first, "server", is returned.
        /// </summary>
        public static string Parse(string attributeValue)
        {
            if(attributeValue == null)
            {
                throw new ArgumentNullException(nameof(attributeValue));
            }

            if(attributeValue.Trim() == "" || attributeValue.Contains(DC, StringComparison.OrdinalIgnoreCase) == false)
            {
                throw new ArgumentException("Invalid attributeValue");
            }


            //DefaultNamingContext Example: DC=server,DC=domain
            IEnumerable<string> dcValues = attributeValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(part => part.Contains(DC, StringComparison.OrdinalIgnoreCase)).Select(str => str.Replace(DC, "", StringComparison.OrdinalIgnoreCase));

            if(!dcValues.Any())
            {
                throw new ArgumentException("Invalid attributeValue");
            }

            return dcValues.First();
        }
    }
}
