using DallaTra.App;

namespace DallaTra.Tests;

[Collection("server")]
public sealed class RemoteClientServiceTests : IDisposable
{
    private readonly string _sessionPath = Path.Combine(Directory.CreateTempSubdirectory("dallatra-").FullName, "app-session.json");
    private readonly string _username = "user" + Guid.NewGuid().ToString("N")[..8];

    public RemoteClientServiceTests(ServerFixture server) => _ = server;

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_sessionPath)!, true);

    private async Task<RemoteClientService> SignedInAsync()
    {
        var service = new RemoteClientService(_sessionPath);
        await service.RegisterAsync("Ana Souza", "ana@example.com", _username, "senha-forte");
        Assert.True(await service.LoginAsync(_username, "senha-forte"));
        return service;
    }

    [Fact]
    public async Task AccountSavesListsAndRemovesDevices()
    {
        var service = new RemoteClientService(_sessionPath);
        await service.RegisterAsync("Ana Souza", "ana@example.com", _username, "senha-forte");
        Assert.False(await service.LoginAsync(_username, "senha-errada"));
        Assert.True(await service.LoginAsync(_username, "senha-forte"));

        var restored = new RemoteClientService(_sessionPath);
        Assert.True(restored.IsLoggedIn);
        Assert.Equal("Ana Souza", restored.DisplayName);

        await restored.AddAsync("Escritório", "123456789", "tecnico", "acesso-123");
        await restored.AddAsync("Casa", "987654321", "tecnico", "acesso-456");
        var devices = await restored.ListAsync();
        Assert.Equal(["123456789", "987654321"], devices.Select(device => device.Address));

        await restored.DeleteAsync(devices[0].Id);
        Assert.Equal("Casa", Assert.Single(await restored.ListAsync()).Name);
    }

    [Fact]
    public async Task AddThrowsTheServersErrorForABadOrRepeatedAddress()
    {
        var service = await SignedInAsync();
        await service.AddAsync("Escritório", "123456789", "tecnico", "acesso-123");

        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddAsync("Outro", "12345", "tecnico", "acesso-123"));
        var repeated = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddAsync("Outro", "123456789", "tecnico", "acesso-123"));

        Assert.Equal("O código DallaTra deve ter nove dígitos.", bad.Message);
        Assert.Equal("Este dispositivo já está salvo na sua conta.", repeated.Message);
    }

    [Fact]
    public async Task RegisteringATakenUsernameThrowsTheServersError()
    {
        await SignedInAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new RemoteClientService(_sessionPath).RegisterAsync("Bia", "bia@example.com", _username, "outra-senha"));

        Assert.Equal("Este usuário já está em uso.", error.Message);
    }

    [Fact]
    public async Task LogoutEndsTheSessionOnTheServerAndOnDisk()
    {
        var first = await SignedInAsync();
        var second = new RemoteClientService(_sessionPath);

        await second.LogoutAsync();

        Assert.False(new RemoteClientService(_sessionPath).IsLoggedIn);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(first.ListAsync);
        Assert.Equal("Sua sessão expirou. Entre novamente na conta.", error.Message);
        Assert.False(first.IsLoggedIn);
    }
}
