using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DallaTra.Core;

namespace DallaTra.Server;

/// <summary>
/// The /ws relay: registers devices by address, opens sessions between a technician's device and
/// a target, and forwards the session's messages and binary frames to the other peer.
/// </summary>
public sealed class SignalingRelay
{
    private const int SessionIdLength = 32;
    private static readonly string[] SessionTypes = ["session_response", "media_status", "media_request", "recording_request", "recording_response", "input", "session_end"];
    private readonly Lock _lock = new();
    private readonly Dictionary<string, string> _secrets = [];
    private readonly Dictionary<string, (string? Username, string? Password)> _credentials = [];
    private readonly Dictionary<string, Peer> _online = [];
    private readonly Dictionary<string, (Peer Requester, Peer Target)> _sessions = [];

    private sealed class Peer(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string? Address { get; set; }
        public string? DeviceName { get; set; }
    }

    public async Task RunAsync(WebSocket socket)
    {
        var peer = new Peer(socket);
        try
        {
            while (await ReceiveAsync(socket) is { } received)
            {
                if (received.Type == WebSocketMessageType.Binary) await ForwardFrameAsync(peer, received.Data);
                else await HandleAsync(peer, received.Data);
            }
        }
        catch (WebSocketException) { }
        finally { await DisconnectAsync(peer); }
    }

    private async Task HandleAsync(Peer peer, byte[] data)
    {
        SignalingMessage? message;
        try { message = SignalingMessage.FromJson(Encoding.UTF8.GetString(data)); }
        catch (JsonException) { return; }
        if (message is null) return;
        if (message.Type == "register") { await RegisterAsync(peer, message); return; }
        if (peer.Address is null) return;
        if (message.Type == "access_credentials")
        {
            lock (_lock) _credentials[peer.Address] = (message.AccessUsername, message.AccessPassword);
        }
        else if (message.Type == "session_request") await RequestSessionAsync(peer, message);
        else if (SessionTypes.Contains(message.Type) && message.SessionId is { } sessionId)
        {
            var ends = message.Type == "session_end" || message.Type == "session_response" && message.Enabled != true;
            if (OtherPeer(peer, sessionId, ends) is { } other) await SendAsync(other, data, WebSocketMessageType.Text);
        }
    }

    private async Task RegisterAsync(Peer peer, SignalingMessage message)
    {
        if (message.Address is not { } address || !DeviceIdentity.IsValidAddress(address) || string.IsNullOrEmpty(message.Secret)) return;
        lock (_lock)
        {
            // The first register of an address keeps its secret.
            if (_secrets.TryAdd(address, message.Secret) || _secrets[address] == message.Secret)
            {
                peer.Address = address;
                peer.DeviceName = message.DeviceName;
                _online[address] = peer;
            }
        }
        await SendAsync(peer, peer.Address == address
            ? new SignalingMessage { Type = "registered", Address = address }
            : new SignalingMessage { Type = "error", Reason = "Este código DallaTra pertence a outro dispositivo." });
    }

    private async Task RequestSessionAsync(Peer requester, SignalingMessage message)
    {
        var sessionId = Guid.NewGuid().ToString("N");
        Peer? target;
        bool unattended;
        lock (_lock)
        {
            if (!_online.TryGetValue(message.TargetAddress ?? "", out target) || target == requester) target = null;
            else _sessions[sessionId] = (requester, target);
            // Unattended only when the given credentials equal the ones the target saved.
            unattended = target is not null && message.AccessPassword is not null &&
                _credentials.TryGetValue(target.Address!, out var saved) &&
                saved == (message.AccessUsername, message.AccessPassword);
        }
        if (target is null)
        {
            await SendAsync(requester, new SignalingMessage { Type = "session_response", Enabled = false, Reason = "O dispositivo não está conectado." });
            return;
        }
        await SendAsync(target, new SignalingMessage
        {
            Type = "session_request",
            SessionId = sessionId,
            RequesterAddress = requester.Address,
            RequesterName = requester.DeviceName,
            Unattended = unattended,
        });
    }

    private async Task ForwardFrameAsync(Peer peer, byte[] frame)
    {
        if (frame.Length < SessionIdLength) return;
        if (OtherPeer(peer, Encoding.ASCII.GetString(frame, 0, SessionIdLength), false) is { } other)
            await SendAsync(other, frame, WebSocketMessageType.Binary);
    }

    /// <summary>The other peer of a session that this peer belongs to, or null; with end, the session is dropped.</summary>
    private Peer? OtherPeer(Peer peer, string sessionId, bool end)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(sessionId, out var session)) return null;
            var other = Other(session, peer);
            if (other is not null && end) _sessions.Remove(sessionId);
            return other;
        }
    }

    private static Peer? Other((Peer Requester, Peer Target) session, Peer peer) =>
        session.Requester == peer ? session.Target : session.Target == peer ? session.Requester : null;

    /// <summary>A closed socket goes offline and ends its sessions: each other peer gets session_end.</summary>
    private async Task DisconnectAsync(Peer peer)
    {
        List<(string Id, Peer Other)> ended;
        lock (_lock)
        {
            if (peer.Address is not null && _online.GetValueOrDefault(peer.Address) == peer) _online.Remove(peer.Address);
            ended = [.. _sessions.Select(pair => (pair.Key, Other: Other(pair.Value, peer)))
                .Where(entry => entry.Other is not null).Select(entry => (entry.Key, entry.Other!))];
            foreach (var (id, _) in ended) _sessions.Remove(id);
        }
        foreach (var (id, other) in ended) await SendAsync(other, new SignalingMessage { Type = "session_end", SessionId = id });
        await peer.SendLock.WaitAsync();
        try
        {
            if (peer.Socket.State == WebSocketState.CloseReceived)
                await peer.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { peer.SendLock.Release(); }
    }

    private static Task SendAsync(Peer peer, SignalingMessage message) =>
        SendAsync(peer, Encoding.UTF8.GetBytes(message.ToJson()), WebSocketMessageType.Text);

    private static async Task SendAsync(Peer peer, byte[] data, WebSocketMessageType type)
    {
        // One send at a time per socket; a peer that went away just misses the message.
        await peer.SendLock.WaitAsync();
        try
        {
            if (peer.Socket.State == WebSocketState.Open) await peer.Socket.SendAsync(data, type, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { peer.SendLock.Release(); }
    }

    /// <summary>One whole message, fragments gathered; null once the peer closes.</summary>
    private static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return (result.MessageType, stream.ToArray());
    }
}
