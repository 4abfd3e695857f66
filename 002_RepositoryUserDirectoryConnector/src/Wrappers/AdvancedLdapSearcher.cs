/*
 * Builds LDAP connections with System.DirectoryServices.Protocols from a dictionary of connector
 * settings. The constructor reads and checks everything once: timeout, attribute list, general
 * flags, locator flags, auth type, server identifier, credential and SASL method. It throws
 * UdcException on an unknown flag or SASL method. CreateAdvancedLdapConnection then opens a new
 * LdapConnection on each call, applies session options from the stored flags, and wraps it in a
 * Connection together with the settings, flags and attribute list. Server certificate checks can
 * be routed through ValidateCert, and all logging goes through the optional logger.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class AdvancedLdapSearcher
    {
        private readonly AuthType _authType;

        /// <summary>
        /// Keys are lowercase because GetAuthType lowercases the configured value before looking it
        /// up, so "Kerberos" and "KERBEROS" both map to AuthType.Kerberos.
        /// </summary>
        private readonly Dictionary<string, AuthType> _authTypeColl = new Dictionary<string, AuthType>
        {
            {"anonymous", AuthType.Anonymous},
            {"basic", AuthType.Basic},
            {"dpa", AuthType.Dpa},
            {"external", AuthType.External},
            {"kerberos", AuthType.Kerberos},
            {"msn", AuthType.Msn},
            {"negotiate", AuthType.Negotiate},
            {"ntlm", AuthType.Ntlm},
            {"sicily", AuthType.Sicily},
        };

        /// <summary>
        /// General flags, lowercased and trimmed; only the names listed in ThrowIfInvalidFlag are
        /// accepted, and empty entries are skipped.
        /// </summary>
        private readonly string[] _flags;
        /// <summary>
        /// Locator flag names, lowercased and trimmed; SessionOptionsUpdate matches them against
        /// the names of the LocatorFlags enum.
        /// </summary>
        private readonly string[] _lcFlags;
        private readonly LdapDirectoryIdentifier _ldapDirIdentifier;
        private readonly Logger _logger;
        private readonly NetworkCredential _networkCredential;
        /// <summary>
        /// Attribute names handed to each Connection; this list always contains distinguishedName
        /// and never holds an empty entry.
        /// </summary>
        private readonly string[] _props;
        private readonly Dictionary<string, UdcSetting> _settings;
        private readonly TimeSpan _timeOut;


        public AdvancedLdapSearcher(Dictionary<string, UdcSetting> settings, Logger logger)
        {
            _settings = settings;
            _logger = logger;
            // The timeout is in whole seconds and defaults to 20 when the setting is null; a value
            // that is not an integer makes int.Parse throw here.
            _timeOut = new TimeSpan(0, 0, int.Parse(_settings["timeout"].Value ?? "20"));
            var mapping = new List<string>
            {
                _settings["node"].Value,
                _settings["account"].Value,
                _settings["email"].Value,
                _settings["displayName"].Value,
                _settings["memberOf"].Value,
                _settings["member"].Value
            };
            // Custom attributes are a comma-separated list, so "title,department" adds two names;
            // empty segments such as those in "a,,b" are dropped.
            if (!string.IsNullOrEmpty(_settings["customAttributes"].Value))
            {
                var customAttributes =
                    _settings["customAttributes"].Value.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
                mapping.AddRange(customAttributes);
            }
            // This check is case-sensitive, so a mapping that already holds "distinguishedname"
            // still gets "distinguishedName" added.
            if (!mapping.Contains("distinguishedName"))
            {
                mapping.Add("distinguishedName");
            }
            _props = mapping.Where(nodeProp => !string.IsNullOrEmpty(nodeProp)).ToArray();
            // For example, " DsRequired , ForceRediscovery" becomes ["dsrequired",
            // "forcerediscovery"]; a null setting becomes a single empty entry.
            _lcFlags = (_settings["lcFlags"].Value ?? "").ToLower(CultureInfo.InvariantCulture)
                .Split(new char[] {','}).Select(f => f.Trim()).ToArray();
            _flags = (_settings["flags"].Value ?? "").ToLower(CultureInfo.InvariantCulture)
                .Split(new char[] {','}).Select(f => f.Trim()).ToArray();
            // The checks run in this order because each needs the one before it: flags must be
            // parsed before validation and before the no_fqdn and connectionless options are read,
            // and _authType must be set before GetCredential uses it.
            ThrowIfInvalidFlag(_flags);
            _authType = GetAuthType(_settings["authType"].Value, _settings["username"].Value);
            // With the no_fqdn flag the host is not treated as a fully qualified DNS name; with
            // connectionless the identifier is set up for connectionless (UDP) LDAP.
            _ldapDirIdentifier = new LdapDirectoryIdentifier(_settings["host"].Value, !_flags.Contains("no_fqdn"),
                _flags.Contains("connectionless"));
            _networkCredential = GetCredential(_authType);
            ThrowIfInvalidSaslMethod(_settings["sasl"].Value);
        }

        /// <summary>
        /// Each call builds a new LdapConnection from the identifier and credential built in the
        /// constructor; the protocol version defaults to 3 when the setting is null.
        /// </summary>
        public virtual Connection CreateAdvancedLdapConnection()
        {
            LdapConnection ldapConnection =
                new LdapConnection(_ldapDirIdentifier, _networkCredential)
                {
                    AuthType = _authType,
                    Timeout = _timeOut
                };
            SessionOptionsUpdate(ldapConnection, _flags, _lcFlags, int.Parse(_settings["protocol"].Value ?? "3"));
            return new Connection(ldapConnection, _settings, _logger, _flags, _props);
        }

        private void ThrowIfInvalidFlag(string[] flags)
        {
            if (flags.Length == 0)
            {
                return;
            }

            var validFlagValues = new[]
            {
                "no_fqdn",
                "connectionless",
                "allprops",
                "securesocketlayer",
                "ssl",
                "tcpkeepalive",
                "autoreconnect",
                "rootdsecache",
                "sealing",
                "signing",
                "certdebug",
                "nocertverify",
                "noclientcert"
            };

            foreach (var flag in flags)
            {
                // Flags are compared after lowercasing and trimming, so an empty string or a
                // trailing comma passes; the first unknown flag is logged with the connector name
                // and aborts construction.
                if (!string.IsNullOrEmpty(flag) && !validFlagValues.Contains(flag.ToLowerInvariant().Trim()))
                {
                    Log(LogType.Error, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Invalid flag value::" + flag);
                    throw new UdcException(
                        new UdcLocalizedResource(
                            () =>
                                QRS.repository_userdirectoryconnectors_advancedldap_flag_attribute_is_invalid,
                            _settings["name"].Value));
                }
            }
        }

        private void ThrowIfInvalidSaslMethod(string saslMethod)
        {
            string[] validSaslValue = {"gssapi", "external", "gss-spnego", "digest-md5"};
            // A missing or blank SASL setting means no SASL method is used; any other value must
            // match one of the four names, ignoring case and surrounding spaces.
            if (string.IsNullOrEmpty(saslMethod) || saslMethod.Trim() == "")
            {
                return;
            }
            if (!validSaslValue.Contains(saslMethod.ToLowerInvariant().Trim()))
            {
                Log(LogType.Error, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Invalid sasl method::" + saslMethod);
                throw new UdcException(
                    new UdcLocalizedResource(
                        () =>
                            QRS.repository_userdirectoryconnectors_advancedldap_sasl_attribute_is_invalid,
                        _settings["name"].Value));
            }
        }

        private NetworkCredential GetCredential(AuthType authType)
        {
            // An anonymous bind gets an empty credential and never reads the username or password
            // settings.
            if (authType == AuthType.Anonymous)
            {
                Log(LogType.Info, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Credential::Anonymous");
                return new NetworkCredential();
            }
            // For any other auth type the username setting is read directly, so it must be
            // present. A value such as "CORP\jdoe" is split at the backslash into domain "CORP"
            // and user "jdoe".
            if (_settings["username"].Value.Contains(@"\"))
            {
                var domainAndUser = _settings["username"].Value.Split('\\');
                Log(LogType.Info, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Credential::with domain");
                return new NetworkCredential(domainAndUser[1], _settings["password"].Value, domainAndUser[0]);
            }
            Log(LogType.Info, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Credential::without domain");
            return new NetworkCredential(_settings["username"].Value, _settings["password"].Value);
        }

        private void SessionOptionsUpdate(LdapConnection ldapConnection, string[] flags, string[] locatorFlags,
            int protocolVersion)
        {
            // SSL is switched on by either the "securesocketlayer" or the "ssl" flag, and this is
            // applied on every operating system.
            ldapConnection.SessionOptions.SecureSocketLayer = flags.Contains("securesocketlayer") || flags.Contains("ssl");
            ldapConnection.SessionOptions.ProtocolVersion = protocolVersion;
            X509Certificate2 certificate2 = null;
            if (!string.IsNullOrEmpty(_settings["certPath"].Value))
            {
                var certPath = _settings["certPath"].Value;
                // A PKCS#12 file is opened with a null password; any other content type is loaded
                // as a single certificate.
                certificate2 = X509Certificate2.GetCertContentType(certPath) == X509ContentType.Pkcs12
                    ? X509CertificateLoader.LoadPkcs12FromFile(certPath, null)
                    : X509CertificateLoader.LoadCertificateFromFile(certPath);
            }
            // The client certificate and the options below are taken only by the Windows LDAP
            // client; libldap (Linux, macOS) rejects each of them.
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            // The certificate is attached only here, after the Windows check, so on other
            // platforms a configured certPath is loaded but not used.
            if (certificate2 != null)
            {
                ldapConnection.ClientCertificates.Add(certificate2);
            }
            ldapConnection.SessionOptions.TcpKeepAlive = flags.Contains("tcpkeepalive");
            ldapConnection.SessionOptions.AutoReconnect = flags.Contains("autoreconnect");
            ldapConnection.SessionOptions.RootDseCache = flags.Contains("rootdsecache");
            ldapConnection.SessionOptions.Sealing = flags.Contains("sealing");
            ldapConnection.SessionOptions.Signing = flags.Contains("signing");
            // The original SASL text is passed as given, not lowercased; ThrowIfInvalidSaslMethod
            // has already limited it to the accepted names.
            if (!string.IsNullOrWhiteSpace(_settings["sasl"].Value))
            {
                ldapConnection.SessionOptions.SaslMethod = _settings["sasl"].Value;
            }
            // The locator flag is reset and then built by OR-ing each enum member whose lowercased
            // name appears in the locator flag list. For example, "dsrequired,forcerediscovery"
            // yields DSRequired | ForceRediscovery, and unknown names are silently ignored.
            ldapConnection.SessionOptions.LocatorFlag = LocatorFlags.None;
            var names = Enum.GetNames(typeof (LocatorFlags));
            foreach (var flagName in names)
            {
                LocatorFlags flagValue;
                if (!locatorFlags.Contains(flagName.ToLower(CultureInfo.InvariantCulture))) continue;
                // TryParse is given a name taken from Enum.GetNames, so it succeeds for every name
                // that reaches this point.
                if (Enum.TryParse(flagName, true, out flagValue))
                {
                    ldapConnection.SessionOptions.LocatorFlag = ldapConnection.SessionOptions.LocatorFlag | flagValue;
                }
            }
            if (flags.Contains("certdebug"))
            {
                ldapConnection.SessionOptions.VerifyServerCertificate =
                    (ldapCon, certificate) => ValidateCert(certificate);
            }
            // This check comes after certdebug, so when both flags are set this callback replaces
            // the logging validator and every server certificate is accepted.
            if (flags.Contains("nocertverify"))
            {
                ldapConnection.SessionOptions.VerifyServerCertificate =
                    (ldapCon, serverCertificate) => true;
            }
            if (flags.Contains("noclientcert"))
            {
                // Returning null from this callback means no client certificate is offered to the
                // server.
                ldapConnection.SessionOptions.QueryClientCertificate =
                    (con, trustedCAs) => null;
            }
        }

        /// <summary>
        /// A recognised auth type wins. Otherwise the choice falls back on the username: "foo" with
        /// username "jdoe" gives Basic, and an empty config with no username gives Anonymous.
        /// </summary>
        private AuthType GetAuthType(string authConfig, string userName)
        {
            var authentication = (authConfig ?? "").ToLowerInvariant();
            if (!string.IsNullOrEmpty(authentication) && _authTypeColl.ContainsKey(authentication))
            {
                return _authTypeColl[authentication];
            }
            return !string.IsNullOrEmpty(userName) ? AuthType.Basic : AuthType.Anonymous;
        }

        internal void Log(LogType type, string msg)
        {
            // A null logger is allowed, and messages are then dropped.
            _logger?.Invoke(type, msg);
        }

        /// <summary>
        /// Only a certificate that passes X509Certificate2.Verify is accepted; every other path
        /// returns false. The chain is built afterwards, without revocation checks, purely to log
        /// why validation failed.
        /// </summary>
        private bool ValidateCert(X509Certificate certificate)
        {
            try
            {
                using (var cert = new X509Certificate2(certificate))
                {
                    if (cert.Verify())
                    {
                        Log(LogType.Info, "VerifyServerCertificate::Verify returned true");
                        return true;
                    }

                    var chain = new X509Chain
                    {
                        ChainPolicy = {RevocationMode = X509RevocationMode.NoCheck}
                    };
                    using (chain)
                    {
                        // If the chain builds without revocation checks while Verify failed, the
                        // likely cause is revocation checking, and this is logged before
                        // rejecting.
                        if (chain.Build(cert))
                        {
                            Log(LogType.Error,
                                "VerifyServerCertificate::Certificate chain Build() returned true;But Certificate Verify() returned false");
                            return false;
                        }
                        foreach (var chainStatus in chain.ChainStatus)
                        {
                            Log(LogType.Info,
                                string.Format("VerifyServerCertificate::Chain error:{0},{1}", chainStatus.Status,
                                    chainStatus.StatusInformation));
                        }
                    }
                }
                Log(LogType.Error, "VerifyServerCertificate::Verify() returned false");
                return false;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Errors while reading or checking the certificate are logged and treated as a
                // rejection rather than thrown to the LDAP client.
                Log(LogType.Error, String.Format("VerifyServerCertificate::Cryptographic exception occurred:{0}", ex));
                return false;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, String.Format("VerifyServerCertificate::exception occurred:{0}", ex));
                return false;
            }
        }
    }
}
