using System.Threading.Channels;
using DallaTra.App;
using DallaTra.Core;

namespace DallaTra.Tests;

[Collection("server")]
public sealed class SignalingClientTests(ServerFixture server) : IAsyncDisposable
{
    private readonly List<SignalingClient> _clients = [];

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients) await client.DisposeAsync();
    }

    private sealed record Connected(SignalingClient Client, DeviceIdentity Identity, Channel<SignalingMessage> Inbox);

    /// <summary>A connected, registered client whose messages land in its inbox.</summary>
    private async Task<Connected> ConnectAsync(string name)
    {
        var client = new SignalingClient();
        _clients.Add(client);
        var identity = DeviceIdentity.Create();
        var inbox = Channel.CreateUnbounded<SignalingMessage>();
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.MessageReceived += message => inbox.Writer.TryWrite(message);
        client.ConnectionChanged += (isConnected, _) => { if (isConnected) connected.TrySetResult(true); };
        await client.ConnectAsync(server.SignalingEndpoint, identity, name, "1.0.0");
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return new Connected(client, identity, inbox);
    }

    private static async Task<SignalingMessage> NextAsync(Channel<SignalingMessage> inbox, string type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var message = await inbox.Reader.ReadAsync(timeout.Token);
            if (message.Type == type) return message;
        }
    }

    private static Task<T> NextEventAsync<T>(Action<Action<T>> subscribe)
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => received.TrySetResult(value));
        return received.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The device saves its access credentials; the technician asks for a session with the given
    /// password, and the request reaches the device.
    /// </summary>
    private async Task<(Connected Device, Connected Technician, SignalingMessage Request)> RequestSessionAsync(string password)
    {
        var device = await ConnectAsync("PC-RECEPCAO");
        var technician = await ConnectAsync("PC-TECNICO");
        await device.Client.SendAsync(new SignalingMessage { Type = "access_credentials", AccessUsername = "tecnico", AccessPassword = "acesso-123" });
        await Task.Delay(200);
        await technician.Client.SendAsync(new SignalingMessage { Type = "session_request", TargetAddress = device.Identity.Address, AccessUsername = "tecnico", AccessPassword = password });
        return (device, technician, await NextAsync(device.Inbox, "session_request"));
    }

    [Fact]
    public async Task UnattendedSessionCarriesMessagesAndMedia()
    {
        var (device, technician, request) = await RequestSessionAsync("acesso-123");
        Assert.True(request.Unattended);
        Assert.Equal(technician.Identity.Address, request.RequesterAddress);
        Assert.Equal("PC-TECNICO", request.RequesterName);
        var sessionId = Assert.IsType<string>(request.SessionId);
        Assert.Equal(32, sessionId.Length);

        await device.Client.SendAsync(new SignalingMessage { Type = "session_response", SessionId = sessionId, Enabled = true });
        Assert.True((await NextAsync(technician.Inbox, "session_response")).Enabled);

        var screen = NextEventAsync<(string, byte[])>(handler => technician.Client.FrameReceived += (id, data) => handler((id, data)));
        var jpeg = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        await device.Client.SendFrameAsync(sessionId, jpeg);
        var (screenSession, screenData) = await screen;
        Assert.Equal(sessionId, screenSession);
        Assert.Equal(jpeg, screenData);

        var camera = NextEventAsync<(string, string, byte[])>(handler => device.Client.MediaReceived += (id, kind, data) => handler((id, kind, data)));
        await technician.Client.SendMediaAsync(sessionId, "camera", [1, 2, 3]);
        var (cameraSession, kind, cameraData) = await camera;
        Assert.Equal((sessionId, "camera"), (cameraSession, kind));
        Assert.Equal([1, 2, 3], cameraData);
    }

    [Fact]
    public async Task RequestWithAWrongPasswordIsNotUnattended()
    {
        var (_, _, request) = await RequestSessionAsync("errada-123");

        Assert.NotEqual(true, request.Unattended);
    }

    [Fact]
    public async Task SendsAreRefusedForABadSessionIdOrBeforeConnecting()
    {
        var client = new SignalingClient();
        _clients.Add(client);

        await Assert.ThrowsAsync<ArgumentException>(() => client.SendFrameAsync("curta", [1]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync(new SignalingMessage { Type = "register" }));
    }
}
