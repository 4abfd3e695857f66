// Part of the QRS stand-in (see Program.cs): the repository's state, held in memory and seeded from a data file.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs.Qrs;

public class QrsStore
{
    private readonly JsonObject _root;

    public QrsStore(string seedJson)
    {
        _root = Camel(JsonNode.Parse(seedJson)).AsObject();
    }

    public JsonArray List(string collection)
    {
        lock (_root)
        {
            return _root[collection].DeepClone().AsArray();
        }
    }

    /// <summary>The user named "DIRECTORY\userid" or "UserDirectory=DIRECTORY; UserId=userid" (any case), or null.</summary>
    public JsonObject FindUser(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        string directory = null, userId = null;
        if (name.Contains('\\'))
        {
            var parts = name.Split('\\', 2);
            (directory, userId) = (parts[0], parts[1]);
        }
        else
        {
            foreach (var part in name.Split(';', ','))
            {
                var pair = part.Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("userdirectory", StringComparison.OrdinalIgnoreCase)) directory = pair[1].Trim();
                if (pair.Length == 2 && pair[0].Trim().Equals("userid", StringComparison.OrdinalIgnoreCase)) userId = pair[1].Trim();
            }
        }
        lock (_root)
        {
            return (JsonObject)_root["users"].AsArray().FirstOrDefault(u => Same(u["userDirectory"], directory) && Same(u["userId"], userId))?.DeepClone();
        }
    }

    /// <summary>Users matching a filter of clauses "field eq 'value'" joined by "and" (case-insensitive); an empty filter matches all.</summary>
    public JsonArray FilterUsers(string filter)
    {
        var clauses = new List<(string Field, string Value)>();
        if (!string.IsNullOrWhiteSpace(filter))
        {
            foreach (var clause in Regex.Split(filter.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                // Each clause must have the form field eq 'value', and any other clause ends the
                // call with a FormatException. The repository service's filters also accept other
                // operators, such as ne or sw, as well as or, all of which this stub turns away.
                var m = Regex.Match(clause, @"^\s*(\w+)\s+eq\s+'(.*)'\s*$", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new FormatException($"Unsupported filter clause: {clause}");
                }
                clauses.Add((char.ToLowerInvariant(m.Groups[1].Value[0]) + m.Groups[1].Value.Substring(1), m.Groups[2].Value.Replace("''", "'")));
            }
        }
        lock (_root)
        {
            return new JsonArray(_root["users"].AsArray().Where(u => clauses.All(c => Same(u[c.Field], c.Value))).Select(u => u.DeepClone()).ToArray());
        }
    }

    /// <summary>Stores a new item with a new id; refuses a duplicate of a unique field or a reference to an unknown item.</summary>
    public JsonObject Add(string collection, JsonObject body, string[] unique, params (string Path, string Collection)[] references)
    {
        var item = Camel(body).AsObject();
        lock (_root)
        {
            foreach (var field in unique)
            {
                if (string.IsNullOrEmpty((string)item[field]) && field != "prefix")
                {
                    throw new ArgumentException($"{field} is required");
                }
                if (_root[collection].AsArray().Any(o => Same(o[field], (string)item[field] ?? string.Empty)))
                {
                    throw new ArgumentException($"An item with {field} '{item[field]}' already exists");
                }
            }
            CheckReferences(item, references);
            item["id"] = Guid.NewGuid().ToString();
            item["modifiedDate"] = DateTime.UtcNow.ToString("o");
            if (collection != "tags")
            {
                item["tags"] ??= new JsonArray();
            }
            _root[collection].AsArray().Add(item);
            return item.DeepClone().AsObject();
        }
    }

    /// <summary>Replaces the item with this id by the body (null when there is none); refuses a reference to an unknown item.</summary>
    public JsonObject Replace(string collection, Guid id, JsonObject body, params (string Path, string Collection)[] references)
    {
        var item = Camel(body).AsObject();
        lock (_root)
        {
            var items = _root[collection].AsArray();
            var index = items.Select((o, i) => (o, i)).FirstOrDefault(x => Same(x.o["id"], id.ToString())).i;
            if (!Same(items.ElementAtOrDefault(index)?["id"], id.ToString()))
            {
                return null;
            }
            // The body's modifiedDate is not compared with the stored one, so a body read before
            // another change still overwrites the item. The repository service answers a PUT whose
            // modifiedDate is older than the stored one with 409 Conflict.
            CheckReferences(item, references);
            item["id"] = id.ToString();
            item["modifiedDate"] = DateTime.UtcNow.ToString("o");
            items[index] = item;
            return item.DeepClone().AsObject();
        }
    }

    /// <summary>The virtual proxy with this prefix when a proxy service lists it, else null.</summary>
    public JsonObject LinkedVirtualProxy(string prefix)
    {
        lock (_root)
        {
            var proxy = _root["virtualProxies"].AsArray().FirstOrDefault(p => Same(p["prefix"], prefix));
            var linked = proxy != null && _root["proxyServices"].AsArray()
                .Any(s => s["settings"]?["virtualProxies"]?.AsArray().Any(v => Same(v["id"], (string)proxy["id"])) == true);
            return linked ? (JsonObject)proxy.DeepClone() : null;
        }
    }

    private void CheckReferences(JsonObject item, (string Path, string Collection)[] references)
    {
        foreach (var (path, collection) in references)
        {
            JsonNode node = item;
            foreach (var name in path.Split('.'))
            {
                node = node?[name];
            }
            foreach (var reference in node?.AsArray() ?? new JsonArray())
            {
                if (!_root[collection].AsArray().Any(o => Same(o["id"], (string)reference?["id"])))
                {
                    throw new ArgumentException($"{path} refers to an unknown item {reference?["id"]}");
                }
            }
        }
    }

    private static bool Same(JsonNode node, string value) =>
        node != null && value != null && string.Equals(node.ToString(), value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Copy with camelCase property names, so that PascalCase bodies and the seed's names meet.</summary>
    private static JsonNode Camel(JsonNode node) => node switch
    {
        JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key.Length == 0 ? p.Key : char.ToLowerInvariant(p.Key[0]) + p.Key.Substring(1), Camel(p.Value)))),
        JsonArray a => new JsonArray(a.Select(Camel).ToArray()),
        _ => node?.DeepClone()
    };
}
