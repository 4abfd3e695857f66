/*
 * Starts one in-memory GaltaRen host shared by the class and checks the health text, the Swagger
 * document and UI, and that the setup endpoint answers 403 to a plain request for the qrs section.
 */
using System.Net;

namespace GaltaRen.Tests;

public class StartupTests : IClassFixture<GaltaRenFactory>
{
    private readonly GaltaRenFactory _factory;

    public StartupTests(GaltaRenFactory factory) => _factory = factory;

    [Fact]
    public async Task StartsWithHealthSwaggerAndGuardedSetup()
    {
        HttpClient client = _factory.CreateClient(new() { BaseAddress = new Uri("https://localhost") });

        Assert.Contains("galtaren", await client.GetStringAsync("/health"));
        string swagger = await client.GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("/v1/setup/pg_setup", swagger, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("/health", swagger, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/swagger/index.html")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/v1/setup/setup?section=qrs")).StatusCode);
    }
}
