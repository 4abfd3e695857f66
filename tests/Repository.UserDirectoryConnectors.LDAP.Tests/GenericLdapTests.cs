/*
 * Tests the generic LDAP connector and the ActiveDirectory connector without a server. The fake
 * wrappers answer from plain dictionaries. Directory records each bind as "path username authType"
 * and each search filter, and it answers a filter from Answers or with nothing. Connector
 * configures a TestApacheDs by setting name; the tests then check the recorded binds and filters
 * and the entities that SyncUsers returns. The last tests call the static path, escape and
 * domain-name helpers directly.
 */
using System.DirectoryServices;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;
using Repository.UserDirectoryConnectors.LDAP.Support;
using Repository.UserDirectoryConnectors.LDAP.Wrappers;

namespace Repository.UserDirectoryConnectors.LDAP.Tests;

/// <summary>
/// GenericLDAP, ApacheDs and ActiveDirectory through their virtual wrappers (ADSI runs on Windows only):
/// the fake directory answers each search filter with the entries the test gives it.
/// </summary>
public class GenericLdapTests
{
    private const string People = "ou=people,dc=example,dc=org";

    private sealed class Values(object[] values) : LDAPResultValues(null)
    {
        /// <summary>
        /// Serves a fixed value array in place of a directory value collection.
        /// </summary>
        public override object this[int ix] => values[ix];
        public override int Count => values.Length;
        public override IEnumerable<T> OfType<T>() => values.OfType<T>();
    }

    private sealed class Properties(Dictionary<string, object[]> properties) : LDAPResultProperties(null)
    {
        /// <summary>
        /// The indexer throws KeyNotFoundException for a missing attribute, so any read made
        /// without checking Contains first fails the test.
        /// </summary>
        public override LDAPResultValues this[string propName] => new Values(properties[propName]);
        public override bool Contains(string propName) => properties.ContainsKey(propName);
    }

    private sealed class Result(string dn, Dictionary<string, object[]> properties) : LDAPResult(null)
    {
        public override LDAPResultProperties Properties => new Properties(properties);
        /// <summary>
        /// The DN sits behind a server URL; the connector reports the bare DN as ExternalId.
        /// </summary>
        public override string Path => "LDAP://dc1.example.org/" + dn;
    }

    private sealed class Node(string path, bool hasChildren, List<LDAPNode> children = null) : LDAPNode(null)
    {
        public override object NativeObject => this;
        public override string Path => path;
        public override List<LDAPNode> Children => children ?? [];
        public override bool HasChildren() => hasChildren;
    }

    private sealed class Searcher(IEnumerable<LDAPResult> results) : LDAPSearcher(null)
    {
        public override int PageSize { get; set; }
        public override TimeSpan ClientTimeout { get; set; }
        public override IEnumerable<LDAPResult> FindAll() => results;
        public override void Dispose() { }
    }

    private sealed class Directory : LDAPInstantiator
    {
        /// <summary>
        /// Bind log with one entry per NewNode call: path, user name and authentication type.
        /// </summary>
        public readonly List<string> Nodes = [];
        /// <summary>
        /// Search filters in the order they were issued.
        /// </summary>
        public readonly List<string> Queries = [];
        public readonly Dictionary<string, LDAPResult[]> Answers = [];
        /// <summary>
        /// Decides whether a server node, meaning a path without '=', reports children; a DN path
        /// always does.
        /// </summary>
        public bool HostHasChildren = true;

        public override LDAPNode NewNode(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Nodes.Add($"{path} {username} {authenticationType}");
            // A GC: path yields one child whose DN ActiveDirectory uses for its default Path.
            return path == "GC:"
                ? new Node(path, true, [new Node("GC://dc1.example.org/DC=example,DC=org", false)])
                : new Node(path, HostHasChildren || path.Contains('='));
        }

        public override LDAPSearcher NewSearcher(LDAPNode searchRoot, string filter, string[] propertiesToLoad, SearchScope searchScope)
        {
            Queries.Add(filter);
            // A filter without a prepared answer returns no results.
            return new Searcher(Answers.GetValueOrDefault(filter, []));
        }
    }

    private sealed class TestApacheDs(Directory directory) : ApacheDs
    {
        protected override LDAPInstantiator Instantiator => directory;
    }

