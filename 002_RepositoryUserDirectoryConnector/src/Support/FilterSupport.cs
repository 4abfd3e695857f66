/*
 * Rewrites a string for use in an LDAP search filter. Each '(', ')' and '*' becomes its hex escape
 * \28, \29 or \2A, and an unpaired backslash that is not followed by an uppercase hex digit gets a
 * second backslash. EscapeFilter walks the input once and counts each run of backslashes to decide
 * this.
 */
namespace Repository.UserDirectoryConnectors.LDAP.Support
{
    public static class FilterSupport
    {
        public static string EscapeFilter(string filter)
        {
            string fixedString = "";
            int openEscapeCharacters = 0;
            foreach (char c in filter)
            {
                if (openEscapeCharacters > 0 && c != '\\')
                {
                    // An odd number of backslashes leaves the last one unpaired. Example: "\G"
                    // adds one more backslash and outputs "\\G", while "\A" is passed through
                    // unchanged.
                    if (openEscapeCharacters % 2 != 0)
                    {
                        // Only 0-9 and uppercase A-F count as hex digits here. Example: "\("
                        // writes "\", then this extra "\", then "\28", giving "\\\28".
                        if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')))
                        {
                            fixedString += "\\";
                        }
                    }

                    openEscapeCharacters = 0;
                }

                switch (c)
                {
                    case '(':
                        fixedString += @"\28";
                        break;

                    case ')':
                        fixedString += @"\29";
                        break;

                    case '*':
                        fixedString += @"\2A";
                        break;

                    default:
                        fixedString += c;
                        break;
                }

                // The count is taken after the switch, because the default case has already
                // written the backslash itself.
                if(c== '\\')
                {
                    openEscapeCharacters++;
                }
            }

            return fixedString;
        }
    }
}
