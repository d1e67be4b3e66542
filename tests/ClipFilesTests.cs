/*
 * Exercises ClipFiles on a temp tree holding a folder with a nested file, plus a loose file. It
 * checks Enumerate's size and count caps, and runs Send against a Receiver in the same test.
 * Control serializes each control message to JSON and dispatches it on its "t" field. The write
 * callback feeds the data bytes to that same Receiver, so one test plays both ends of the channel.
 * Dispose calls ClipFiles.CleanupAll before removing the tree.
 */
using System.Collections.Specialized;
using System.Text.Json;
using HostAgent.Webrtc;
using Xunit;

public class ClipFilesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "clipfiles_test_" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new();
    private ClipFiles.Receiver? _rx;
    private List<string>? _ended;
    private bool _cancelled;

    public ClipFilesTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "dir", "sub"));
        File.WriteAllText(Path.Combine(_dir, "dir", "a.txt"), "hello");
        // 40000 bytes cycling through 0..255. With the 5-byte a.txt and the 11-byte c.txt they
        // make the total checked below.
        File.WriteAllBytes(Path.Combine(_dir, "dir", "sub", "b.bin"), Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(_dir, "c.txt"), "single file");
    }

    public void Dispose()
    {
        ClipFiles.CleanupAll();
        Directory.Delete(_dir, true);
    }

    private StringCollection Sel(params string[] names)
    {
        var s = new StringCollection();
        foreach (var n in names) s.Add(Path.Combine(_dir, n));
        return s;
    }

    // The receiver's folder, as its first log line names it.
    private string Root() => _log[0].Substring(_log[0].IndexOf(" into ") + 6);

    // Plays the receiving session's part: the control messages go through JSON as on the wire.
    private void Control(object m)
    {
        var e = JsonDocument.Parse(JsonSerializer.Serialize(m)).RootElement;
        switch (e.GetProperty("t").GetString())
        {
            // A new Receiver logs into _log on each begin; Root() reads the folder from that log's
            // first line.
            case "clipf-begin": _rx = new ClipFiles.Receiver(_log.Add); _rx.Begin("ctrl", false); break;
            case "clipf-file": _rx!.FileBegin(e.GetProperty("rel").GetString()!, e.GetProperty("size").GetInt64()); break;
            case "clipf-file-end": _rx!.FileEnd(); break;
            case "clipf-end": _ended = _rx!.End(); break;
            case "clipf-cancel": _rx!.Cancel(); _cancelled = true; break;
        }
    }

    [Fact]
    public void Enumerate_WalksFolders_AndHoldsToCaps()
    {
        var items = ClipFiles.Enumerate(Sel("dir", "c.txt"), out long total, 1000000, 10)!;
        // 5 (a.txt) + 40000 (b.bin) + 11 (c.txt) = 40016 bytes over three files.
        Assert.Equal(5 + 40000 + 11, total);
        Assert.Equal(new[] { "a.txt", "b.bin", "c.txt" }, items.Select(i => Path.GetFileName(i.Rel)).OrderBy(n => n));
        Assert.Contains(items, i => i.Rel.Replace('\\', '/') == "dir/sub/b.bin");

        // A byte cap one under the total, or an item cap of 2 below the 3 files, makes Enumerate
        // return null instead of a partial list.
        Assert.Null(ClipFiles.Enumerate(Sel("dir", "c.txt"), out _, total - 1, 10));
        Assert.Null(ClipFiles.Enumerate(Sel("dir", "c.txt"), out _, 1000000, 2));
        // An empty selection and a missing path both give an empty list, not null.
        Assert.Empty(ClipFiles.Enumerate(new StringCollection(), out _, 1000000, 10)!);
        Assert.Empty(ClipFiles.Enumerate(Sel("missing"), out _, 1000000, 10)!);
    }

    [Fact]
    public void Send_IntoReceiver_RebuildsFolderAndFile_AfterBackPressure()
    {
        var items = ClipFiles.Enumerate(Sel("dir", "c.txt"), out long total, 1000000, 10)!;
        int polls = 0;
        // The third callback reports the channel's fill: 2000000 for the first three polls, then
        // 0. The write callback asserts polls > 3, so Send must hold its bytes back until the fill
        // reads empty.
        ClipFiles.Send(items, total, true, "host", Control,
            (b, o, n) => { Assert.True(polls > 3, "bytes sent while the channel was full"); _rx!.Write(b.Skip(o).Take(n).ToArray()); },
            () => ++polls <= 3 ? 2000000 : 0, () => true, _log.Add);

        Assert.NotNull(_ended);
        // End returns the top-level paths rebuilt by the receiver, and their parent is the
        // receiver's folder.
        var root = Path.GetDirectoryName(_ended![0])!;
        Assert.Equal(new[] { "c.txt", "dir" }, _ended.Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "dir", "a.txt")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "dir", "sub", "b.bin")), File.ReadAllBytes(Path.Combine(root, "dir", "sub", "b.bin")));
        Assert.Equal("single file", File.ReadAllText(Path.Combine(root, "c.txt")));
    }

    [Fact]
    public void ChannelClosing_SendsCancel_AndReceiverDeletesPartialFiles()
    {
        var items = ClipFiles.Enumerate(Sel("dir"), out long total, 1000000, 10)!;
        bool partial = false;
        int opens = 0;
        // The open callback is true for its first two calls and false after that, so the channel
        // closes part-way. The write callback records whether a file was already on disk at that
        // point.
        ClipFiles.Send(items, total, false, "host", Control,
            (b, o, n) => { _rx!.Write(b); partial = Directory.GetFiles(Root(), "*", SearchOption.AllDirectories).Length > 0; },
            () => 0, () => ++opens <= 2, _log.Add);

        Assert.True(partial);
        Assert.True(_cancelled);
        Assert.Null(_ended);
        // After clipf-cancel, the receiver's folder, as named in its first log line, is gone along
        // with the partial file.
        Assert.False(Directory.Exists(Root()));
    }
}
