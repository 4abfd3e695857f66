using System;
using System.DirectoryServices;
using System.Globalization;
using System.Text.RegularExpressions;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;

namespace Repository.UserDirectoryConnectors.LDAP
{
    /// <summary>
    ///     A directory service node that serves as the root node of a tree to enumerate.
    /// </summary>
    public sealed class LDAPRoot : IDisposable
    {
        private const RegexOptions RO = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

        private const string LDAP_PATTERN =
            "^\\s*((ldap(s)?://)((?:[^:=/\\s]*)|(?:\\[.*\\]))(:[0-9]+)?)(/([^/]*))?\\s*$";

        private LDAPNode _entry;

        internal LDAPNode RootEntry => _entry;

        /// <summary>
        ///    Domain Name of the UserDirectory.
        /// </summary>
        public string UserDirectoryName { get; private set; }

        /// <summary>
        ///   Entire Path of the UserDirectory
        /// </summary>
        public string WholePath { get; }

        /// <summary>
        ///     Subpath of the User Directory.
        /// </summary>
        public string UserSubPath { get; }

        ///  <summary>
        ///   Initializes a tree-enumerating node that represents an Active Directory LDAP path.
        ///   See remarks for a note on expected LDAP format.
        /// </summary>
        /// <param name="path">The LDAP path to the root node.</param>
        /// <param name="userDirectoryName">Domain name</param>
        /// <param name="ldap">The connector settings used to bind.</param>
        /// <remarks>
        /// <para>
        ///  Important: the incoming LDAP path should be of the format
        ///  <code>LDAP://<em>ServerName</em>[:<em>portNumber</em>]/<em>ObjectName</em></code>.
        ///  domain.com format is not going to work.
        /// </para>
        /// </remarks>
        /// <exception cref="ArgumentNullException">when path, userDirectoryName or ldap is null</exception>
        public LDAPRoot(string path, string userDirectoryName, GenericLDAP ldap)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            if (userDirectoryName == null)
                throw new ArgumentNullException("userDirectoryName");

            if (ldap == null)
                throw new ArgumentNullException("ldap");

            UserDirectoryName = userDirectoryName;

            path = path.Trim();

            WholePath = path;

            // Regex.Replace returns its input unchanged when the pattern does not match, so a path
            // in another format leaves UserSubPath and domainName equal to the whole path.
            UserSubPath = Regex.Replace(path, LDAP_PATTERN, "$7", RO);

            var domainName = Regex.Replace(path, LDAP_PATTERN, "$1", RO);

            // The server root is tried first, then the whole path; if neither has reachable
            // children the server root entry is kept.
            var entry = FindEntry(domainName, ldap);

            if (entry.HasChildren())
            {
                _entry = entry;
                return;
            }

            ldap.Log(LogType.Debug, $"Children not reachable for {domainName}; trying {this.WholePath}");

            var wholeEntry = FindEntry(WholePath, ldap);

            _entry = wholeEntry.HasChildren() ? wholeEntry : entry;
        }

        /// <summary>
        ///    Disposes of the current <see cref="LDAPRoot"/> object and its root entry.
        /// </summary>
        public void Dispose()
        {
            // A second call finds _entry null and returns, so Dispose may be called more than
            // once.
            UserDirectoryName = null;

            if (_entry == null)
                return;

            _entry.Dispose();
            _entry = null;
        }

        /// <summary>
        /// Corrects the path.
        /// </summary>
        /// <param name="ldapPath">The LDAP path.</param>
        /// <returns>Trimmed ldap path</returns>
        internal static string CorrectPath(string ldapPath)
        {
            // Only trims; a null path throws NullReferenceException.
            return ldapPath.Trim();
        }

