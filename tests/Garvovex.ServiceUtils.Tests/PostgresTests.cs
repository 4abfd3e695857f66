using System.Security.Cryptography;
using System.Text;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.MessageQueue;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Configuration;
using Garvovex.ServiceUtils.MessageQueue.Postgres.Extensions;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Garvovex.ServiceUtils.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Garvovex.ServiceUtils.Tests;

public class PostgresTests
{
    private static PostgresConfiguration Config(string password = null) => new()
    {
        Host = "127.0.0.1",
        Port = int.Parse(Environment.GetEnvironmentVariable("TEST_PG_PORT") ?? "5432"),
        Database = "postgres",
        Username = "postgres",
        Password = password
    };

    /// <summary>
    /// Protects the UTF-16 bytes of the password with DPAPI under the given scope and no extra
    /// entropy, then Base64-encodes them, so the factory's cipher has to work under the matching
    /// scope.
    /// </summary>
    private static string Cipher(string password, DataProtectionScope scope) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(password), null, scope));

    [Fact]
    public async Task ConnectsWithMachineCipheredPassword()
    {
        // MachineKeyDataCipher matches the LocalMachine scope used below, so the factory can
        // recover the plaintext before it connects.
        var factory = new DbConnectionFactory(NullLoggerFactory.Instance) { Cipher = new MachineKeyDataCipher() };

        await using NpgsqlConnection connection = await factory.ConnectAsync(Config(Cipher("s3cret", DataProtectionScope.LocalMachine)));

        Assert.Equal(System.Data.ConnectionState.Open, connection.State);
        // ConnectionString holds the recovered plaintext, which shows the cipher ran instead of
        // the Base64 text being sent.
        Assert.Contains("password=s3cret", factory.ConnectionString);
    }

    [Fact]
    public void PasswordCipheredOtherwiseIsRefused()
    {
        var factory = new DbConnectionFactory(NullLoggerFactory.Instance) { Cipher = new MachineKeyDataCipher() };

        // Ciphertext made under CurrentUser scope fails under the machine-key cipher; ThrowsAny
        // also accepts subclasses of CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => factory.Create(Config(Cipher("s3cret", DataProtectionScope.CurrentUser))));
        Assert.Throws<ArgumentException>(() => factory.Create(new PostgresConfiguration { Host = "127.0.0.1" }));
    }

    private static async Task<ServiceProvider> QueueServices(DbConnectionFactory factory, EventSourceConfiguration config)
    {
        // The setup connection and command are disposed before the container is built; the script
        // runs again on every call, once per test.
        await using (NpgsqlConnection setup = await factory.ConnectAsync(config.Postgres))
        await using (var command = setup.CreateCommand())
        {
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sensemq.sql"));
            await command.ExecuteNonQueryAsync();
        }

        // Registering this factory instance and config object means the queue resolved here shares
        // them with Publish, including Target.
        return new ServiceCollection()
            .AddLogging()
            .AddSingleton<IDbConnectionFactory>(factory)
            .AddSingleton(config)
            .AddMessageQueue()
            .BuildServiceProvider();
    }

    private static async Task Publish(DbConnectionFactory factory, EventSourceConfiguration config, string topic, string data)
    {
        await using NpgsqlConnection publisher = await factory.ConnectAsync(config.Postgres);
        await using var insert = new NpgsqlCommand("INSERT INTO sensemq (topic, target, data) VALUES (@topic, @target, @data)", publisher);
        insert.Parameters.AddWithValue("topic", topic);
        insert.Parameters.AddWithValue("target", config.Target);
        insert.Parameters.AddWithValue("data", data);
        await insert.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task SubscriberReceivesInsertedMessage()
    {
        var config = new EventSourceConfiguration { Postgres = Config(), Target = "tests", NotificationTimeout = 30 };
        var factory = new DbConnectionFactory(NullLoggerFactory.Instance) { Debug = true };
        using ServiceProvider services = await QueueServices(factory, config);
        var queue = services.GetRequiredService<IMessageQueue>();
        // TrySetResult rather than SetResult, so a second delivery to the handler does not throw.
        var received = new TaskCompletionSource<Message<Dictionary<string, string>>>();
        queue.Subscribe<Dictionary<string, string>>("greeting", message =>
        {
            received.TrySetResult(message);
            return Task.CompletedTask;
        });
        queue.Start();
        // Gives the started queue time to begin listening before the row is inserted.
        await Task.Delay(500);

        await Publish(factory, config, "greeting", "{\"text\":\"hello\"}");

        // WaitAsync turns a lost message into a TimeoutException after 20 seconds instead of a
        // hung test.
        Message<Dictionary<string, string>> got = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("hello", got.Payload["text"]);
        Assert.Equal("greeting", got.Topic);

        queue.Stop();
        queue.Start();
        await Task.Delay(500);
        // The handler closure captures the variable received, not its value, so the restarted
        // queue completes this fresh source.
        received = new TaskCompletionSource<Message<Dictionary<string, string>>>();
        await Publish(factory, config, "greeting", "{\"text\":\"again\"}");
        Assert.Equal("again", (await received.Task.WaitAsync(TimeSpan.FromSeconds(20))).Payload["text"]);
        queue.Stop();
    }

    [Fact]
    public async Task UnreadablePayloadIsDroppedAndDoesNotHoldBackLaterMessages()
    {
        var config = new EventSourceConfiguration { Postgres = Config(), Target = "tests", NotificationTimeout = 1 };
        var factory = new DbConnectionFactory(NullLoggerFactory.Instance) { Debug = true };
        using ServiceProvider services = await QueueServices(factory, config);
        // Both rows exist before the queue is built or started, so they have to be picked up as
        // rows already waiting.
        await Publish(factory, config, "unreadable", "not json");
        await Publish(factory, config, "unreadable", "{\"text\":\"after\"}");

        var queue = services.GetRequiredService<IMessageQueue>();
        var received = new TaskCompletionSource<Message<Dictionary<string, string>>>();
        queue.Subscribe<Dictionary<string, string>>("unreadable", message =>
        {
            received.TrySetResult(message);
            return Task.CompletedTask;
        });
        queue.Start();

        Message<Dictionary<string, string>> got = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The first delivery has to be the second row: the row whose data is not JSON never
        // reaches the handler and does not block the row after it.
        Assert.Equal("after", got.Payload["text"]);
        queue.Stop();
    }
}