    private sealed class TestActiveDirectory(Directory directory) : ActiveDirectory
    {
        protected override LDAPInstantiator Instantiator => directory;
    }

    /// <summary>
    /// Places the entry under ou=people by default; cn is the uid in upper case.
    /// </summary>
    private static Result Person(string uid, string ou = "people") => new($"uid={uid},ou={ou},dc=example,dc=org", new()
    {
        ["objectClass"] = ["top", "inetOrgPerson"], ["uid"] = [uid], ["cn"] = [uid.ToUpperInvariant()], ["mail"] = [uid + "@example.org"]
    });

    private static Result Group(string cn, params string[] members) => new($"cn={cn},ou=groups,dc=example,dc=org", new()
    {
        ["objectClass"] = ["groupOfNames"], ["cn"] = [cn], ["member"] = members
    });

    /// <summary>
    /// Sets the shared localized resource manager before the connector is built. Settings are
    /// looked up by IdName, so a wrong name throws KeyNotFoundException. The defaults for name and
    /// Path are set first, and any settings passed in override them.
    /// </summary>
    private static TestApacheDs Connector(Directory directory, params (string Name, string Value)[] settings)
    {
        UdcLocalizedResource.ResourceManager = QRS.ResourceManager;
        var connector = new TestApacheDs(directory);
        var byName = connector.GetConfiguration().ToDictionary(s => s.IdName);
        byName["User directory name"].Value = "EXAMPLE";
        byName["Path"].Value = "ldap://dc1.example.org/" + People;
        foreach (var (name, value) in settings)
            byName[name].Value = value;
        return connector;
    }

    [Fact]
    public void SetupBindsToTheServerAndSyncFetchesUsersAndGroupsInOneQuery()
    {
        var directory = new Directory();
        directory.Answers["(|(objectClass=inetOrgPerson)(objectClass=groupOfNames))"] =
            [Person("alice"), Person("dave", "other"), Group("sales", $"uid=alice,{People}")];
        // Auth type is a comma list of AuthenticationTypes flags, recorded back as "Secure,
        // Sealing".
        var connector = Connector(directory, ("User name", "cn=reader"), ("Password", "pw"), ("Auth type", "Secure,Sealing"));

        Assert.True(connector.Setup(null));
        // The only bind goes to the server URL alone, with an upper-case scheme and no base DN,
        // while this host node reports children.
        Assert.Equal(["LDAP://dc1.example.org cn=reader Secure, Sealing"], directory.Nodes);
        Assert.Equal("EXAMPLE", connector.UserDirectoryName);

        var entities = connector.SyncUsers();
        // dave lies outside the People path and is left out; the group comes back with an empty
        // Account and is not a user.
        Assert.Equal(["alice", ""], entities.Select(e => e.Account));
        Assert.Equal($"uid=alice,{People}", entities[0].ExternalId);
        Assert.Equal(["Email:alice@example.org"], entities[0].Attributes.Select(a => a.Type + ":" + a.Id));
        Assert.False(entities[1].IsUser);
        // The group's member appears as an attribute of type INVALID that carries alice's DN.
        Assert.Equal([$"INVALID:uid=alice,{People}"], entities[1].Attributes.Select(a => a.Type + ":" + a.Id));

        var renamed = Connector(directory, ("Attribute name of node type", "objectCategory"));
        renamed.Setup(null);
        renamed.SyncUsers();
        // Renaming the node-type attribute changes only the attribute name in the combined filter.
        Assert.Equal("(|(objectCategory=inetOrgPerson)(objectCategory=groupOfNames))", directory.Queries[^1]);
    }