        /// <summary>
        /// Finds the entry.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="ldap">The connector settings used to bind.</param>
        /// <returns>instance of LDAPNode</returns>
        /// <exception cref="Garvovex.Sense.UserDirectoryConnector.Exceptions.InvalidUserInputException">
        /// when a user name is given without a password
        /// </exception>
        /// <exception cref="Garvovex.Sense.UserDirectoryConnector.Exceptions.UdcException">
        /// when the connection could not be set up
        /// </exception>
        internal static LDAPNode FindEntry(string path, GenericLDAP ldap)
        {
            var username = (string) ldap.UserName;
            var password = (string) ldap.Password;

            // Runs outside the try, so a null path is not turned into UdcException.
            path = CorrectPath(path);

            try
            {
                // Inside the try so the specific catch below logs and rethrows it unchanged; that
                // catch must stay before the general one or this would be wrapped as a connection
                // error.
                ValidateUserInput(username, password);

                var noUsername = string.IsNullOrEmpty(username);
                var isSecureLdap = path.StartsWith("ldaps://", StringComparison.InvariantCultureIgnoreCase);

                var match = Regex.Match(path, LDAP_PATTERN, RO);

                // If ldaps:// is used and no port is given, use secure port 636 instead of the default 389.
                if (isSecureLdap && !match.Groups[5].Success)
                {
                    path = Regex.Replace(path, LDAP_PATTERN, "$2$4:636$6", RO);
                }

                path = Regex.Replace(path, "^(ldap(s)?://)", "LDAP://", RO);

                ldap.Log(LogType.Info, "LDAPRoot: resulting root path: " + path);
                AuthenticationTypes authenticationTypes = ldap.GetAuthenticationTypes();
                ldap.Log(LogType.Info, string.Format("LDAPRoot: AuthenticationTypes:{0}", authenticationTypes));
                // With no user name, both user and password are passed as null, so any configured
                // password is ignored.
                var node = ldap.Instantiator.NewNode(path,
                    noUsername ? null : username,
                    noUsername ? null : password, authenticationTypes);
                // Reading NativeObject forces the bind here, so a failing connection is caught
                // below instead of on first later use.
                _ = node.NativeObject;
                return node;
            }
            catch (InvalidUserInputException ex)
            {
                ldap.Log(LogType.Error, "User input validation: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                ldap.Log(LogType.Error, "Fetching directoryentry " + path + " failed: " + ex.Message);
                // Only the message of the original exception is logged; it is not attached to the
                // thrown UdcException.
                throw new UdcException(() => QRS.repository_userdirectoryconnectors_ldap_ldaproot_error_setting_up_connection);
            }
        }

        private static void ValidateUserInput(string username, string password)
        {
            // A user name needs a password; a password without a user name is allowed.
            if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                throw new InvalidUserInputException(
                    () =>
                        QRS
                            .repository_userdirectoryconnectors_ldap_ldaproot_blank_password_is_not_allowed);
            }
        }

        /// <summary>
        /// Validates the ldap path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="log">The log.</param>
        /// <returns>
        /// GroupCollection
        /// </returns>
        /// <exception cref="Garvovex.Sense.UserDirectoryConnector.Exceptions.InvalidLdapPathException">
        /// when the path does not match the LDAP path format
        /// </exception>
        public static GroupCollection ValidateLdapPath(string path, Action<LogType, string> log)
        {
            // Unlike the constructor, this enforces the format: a mismatch is logged together with
            // the pattern and throws.
            var match = Regex.Match(path, LDAP_PATTERN, RO);
            if (!match.Success)
            {
                log(LogType.Error, string.Format(CultureInfo.InvariantCulture,
                    QRS.repository_userdirectoryconnectors_ldap_bad_path_error, path, LDAP_PATTERN));

                throw new InvalidLdapPathException(new UdcLocalizedResource
                    (() =>
                            QRS
                                .repository_userdirectoryconnectors_ldap_invalid_ldap_path,
                        path));
            }
            // Groups are numbered as described at LDAP_PATTERN.
            return match.Groups;
        }

        /// <summary>
        /// Validates and Extracts Correct AD Path
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="log">The log.</param>
        /// <param name="servername">server name</param>
        /// <param name="ncname">NCName</param>
        /// <param name="rootdse">rootdse parameter</param>
        /// <returns>ldapath.</returns>
        /// <exception cref="Garvovex.Sense.UserDirectoryConnector.Exceptions.InvalidLdapPathException">
        /// when the path does not match the LDAP path format
        /// </exception>
        public static string ExtractCorrectAdPath(string path, Action<LogType, string> log, out string servername,
            out string ncname, out string rootdse)
        {
            path = CorrectPath(path);

            var groups = ValidateLdapPath(path, log);

            servername = groups[4].Value;
            ncname = groups[7].Value;

            if (!string.IsNullOrEmpty(ncname))
            {
                log(LogType.Debug, "nCName: " + ncname);
            }

            rootdse = groups[2].Value.ToUpperInvariant()
                      + servername
                      + groups[5].Value
                      + (string.IsNullOrEmpty(servername) ? "" : "/")
                      + "RootDSE";

            log(LogType.Debug, "Looking up RootDSE: " + rootdse);
            // The returned path is only trimmed, not rewritten.
            return path;
        }
    }
}
