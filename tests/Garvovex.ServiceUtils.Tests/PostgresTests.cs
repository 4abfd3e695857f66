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

    private static string Cipher(string password, DataProtectionScope scope) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(password), null, scope));

    [Fact]
    public async Task ConnectsWithMachineCipheredPassword()
    {
        var factory = new DbConnectionFactory(NullLoggerFactory.Instance) { Cipher = new MachineKeyDataCipher() };

        await using NpgsqlConnection connection = await factory.ConnectAsync(Config(Cipher("s3cret", DataProtectionScope.LocalMachine)));

        Assert.Equal(System.Data.ConnectionState.Open, connection.State);
        Assert.Contains("password=s3cret", factory.ConnectionString);
    }

    [Fact]
    public void PasswordCipheredOtherwiseIsRefused()
    {
        var factory = new DbConnectionFactory(NullLoggerFactory.Instance) { Cipher = new MachineKeyDataCipher() };

        Assert.ThrowsAny<CryptographicException>(() => factory.Create(Config(Cipher("s3cret", DataProtectionScope.CurrentUser))));
        Assert.Throws<ArgumentException>(() => factory.Create(new PostgresConfiguration { Host = "127.0.0.1" }));
    }

    [Fact]
    public async Task SubscriberReceivesInsertedMessage()
    {
        var config = new EventSourceConfiguration { Postgres = Config(), Target = "tests", NotificationTimeout = 30 };
        var factory = new DbConnectionFactory(NullLoggerFactory.Instance) { Debug = true };
        await using (NpgsqlConnection setup = await factory.ConnectAsync(config.Postgres))
        await using (var command = setup.CreateCommand())
        {
            command.CommandText = @"
CREATE TABLE IF NOT EXISTS sensemq (id bigserial PRIMARY KEY, topic text NOT NULL, target text NOT NULL,
    data text NOT NULL, createddate timestamptz NOT NULL DEFAULT now());
CREATE OR REPLACE FUNCTION sensemq_notify() RETURNS trigger AS $$
BEGIN
    PERFORM pg_notify('messageadded', json_build_object('topic', NEW.topic, 'target', NEW.target)::text);
    RETURN NEW;
END $$ LANGUAGE plpgsql;
DROP TRIGGER IF EXISTS sensemq_added ON sensemq;
CREATE TRIGGER sensemq_added AFTER INSERT ON sensemq FOR EACH ROW EXECUTE FUNCTION sensemq_notify();";
            await command.ExecuteNonQueryAsync();
        }

        using ServiceProvider services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IDbConnectionFactory>(factory)
            .AddSingleton(config)
            .AddMessageQueue()
            .BuildServiceProvider();
        var queue = services.GetRequiredService<IMessageQueue>();
        var received = new TaskCompletionSource<Message<Dictionary<string, string>>>();
        queue.Subscribe<Dictionary<string, string>>("greeting", message =>
        {
            received.TrySetResult(message);
            return Task.CompletedTask;
        });
        queue.Start();
        await Task.Delay(500);

        await using (NpgsqlConnection publisher = await factory.ConnectAsync(config.Postgres))
        await using (var insert = new NpgsqlCommand("INSERT INTO sensemq (topic, target, data) VALUES (@topic, @target, @data)", publisher))
        {
            insert.Parameters.AddWithValue("topic", "greeting");
            insert.Parameters.AddWithValue("target", config.Target);
            insert.Parameters.AddWithValue("data", "{\"text\":\"hello\"}");
            await insert.ExecuteNonQueryAsync();
        }

        Message<Dictionary<string, string>> got = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("hello", got.Payload["text"]);
        Assert.Equal("greeting", got.Topic);
        queue.Stop();
    }
}
