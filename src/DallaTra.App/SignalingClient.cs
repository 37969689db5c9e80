/*
 * Keeps one WebSocket connection to the signaling server. JSON control messages go out as text
 * frames and screen, camera and audio payloads as binary frames, and what arrives is raised as
 * events. ConnectAsync replaces any earlier socket, registers the device, then starts a background
 * receive loop tied to a cancellation source that DisposeSocketAsync cancels. Every send passes
 * through one semaphore, so concurrent callers take turns on the socket.
 */
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using DallaTra.Core;

namespace DallaTra.App;

public sealed class SignalingClient : IAsyncDisposable
{
    /// <summary>
    /// A binary frame holds 32 ASCII characters of session id, a kind byte at index 32, and the
    /// payload from index 33. A 100-byte JPEG therefore becomes a 133-byte frame.
    /// </summary>
    private const int SessionHeaderLength = 32;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _lifetime;

    public event Action<SignalingMessage>? MessageReceived;
    public event Action<string, byte[]>? FrameReceived;
    public event Action<string, string, byte[]>? MediaReceived;
    public event Action<bool, string?>? ConnectionChanged;

    public async Task ConnectAsync(Uri endpoint, DeviceIdentity identity, string? deviceName = null, string? appVersion = null)
    {
        // Closes and disposes any earlier connection so that its receive loop is cancelled before
        // a new one starts.
        await DisposeSocketAsync();
        _socket = new ClientWebSocket();
        _lifetime = new CancellationTokenSource();
        try
        {
            await _socket.ConnectAsync(endpoint, _lifetime.Token);
            await SendAsync(new SignalingMessage { Type = "register", Address = identity.Address, Secret = identity.Secret, DeviceName = deviceName, AppVersion = appVersion });
            // Not awaited; the loop runs until the socket closes or the lifetime token is
            // cancelled.
            _ = ReceiveLoopAsync(_lifetime.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException)
        {
            // Only socket and HTTP failures are reported as a disconnect; other exceptions reach
            // the caller.
            ConnectionChanged?.Invoke(false, ex.Message);
        }
    }

    public Task SendAsync(SignalingMessage message) =>
        SendPayloadAsync(Encoding.UTF8.GetBytes(message.ToJson()), WebSocketMessageType.Text);

    public Task SendFrameAsync(string sessionId, byte[] jpeg) => SendMediaAsync(sessionId, "screen", jpeg);

    public Task SendMediaAsync(string sessionId, string kind, byte[] payload)
    {
        if (sessionId.Length != SessionHeaderLength) throw new ArgumentException("Sessão inválida.", nameof(sessionId));
        // Any kind other than camera or audio, including "screen", is sent as kind 1.
        var kindId = kind switch { "camera" => (byte)2, "audio" => (byte)3, _ => (byte)1 };
        var bytes = new byte[33 + payload.Length];
        Encoding.ASCII.GetBytes(sessionId).CopyTo(bytes, 0);
        bytes[SessionHeaderLength] = kindId;
        payload.CopyTo(bytes, 33);
        return SendPayloadAsync(bytes, WebSocketMessageType.Binary);
    }

    private async Task SendPayloadAsync(byte[] bytes, WebSocketMessageType type)
    {
        // Fails at once when the socket is not open, instead of waiting on the lock.
        if (_socket?.State != WebSocketState.Open) throw new InvalidOperationException("Servidor desconectado.");
        // ClientWebSocket allows only one send in flight at a time, so text and binary senders are
        // serialized here.
        await _sendLock.WaitAsync(_lifetime?.Token ?? CancellationToken.None);
        try { await _socket.SendAsync(bytes, type, true, _lifetime?.Token ?? CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            while (_socket?.State == WebSocketState.Open)
            {
                // Messages larger than 64 KB arrive over several receives and are joined in the
                // stream until EndOfMessage.
                var buffer = new byte[64 * 1024];
                using var stream = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, ct);
                    // A close frame ends the loop; the finally block then reports the disconnect.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    stream.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                var value = stream.ToArray();
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // Frames too short to hold the header and a kind byte are dropped.
                    if (value.Length <= SessionHeaderLength) continue;
                    var sessionId = Encoding.ASCII.GetString(value, 0, SessionHeaderLength);
                    var kind = value[SessionHeaderLength] switch { 2 => "camera", 3 => "audio", 1 => "screen", _ => "legacy" };
                    // For an unrecognized kind byte, the payload starts at index 32, so that byte
                    // stays part of the payload.
                    var offset = kind == "legacy" ? SessionHeaderLength : 33;
                    if (kind is "screen" or "legacy") FrameReceived?.Invoke(sessionId, value[offset..]); else MediaReceived?.Invoke(sessionId, kind, value[offset..]);
                    continue;
                }
                var message = SignalingMessage.FromJson(Encoding.UTF8.GetString(value));
                // Text that does not parse as a message is skipped.
                if (message is null) continue;
                // The server's "registered" reply marks the connection as up; that reply is still
                // passed on to MessageReceived like any other message.
                if (message.Type == "registered") ConnectionChanged?.Invoke(true, null);
                MessageReceived?.Invoke(message);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex) { ConnectionChanged?.Invoke(false, ex.Message); }
        finally { ConnectionChanged?.Invoke(false, null); }
    }

    private async Task DisposeSocketAsync()
    {
        // Cancelling first stops the receive loop and any pending send before the socket is
        // closed.
        _lifetime?.Cancel();
        if (_socket?.State == WebSocketState.Open)
        {
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Aplicativo encerrado", CancellationToken.None); }
            catch { }
        }
        _socket?.Dispose();
        _lifetime?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeSocketAsync();
        _sendLock.Dispose();
    }
}
