using Microsoft.AspNetCore.Builder;

namespace DallaTra.Tests;

/// <summary>Starts the server stand-in on a free loopback port and points DALLATRA_SERVER at it.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private readonly WebApplication _app = Server.Program.Build(["--urls", "http://127.0.0.1:0"]);

    public Uri Address { get; private set; } = null!;

    public Uri SignalingEndpoint => new UriBuilder(Address) { Scheme = "ws", Path = "/ws" }.Uri;

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        Address = new Uri(_app.Urls.Single());
        Environment.SetEnvironmentVariable("DALLATRA_SERVER", Address.ToString());
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
