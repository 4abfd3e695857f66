// Example service for 006's message queue: builds the queue as a service using the library does, subscribes
// to the topics named and prints each message its handler receives, until Ctrl-C or standard input closes.
// Usage: MessageQueue ["Setting=Value" ...] topic [topic ...]
// Settings are those of EventSourceConfiguration: Postgres:Host, Postgres:Port, Postgres:Database,
// Postgres:Username, Postgres:Password (ciphered, as in a service's settings), Target, NotificationTimeout, ...
using Garvovex.ServiceUtils.MessageQueue;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Extensions;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var topics = args.Where(a => !a.Contains('=')).ToArray();
var config = new ConfigurationBuilder().AddCommandLine(args.Where(a => a.Contains('=')).ToArray()).Build()
    .Get<EventSourceConfiguration>();
if (topics.Length == 0 || config?.Postgres == null)
{
    Console.Error.WriteLine("Usage: MessageQueue Postgres:Host=... Postgres:Port=... Postgres:Database=... Postgres:Username=... Target=... topic [topic ...]");
    return 2;
}

using var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace))
    .AddSingleton<IDbConnectionFactory>(sp => new DbConnectionFactory(sp.GetRequiredService<ILoggerFactory>())
    {
        Cipher = new MachineKeyDataCipher()
    })
    .AddSingleton(config)
    .AddMessageQueue()
    .BuildServiceProvider();
var queue = services.GetRequiredService<IMessageQueue>();
foreach (var topic in topics)
{
    queue.Subscribe<JToken>(topic, message =>
    {
        Console.WriteLine($"{message.Topic} #{message.Id}: {message.Payload.ToString(Formatting.None)}");
        return Task.CompletedTask;
    });
}

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
queue.Start();
Console.WriteLine($"Listening for target '{config.Target}' on {string.Join(", ", topics)}");
await Task.WhenAny(stop.Task, Task.Run(() => Console.In.ReadToEnd()));
queue.Stop();
Console.WriteLine("Stopped");
return 0;
