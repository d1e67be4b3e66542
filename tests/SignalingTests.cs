/*
 * Exercises the signaling relay end to end: each test starts a Broker, joins SignalingClient
 * instances through Join, which wraps each one in a Peer that queues every received message, then
 * asserts on those messages in arrival order. The tests cover the join handshake and peer counts,
 * relaying offer and ice payloads in both directions, refused joins reported as error messages
 * carrying a code, and the Closed event when the broker goes away.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using HostAgent.Signaling;
using Xunit;

namespace Tests;

public class SignalingTests
{
    // A client that has joined, with the messages it got in order.
    private sealed class Peer(SignalingClient c) : IAsyncDisposable
    {
        public readonly SignalingClient C = c;
        /// <summary>
        /// Filled from the MessageReceived handler, which may run on another thread, so Next can
        /// wait for the next item instead of polling.
        /// </summary>
        public readonly BlockingCollection<(string Type, JsonElement Payload)> Got = new();
        /// <summary>
        /// Incremented with Interlocked from the Closed handler; a test reads it to check that
        /// Closed did not fire.
        /// </summary>
        public int ClosedCount;

        /// <summary>
        /// Takes the oldest queued message, waiting up to 10 seconds, and fails if none arrives or
        /// its type differs, so a test must consume messages in the exact order they came.
        /// </summary>
        public JsonElement Next(string type)
        {
            Assert.True(Got.TryTake(out var m, 10000), "no message, expected " + type);
            Assert.Equal(type, m.Type);
            return m.Payload;
        }

        public ValueTask DisposeAsync() => C.DisposeAsync();
    }

    private static async Task<Peer> Join(Broker b, string room, string token, string role)
    {
        var p = new Peer(new SignalingClient(b.Url, room, token, role));
        // Handlers are attached before ConnectAsync so the first reply to the join, joined or
        // error, cannot be missed.
        p.C.MessageReceived += (t, m) => p.Got.Add((t, m));
        p.C.Closed += _ => Interlocked.Increment(ref p.ClosedCount);
        await p.C.ConnectAsync();
        return p;
    }

    [Fact]
    public async Task HostAndControllerJoinRelayBothWaysAndLeave()
    {
        using var b = new Broker("[{\"urls\":\"stun:127.0.0.1:3478\"}]");
        await using var host = await Join(b, "r1", "pw", "host");
        // The host is alone in the room, so peers is 1; after the controller joins it is 2, and
        // the host then gets peer-joined.
        Assert.Equal(1, host.Next("joined").GetProperty("peers").GetInt32());
        // Not declared with await using because the test disposes it by hand to trigger peer-left.
        var ctl = await Join(b, "r1", "pw", "controller");
        var joined = ctl.Next("joined");
        Assert.Equal(2, joined.GetProperty("peers").GetInt32());
        // The ice server JSON passed to the Broker constructor comes back unchanged in the
        // controller's joined payload.
        Assert.Equal("stun:127.0.0.1:3478", joined.GetProperty("iceServers")[0].GetProperty("urls").GetString());
        host.Next("peer-joined");

        await host.C.SendAsync("offer", new { sdp = "v=0 offer" });
        Assert.Equal("v=0 offer", ctl.Next("offer").GetProperty("sdp").GetString());
        await ctl.C.SendAsync("ice", new { candidate = new { candidate = "candidate:1", sdpMid = "0", sdpMLineIndex = 0 } });
        Assert.Equal("candidate:1", host.Next("ice").GetProperty("candidate").GetProperty("candidate").GetString());

        // Leaving on purpose tells the other side and raises no Closed on the one that left.
        await ctl.DisposeAsync();
        host.Next("peer-left");
        Assert.Equal(0, ctl.ClosedCount);
    }

    [Fact]
    public async Task RefusedJoinsComeBackAsErrors()
    {
        using var b = new Broker();
        // ConnectAsync still succeeds; the refusal arrives only as an error message with a code.
        await using var none = await Join(b, "nobody", "pw", "controller");
        Assert.Equal("no-peer", none.Next("error").GetProperty("code").GetString());

        await using var host = await Join(b, "r2", "pw", "host");
        host.Next("joined");
        await using var wrong = await Join(b, "r2", "nope", "controller");
        Assert.Equal("bad-token", wrong.Next("error").GetProperty("code").GetString());

        await using var ctl = await Join(b, "r2", "pw", "controller");
        ctl.Next("joined");
        // With the host and one controller already present, a further controller is refused as
        // room-full.
        await using var second = await Join(b, "r2", "pw", "controller");
        Assert.Equal("room-full", second.Next("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task ClosedFiresOnceWhenBrokerStops()
    {
        // Not disposed by using, because stopping the broker mid-test is what raises Closed.
        var b = new Broker();
        await using var ctl = new SignalingClient(b.Url, "r3", "pw", "host");
        var closed = new TaskCompletionSource<string>();
        int n = 0;
        ctl.Closed += r => { Interlocked.Increment(ref n); closed.TrySetResult(r); };
        await ctl.ConnectAsync();
        b.Dispose();
        // WhenAny against a 10-second delay acts as a timeout on Closed.
        Assert.Same(closed.Task, await Task.WhenAny(closed.Task, Task.Delay(10000)));
        // The short wait gives a duplicate Closed the chance to fire before the count is checked.
        await Task.Delay(200);
        Assert.Equal(1, n);
    }
}
