// Example host for the user directory connectors: does the part of the repository's user directory
// loader (not in this repository) that runs a connector, and no more.
// Usage: UdcHost <connector type name> ["Setting IdName=Value" ...] [user name ...]
using System.Reflection;
using Garvovex.Sense.UserDirectoryConnector;
using Repository.Localization;

// Connectors are found by loading every matching assembly beside the executable and keeping its
// public concrete classes that implement IUserDirectoryConnector; an assembly that fails to load
// throws here, before any usage message.
var connectorTypes = Directory.GetFiles(AppContext.BaseDirectory, "Repository.UserDirectoryConnectors.*.dll")
    .Select(Assembly.LoadFrom)
    .SelectMany(assembly => assembly.GetExportedTypes())
    .Where(type => type.IsClass && !type.IsAbstract && typeof(IUserDirectoryConnector).IsAssignableFrom(type))
    .ToList();

// The first argument is matched by simple type name, case-sensitively; if two connectors share a
// name, the first one found wins.
var type = args.Length > 0 ? connectorTypes.FirstOrDefault(t => t.Name == args[0]) : null;
if (type == null)
{
    Console.Error.WriteLine("Usage: UdcHost <connector> [\"Setting=Value\" ...] [user ...]");
    Console.Error.WriteLine("Connectors: " + string.Join(", ", connectorTypes.Select(t => t.Name)));
    return 2;
}

UdcLocalizedResource.ResourceManager = QRS.ResourceManager;
// Activator.CreateInstance needs a public parameterless constructor and throws otherwise, here
// outside the try.
var connector = (IUserDirectoryConnector)Activator.CreateInstance(type)!;
try
{
    var settings = connector.GetConfiguration().ToList();
    foreach (var argument in args.Skip(1).Where(a => a.Contains('=')))
    {
        // Splits at the first '=', so values may contain '='; for Host=a=b the setting Host gets
        // a=b.
        var name = argument[..argument.IndexOf('=')];
        var setting = settings.FirstOrDefault(s => s.IdName == name)
                      ?? throw new ArgumentException("No setting named '" + name + "' in " + type.Name);
        setting.Value = argument[(name.Length + 1)..];
    }

    Console.WriteLine($"{type.FullName} ({connector.UserDirectoryTypeLocalizedName})");
    foreach (var setting in settings)
        Console.WriteLine($"  [{setting.LocalizedCategory}] {setting.IdName} ({setting.Type}) = {(setting.Secret ? "***" : setting.Value)}");

    connector.Setup((logType, message) => Console.WriteLine($"  {logType}: {message}"));
    // The arguments after the connector name that have no '=' are the users to sync; with none, an
    // empty array is passed.
    var users = connector.SyncUsers(args.Skip(1).Where(a => !a.Contains('=')).ToArray());
    Console.WriteLine($"{users.Count} entities from {connector.UserDirectoryName}:");
    foreach (var entity in users)
    {
        Console.WriteLine($"{(entity.IsUser ? "user" : "group")} {entity.Account} \"{entity.FullName}\" ({entity.ExternalId})");
        // Attributes may be null; the empty collection then prints nothing.
        foreach (var attribute in entity.Attributes ?? [])
            Console.WriteLine($"    {attribute.Type}: {attribute.Id}");
    }
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
    return 1;
}
finally
{
    connector.Dispose();
}
