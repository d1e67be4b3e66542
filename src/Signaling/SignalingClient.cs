using System.Net.WebSockets;
using System.Text.Json;

namespace HostAgent.Signaling;

/// <summary>One peer's connection to the web app's signaling broker: JSON text messages
/// {type, payload} over a WebSocket, starting with a join of the room.</summary>
public sealed class SignalingClient : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    // ClientWebSocket allows one send at a time; ICE candidates are sent without awaiting.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly string _url, _roomId, _token, _role;
    private readonly string? _jwt;
    private volatile bool _disposed;

    public event Action<string, JsonElement>? MessageReceived;
    /// <summary>Fires once when the connection ends on its own (not on DisposeAsync), with the reason.</summary>
    public event Action<string>? Closed;

    public SignalingClient(string url, string roomId, string token, string role, string? jwt = null)
    { _url = url; _roomId = roomId; _token = token; _role = role; _jwt = jwt; }

    public async Task ConnectAsync()
    {
        await _ws.ConnectAsync(new Uri(_url), CancellationToken.None);
        await SendAsync("join", _jwt == null
            ? new { room = _roomId, token = _token, role = _role }
            : (object)new { room = _roomId, token = _token, role = _role, jwt = _jwt });
        _ = Task.Run(ReceiveLoop);
    }

    public async Task SendAsync(string type, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { type, payload });
        await _sendLock.WaitAsync();
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoop()
    {
        var buf = new byte[64 * 1024];
        string reason;
        try
        {
            while (true)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) { reason = r.CloseStatusDescription ?? "closed"; break; }
                var msg = JsonSerializer.Deserialize<JsonElement>(ms.ToArray());
                MessageReceived?.Invoke(msg.GetProperty("type").GetString()!,
                    msg.TryGetProperty("payload", out var p) ? p : default);
            }
        }
        catch (Exception ex) { reason = ex.Message; }
        if (!_disposed) Closed?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so the receive loop, ended by the close below, does not raise Closed.
        _disposed = true;
        try { if (_ws.State == WebSocketState.Open) await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
        catch { }
        _ws.Dispose();
    }
}
