// Stands in for the web app's signaling broker. Rooms hold one host and one controller; peers speak
// JSON text messages {type, payload} over a WebSocket, the first being "join" {room, token, role, jwt?}.
// Run: dotnet Broker.dll <port> [iceServers JSON]; it prints "listening" once it accepts connections.
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

var ice = JsonNode.Parse(args.Length > 1 ? args[1] : "[]");
var rooms = new Dictionary<string, Room>();
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
http.Start();
Console.WriteLine("listening");
while (true) _ = Serve(await http.GetContextAsync());

async Task Serve(HttpListenerContext ctx)
{
    if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); return; }
    var me = new Peer((await ctx.AcceptWebSocketAsync(null)).WebSocket);
    Room? room = null;
    try
    {
        var join = JsonNode.Parse(await Receive(me.Ws) ?? [])?["payload"];
        string id = (string)join!["room"]!, token = (string)join["token"]!, role = (string)join["role"]!;
        string? error = null;
        Peer? host;
        int peers;
        lock (rooms)
        {
            rooms.TryGetValue(id, out var r);
            var now = DateTime.UtcNow;
            r?.Fails.RemoveAll(t => t < now.AddMinutes(-1));
            if (role == "host")
            {
                // The host registers the room; its token becomes the room's password.
                if (r == null) rooms[id] = r = new Room();
                r.Token = token; r.Host = me;
            }
            else if (r == null) error = "no-peer";
            else if (r.Fails.Count >= 5) error = "rate-limited";
            else if (r.Token != token) { r.Fails.Add(now); error = "bad-token"; }
            else if (r.Controller != null) error = "room-full";
            else r.Controller = me;
            if (error == null) room = r;
            host = r?.Host; peers = (r?.Host == null ? 0 : 1) + (r?.Controller == null ? 0 : 1);
        }
        if (error != null)
        {
            await Send(me, "error", new { code = error });
            await me.Ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, error, default);
            return;
        }
        await Send(me, "joined", new { peers, iceServers = ice });
        // Both sides are in: the host makes its offer when told a controller arrived.
        if (peers == 2) await Send(host!, "peer-joined", new { });
        while (await Receive(me.Ws) is { } msg)
        {
            Peer? other;
            lock (rooms) other = room!.Host == me ? room.Controller : room.Host;
            if (other != null) await SendRaw(other, msg);
        }
    }
    catch { }
    finally
    {
        Peer? other = null;
        if (room != null)
            lock (rooms)
            {
                if (room.Host == me) { room.Host = null; other = room.Controller; }
                else if (room.Controller == me) { room.Controller = null; other = room.Host; }
            }
        if (other != null) await Send(other, "peer-left", new { });
        me.Ws.Dispose();
    }
}

static async Task<byte[]?> Receive(WebSocket ws)
{
    var buf = new byte[1 << 16];
    using var ms = new MemoryStream();
    WebSocketReceiveResult r;
    do
    {
        r = await ws.ReceiveAsync(buf, default);
        if (r.MessageType == WebSocketMessageType.Close) return null;
        ms.Write(buf, 0, r.Count);
    } while (!r.EndOfMessage);
    return ms.ToArray();
}

static Task Send(Peer p, string type, object payload) => SendRaw(p, JsonSerializer.SerializeToUtf8Bytes(new { type, payload }));

static async Task SendRaw(Peer p, byte[] msg)
{
    await p.Gate.WaitAsync();
    try { await p.Ws.SendAsync(msg, WebSocketMessageType.Text, true, default); }
    catch { }
    finally { p.Gate.Release(); }
}

class Room
{
    public string Token = "";
    public Peer? Host, Controller;
    public List<DateTime> Fails = [];   // wrong-token attempts, for the rate limit
}

// A WebSocket allows one send at a time; relays and notices to one peer come from several tasks.
class Peer(WebSocket ws)
{
    public readonly WebSocket Ws = ws;
    public readonly SemaphoreSlim Gate = new(1, 1);
}