    [Fact]
    public void OptimizedSyncResolvesNestedGroupsRoundByRound()
    {
        var directory = new Directory();
        // Optimized sync asks for all named users in one filter, with a*() escaped to a\2A\28\29.
        directory.Answers["(&(objectClass=inetOrgPerson)(|(uid=alice)(uid=a\\2A\\28\\29)))"] = [Person("alice")];
        directory.Answers[$"(&(objectClass=groupOfNames)(|(member=uid=alice,{People})))"] = [Group("sales", $"uid=alice,{People}")];
        directory.Answers["(&(objectClass=groupOfNames)(|(member=cn=sales,ou=groups,dc=example,dc=org)))"] =
            [Group("staff", "cn=sales,ou=groups,dc=example,dc=org"), Group("sales")];
        var connector = Connector(directory, ("Use optimized query", "true"));
        connector.Setup(null);

        // Traced: query 1 finds alice; query 2 finds the groups with alice as a member, which is
        // sales; query 3 finds the groups containing sales, which are staff and a repeat of sales
        // that is not added again; query 4, for staff's groups, finds nothing. The rounds stop
        // there, after 4 queries.
        var entities = connector.SyncUsers("alice", "a*()");
        Assert.Equal(["alice", "sales", "staff"], entities.Select(e => e.FullName.ToLowerInvariant()));
        Assert.Equal(4, directory.Queries.Count);
        Assert.Equal("(&(objectClass=groupOfNames)(|(member=cn=staff,ou=groups,dc=example,dc=org)))", directory.Queries[3]);
    }

    [Fact]
    public void SetupChecksThePathAndCredentialsAndSyncNeedsSetup()
    {
        // The host has no children, so setup binds to the server and then to the full path.
        var directory = new Directory { HostHasChildren = false };
        var secure = Connector(directory, ("Path", "ldaps://dc1.example.org/" + People));
        // Syncing before Setup is refused.
        Assert.Throws<UdcException>(() => secure.SyncUsers());
        secure.Setup(null);
        Assert.Equal(["LDAP://dc1.example.org:636  FastBind", $"LDAP://dc1.example.org:636/{People}  FastBind"], directory.Nodes);

        // A path without a scheme is refused.
        var badPath = Assert.Throws<InvalidLdapPathException>(() => Connector(directory, ("Path", "dc1.example.org")).Setup(null));
        Assert.Equal("Invalid LDAP path: dc1.example.org", badPath.Message);

        var noPassword = Assert.Throws<InvalidUserInputException>(() => Connector(directory, ("User name", "cn=reader")).Setup(null));
        Assert.Equal("A blank password is not allowed when a user name is given.", noPassword.Message);

        // An unknown flag name surfaces as the generic setup error.
        var badAuth = Assert.Throws<UdcException>(() => Connector(directory, ("Auth type", "Secure,Magic")).Setup(null));
        Assert.Equal("Error setting up the connection to the LDAP server.", badAuth.Message);
    }

    [Fact]
    public void ActiveDirectoryTakesItsPathFromTheGlobalCatalogAndSplitsIt()
    {
        var directory = new Directory();
        var connector = new TestActiveDirectory(directory);
        Assert.Equal("LDAP://dc1.example.org/DC=example,DC=org", (string)connector.GetConfiguration().First(s => s.IdName == "Path"));

        // The leading space is trimmed; the port is dropped from server but kept in the upper-case
        // LDAPS RootDSE path.
        LDAPRoot.ExtractCorrectAdPath(" ldaps://dc1.example.org:3269/DC=example,DC=org", (_, _) => { }, out var server, out var ncName, out var rootDse);
        Assert.Equal(("dc1.example.org", "DC=example,DC=org", "LDAPS://dc1.example.org:3269/RootDSE"), (server, ncName, rootDse));
    }

    [Fact]
    public void FiltersAreEscapedAndDomainNamesParsedInAnyCase()
    {
        // The parentheses and the asterisk become \28, \29 and \2A.
        Assert.Equal(@"cn=a\28b\29\2A", FilterSupport.EscapeFilter("cn=a(b)*"));
        // The existing \2A escape is left alone, while the backslash before G, which is not a hex
        // pair, is doubled.
        Assert.Equal(@"a\2Ab\\G", FilterSupport.EscapeFilter(@"a\2Ab\G"));
        // Parse returns the first dc value, and TryParse matches DC in any case. With no dc,
        // TryParse returns an empty string while Parse throws.
        Assert.Equal("example", DomainNameParser.Parse("uid=alice,ou=people,dc=example,dc=org"));
        Assert.Equal("server", DomainNameParser.TryParse("CN=x,DC=server,DC=domain"));
        Assert.Equal("", DomainNameParser.TryParse("cn=x,o=org"));
        Assert.Throws<ArgumentException>(() => DomainNameParser.Parse("cn=x,o=org"));
        Assert.Throws<ArgumentNullException>(() => DomainNameParser.Parse(null));
    }
}
