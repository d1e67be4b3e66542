/*
 * Runs RemoteViewSession against a broker and a host program that the constructor starts per test
 * and Dispose stops. A temp folder holds the host's upload folder and a 300000-byte file it
 * offers. Connected attaches handlers before ConnectAsync, then waits for the Connected status and
 * a non-zero monitor count. The tests drive the host by typing lines on its stdin and read its
 * replies on stdout, covering video, input, chat, clipboard text and files, upload, download and
 * the two connect failures.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using HostAgent.Webrtc;
using Xunit;

namespace Tests;

/// RemoteViewSession against the broker and host stand-ins.
public class SessionTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "session_test_" + Guid.NewGuid().ToString("N"));
    private readonly string _upDir, _offer;
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own broker and host.
    /// </summary>
    private readonly Broker _broker = new();
    private readonly HostProcess _host;
    private readonly ConcurrentQueue<string> _status = new();
    /// <summary>
    /// Set by the MonitorsReported handler; 0 means no report yet.
    /// </summary>
    private int _monitors;

    public SessionTests()
    {
        _upDir = Directory.CreateDirectory(Path.Combine(_dir, "up")).FullName;
        // Seed 1 fixes the offered content; the download test compares against this same file.
        File.WriteAllBytes(_offer = Path.Combine(_dir, "offer.bin"), Bytes(300000, 1));
        _host = new HostProcess(_broker, "room", "pw", _upDir, _offer);
    }

    public void Dispose()
    {
        // The host is stopped before the broker it joined.
        _host.Dispose();
        _broker.Dispose();
        Directory.Delete(_dir, true);
    }

    private static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    private static void Until(Func<bool> ok, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!ok()) { Assert.True(sw.ElapsedMilliseconds < 20000, "timed out waiting for " + what); Thread.Sleep(20); }
    }

    /// <summary>
    /// Waits up to 20 s for the task, failing instead of blocking forever.
    /// </summary>
    private static T Within<T>(Task<T> t) { Assert.True(t.Wait(20000), "timed out"); return t.Result; }

    private RemoteViewSession Session(string room, string password)
    {
        var s = new RemoteViewSession(_broker.Url, room, password, new());
        s.StatusChanged += _status.Enqueue;
        s.MonitorsReported += n => _monitors = n;
        return s;
    }

    // Connected, and the host's first control message is in: its channels are up.
    private async Task<RemoteViewSession> Connected(Action<RemoteViewSession>? subscribe = null)
    {
        var s = Session("room", "pw");
        // Handlers are attached before ConnectAsync so events raised during connection are not
        // missed.
        subscribe?.Invoke(s);
        await s.ConnectAsync();
        Until(() => _status.Contains("Connected"), "Connected");
        Until(() => _monitors != 0, "the monitor count");
        return s;
    }

    [Fact]
    public async Task Session_ShowsVideoAndStill_AndHostInfo_UntilTheHostLeaves()
    {
        int frames = 0;
        var sizes = new ConcurrentQueue<Size>();
        string? name = null, build = null;
        await using var s = await Connected(s =>
        {
            // The handler disposes each bitmap after reading its size.
            s.FrameReady += b => { sizes.Enqueue(b.Size); Interlocked.Increment(ref frames); b.Dispose(); };
            s.HostNameReported += n => name = n;
            s.HostBuildReported += b => build = b;
        });
        Assert.Equal(2, _monitors);
        // Both ends run on one machine, so the direct LAN type is expected.
        Assert.Equal("Direct (LAN)", s.ConnType());
        s.SendMonitor(1);
        _host.WaitFor("monitor 1");
        s.SendInput(new { t = "key", key = 65, down = true });
        _host.WaitFor("input {\"t\":\"key\",\"key\":65,\"down\":true}");
        // FramesDecoded counts the video's frames only: one FrameReady more is the still.
        Until(() => s.FramesDecoded >= 3 && frames > s.FramesDecoded, "video frames and the still");
        // Every frame, video or still, arrives at 320x240.
        Assert.All(sizes, z => Assert.Equal(new Size(320, 240), z));
        // The host reports this machine's name and the version of the assembly holding
        // RemoteViewSession.
        Until(() => name == Environment.MachineName && build == typeof(RemoteViewSession).Assembly.GetName().Version.ToString(), "host name and build");
        s.SendPing();
        // LastRttMs stays negative until a ping's echo is in.
        Until(() => s.LastRttMs >= 0, "the ping's echo");

        // Disposing the host kills its process, and the session must then report that the host
        // ended.
        _host.Dispose();
        Until(() => _status.Contains("Host ended the session"), "the host leaving");
    }

    [Fact]
    public async Task ChatClipboardTextAndFiles_GoBothWays()
    {
        var chats = new BlockingCollection<string>();
        var clips = new BlockingCollection<string>();
        var downloaded = new TaskCompletionSource<(string Path, string Name)>();
        var copied = new TaskCompletionSource<List<string>>();
        await using var s = await Connected(s =>
        {
            s.ChatReceived += chats.Add;
            s.ClipboardReceived += clips.Add;
            s.FileDownloaded += (p, n) => downloaded.TrySetResult((p, n));
            s.ClipboardFilesReceived += l => copied.TrySetResult(l);
        });

        _host.Send("hello controller");
        // Events arrive on session threads, so BlockingCollection lets the test wait up to 20 s
        // for each.
        Assert.True(chats.TryTake(out var chat, 20000));
        Assert.Equal("hello controller", chat);
        s.SendChat("hello host");
        _host.WaitFor("chat hello host");

        // A host line starting with /clip sends clipboard text instead of chat.
        _host.Send("/clip text from host");
        Assert.True(clips.TryTake(out var clip, 20000));
        Assert.Equal("text from host", clip);
        s.SendClipboard("text from controller");
        _host.WaitFor("clip text from controller");

        var up = Path.Combine(_dir, "up.bin");
        File.WriteAllBytes(up, Bytes(200000, 2));
        s.SendFile(up);
        _host.WaitFor("uploaded ");
        // The host saves an upload under _upDir with its original name.
        Assert.Equal(File.ReadAllBytes(up), File.ReadAllBytes(Path.Combine(_upDir, "up.bin")));

        // Copied files both ways: a folder with a file inside, and a file.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "copied")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "inner.bin"), Bytes(50000, 3));
        var single = Path.Combine(_dir, "single.txt");
        File.WriteAllText(single, "copied text file");
        Assert.True(s.SendClipboardFiles(new() { folder, single }, false));
        // The "clipboard files: " prefix is 17 characters long; the rest is a list of paths
        // separated by ", ".
        var atHost = _host.WaitFor("clipboard files: ").Substring(17).Split(new[] { ", " }, StringSplitOptions.None);
        AssertSameFiles(folder, single, atHost);
        _host.Send($"/files {folder} {single}");
        AssertSameFiles(folder, single, Within(copied.Task));
        // Removes the parent of each received folder, which is the receiver's own folder.
        foreach (var p in atHost) if (Directory.Exists(p)) Directory.Delete(Path.GetDirectoryName(p), true);

        s.RequestDownload();
        // The host offers _offer, so the download must be named offer.bin and match it byte for
        // byte.
        var (path, fileName) = Within(downloaded.Task);
        Assert.Equal("offer.bin", fileName);
        Assert.Equal(File.ReadAllBytes(_offer), File.ReadAllBytes(path));
        File.Delete(path);
    }

    private static void AssertSameFiles(string folder, string file, IEnumerable<string> received)
    {
        // Exactly one received path must be a folder and exactly one a file.
        var dir = Assert.Single(received, Directory.Exists);
        Assert.Equal("copied", Path.GetFileName(dir));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "inner.bin")), File.ReadAllBytes(Path.Combine(dir, "inner.bin")));
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Assert.Single(received, File.Exists)));
    }

    [Fact]
    public async Task WrongPasswordAndEmptyRoom_EndInConnectFailed()
    {
        // Each case uses its own session; the expected message depends on whether the password is
        // wrong or the room is empty.
        foreach (var (room, password, message) in new[] {
            ("room", "wrong", "Wrong password for that machine."),
            ("nobody", "pw", "Remote machine is offline — make sure DALRIVIO is running on it.") })
        {
            await using var s = Session(room, password);
            var failed = new TaskCompletionSource<string>();
            // Only the message, the first argument, is checked.
            s.ConnectFailed += (m, _) => failed.TrySetResult(m);
            await s.ConnectAsync();
            Assert.Equal(message, Within(failed.Task));
        }
    }
}
