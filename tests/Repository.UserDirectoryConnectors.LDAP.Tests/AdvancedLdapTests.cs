/*
 * Runs AdvancedLDAP against a local slapd on TEST_LDAP_PORT, whose directory holds the users
 * alice, bob and carol and the groups sales and staff. Connector configures a connector by setting
 * values on the objects its GetConfiguration returns: first the shared base values, then any
 * overrides for the test. Names reduces the synced entities to sorted strings so that results
 * compare as arrays. The tests cover a full sync, filtered and nested-group syncs, and the errors
 * raised for bad settings or an unreachable server.
 */
using System.DirectoryServices.Protocols;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP.Tests;

/// <summary>
/// AdvancedLDAP against the slapd that scripts/test.sh starts with 002's example directory.
/// </summary>
public class AdvancedLdapTests
{
    private static AdvancedLDAP Connector(params (string Name, string Value)[] extra)
    {
        // Set before each connector, so that the messages checked in the last test come from
        // QRS.ResourceManager.
        UdcLocalizedResource.ResourceManager = QRS.ResourceManager;
        var connector = new AdvancedLDAP();
        var settings = connector.GetConfiguration().ToDictionary(s => s.IdName);
        settings["User directory name"].Value = "example";
        settings["Host"].Value = "127.0.0.1:" + Environment.GetEnvironmentVariable("TEST_LDAP_PORT");
        settings["Base DN"].Value = "dc=example,dc=org";
        settings["Attribute name of account"].Value = "uid";
        settings["Attribute name of display name"].Value = "cn";
        settings["Attribute value of node type identifying a group"].Value = "groupOfNames";
        // Overrides come after the base values, so they win. A name that is not a setting throws
        // KeyNotFoundException.
        foreach (var (name, value) in extra)
            settings[name].Value = value;
        return connector;
    }

    private static string[] Names(IEnumerable<UdcEntity> entities) =>
        entities.Select(e => (e.IsUser ? "user " : "group ") + e.ExternalId.Split(',')[0]).Order().ToArray();

    [Fact]
    public void SetupThenSyncAllUsersAndGroupsInOneQuery()
    {
        var connector = Connector();
        var log = new List<string>();
        // Setup reports through the callback, and its lines are checked for the entry count of 5
        // below.
        Assert.True(connector.Setup((type, message) => log.Add(type + " " + message)));

        var entities = connector.SyncUsers();
        Assert.Equal(["group cn=sales", "group cn=staff", "user uid=alice", "user uid=bob", "user uid=carol"], Names(entities));
        var alice = entities.Single(e => e.Account == "alice");
        Assert.Equal("Alice Adams", alice.FullName);
        Assert.Equal("example", alice.UserDirectory);
        Assert.Equal(["Email alice@example.org", "MemberOf cn=sales,ou=groups,dc=example,dc=org"],
            alice.Attributes.Select(a => a.TypeAsEnum + " " + a.Id).Order());
        // staff lists sales as a member, which the nested-group checks in the next test rely on.
        var staff = entities.Single(e => e.FullName == "staff");
        Assert.Contains(staff.Attributes, a => a.TypeAsEnum == AttributeType.Member && a.Id == "cn=sales,ou=groups,dc=example,dc=org");
        Assert.Contains(log, line => line.Contains("Entries:5"));
        // A page size below the number of entries reads them page by page.
        Assert.Equal(Names(entities), Names(Connector(("Page size", "2")).SyncUsers()));
    }

    [Fact]
    public void FilteredSyncKeepsGroupsInGenericModeAndResolvesNestedGroupsInOptimizedMode()
    {
        // Syncing only alice and carol still returns both groups.
        Assert.Equal(["group cn=sales", "group cn=staff", "user uid=alice", "user uid=carol"],
            Names(Connector().SyncUsers("alice", "carol")));
        // A filter matching only bob keeps the groups as well.
        Assert.Equal(["group cn=sales", "group cn=staff", "user uid=bob"], Names(Connector(("LDAP Filter", "(uid=bob)")).SyncUsers()));
        // With uid as the node-type attribute and alice as the user value, only alice is returned
        // and no groups are.
        Assert.Equal(["user uid=alice"],
            Names(Connector(("Attribute name of node type", "uid"), ("Attribute value of node type identifying a user", "alice")).SyncUsers()));

        // Writes a self-signed client certificate, valid from yesterday to tomorrow, as PEM so
        // that the optimized connector has a certificate path to load.
        var certificate = Path.Combine(Environment.GetEnvironmentVariable("TEST_WORK")!, "client.pem");
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var self = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllText(certificate, self.ExportCertificatePem());
        }

        var optimized = Connector(("Use optimized query", "true"), ("Certificate path", certificate));
        // alice is in sales and sales is in staff, so alice gets both groups; carol gets only
        // staff.
        Assert.Equal(["group cn=sales", "group cn=staff", "user uid=alice"], Names(optimized.SyncUsers("alice")));
        Assert.Equal(["group cn=staff", "user uid=carol"], Names(optimized.SyncUsers("carol")));
    }

    [Fact]
    public void SyncFailsOnBadSettingsAndAnUnreachableServer()
    {
        // The flags list holds a value the connector does not accept, so the sync stops with this
        // message.
        var badFlag = Assert.Throws<UdcException>(() => Connector(("Flags", "ssl,fast")).SyncUsers());
        Assert.Equal("The flags setting of user directory example holds an invalid flag.", badFlag.Message);

        // A value that is only whitespace counts as empty.
        var noUserType = Assert.Throws<UdcException>(() =>
            Connector(("Attribute value of node type identifying a user", " ")).SyncUsers());
        Assert.Equal("The attribute value identifying a user is empty for user directory example.", noUserType.Message);

        // Port 1 has no listener, so the LdapException reaches the caller without being wrapped.
        Assert.Throws<LdapException>(() => Connector(("Host", "127.0.0.1:1")).SyncUsers());
    }
}
