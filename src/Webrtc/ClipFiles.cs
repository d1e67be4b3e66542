using System.Collections.Specialized;

namespace HostAgent.Webrtc;

/// Copied files (a clipboard file drop) between the machines. The sender walks the selection and
/// streams each file on the file channel between clipf-* control messages; the receiver rebuilds
/// the files under a temporary folder of its own and hands back the top-level items.
public static class ClipFiles
{
    private static readonly List<string> Roots = new();   // receiver folders of this process

    /// Equal for the same set of paths, in any order, so an unchanged drop is not sent twice.
    public static string Signature(IEnumerable<string> paths) =>
        string.Join("\n", paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));

    /// Files to send, each with its path relative to the folder holding its top-level item
    /// (a copied folder a gives a\x.txt on Windows). Null past either cap; empty when nothing is there.
    public static List<(string Path, string Rel, long Size)>? Enumerate(StringCollection paths, out long total, long maxBytes, int maxItems)
    {
        var items = new List<(string Path, string Rel, long Size)>();
        total = 0;
        foreach (string? p in paths)
        {
            if (string.IsNullOrEmpty(p)) continue;
            var top = p!.TrimEnd('\\', '/');
            var name = Path.GetFileName(top);
            var files = Directory.Exists(top) ? Directory.EnumerateFiles(top, "*", SearchOption.AllDirectories)
                : File.Exists(top) ? new[] { top } : Enumerable.Empty<string>();
            foreach (var f in files)
            {
                long size = new FileInfo(f).Length;
                total += size;
                items.Add((f, name + f.Substring(top.Length), size));
                if (total > maxBytes || items.Count > maxItems) return null;
            }
        }
        return items;
    }

    /// Sends the items: clipf-begin, then per file clipf-file, its bytes, clipf-file-end; clipf-end
    /// last. If the file channel closes (or a file can't be read), clipf-cancel ends it instead.
    public static void Send(List<(string Path, string Rel, long Size)> items, long total, bool paste, string target,
        Action<object> sendControl, Action<byte[], int, int> sendBytes, Func<long> bufferedAmount, Func<bool> isOpen,
        Action<string> log)
    {
        try
        {
            sendControl(new { t = "clipf-begin", count = items.Count, total, paste, target });
            var buf = new byte[16 * 1024];
            foreach (var it in items)
            {
                sendControl(new { t = "clipf-file", rel = it.Rel, size = it.Size });
                using (var fs = File.OpenRead(it.Path))
                {
                    int read;
                    while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Same back-pressure as SendFileWorker: poll every 8 ms while more than
                        // 1000000 bytes are queued on the channel.
                        while (bufferedAmount() > 1000000 && isOpen())
                            Thread.Sleep(8);
                        if (!isOpen()) { log("[clipf] file channel closed"); sendControl(new { t = "clipf-cancel" }); return; }
                        var slice = new byte[read];
                        Buffer.BlockCopy(buf, 0, slice, 0, read);
                        sendBytes(slice, 0, read);
                    }
                }
                sendControl(new { t = "clipf-file-end" });
            }
            sendControl(new { t = "clipf-end" });
            log($"[clipf] sent {items.Count} file(s), {total} bytes to {target}");
        }
        catch (Exception e)
        {
            log("[clipf] send err " + e.Message);
            sendControl(new { t = "clipf-cancel" });
        }
    }

    /// Deletes the folders of every receiver of this process (files handed out by End included).
    public static void CleanupAll()
    {
        lock (Roots)
        {
            foreach (var r in Roots) try { Directory.Delete(r, true); } catch { }
            Roots.Clear();
        }
    }

    /// One incoming transfer, written under a fresh temporary folder.
    public sealed class Receiver
    {
        private readonly Action<string> _log;
        private string _root = "";
        private FileStream? _fs;

        public Receiver(Action<string> log) => _log = log;

        public void Begin(string from, bool paste)
        {
            _root = Path.Combine(Path.GetTempPath(), "DALRIVIO_clip_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
            lock (Roots) Roots.Add(_root);
            _log($"[clipf] receiving from {from} (paste={paste}) into {_root}");
        }

        /// Opens the next file; rel may use either separator, and "." / ".." parts are dropped so
        /// every file stays under the receiver's folder.
        public void FileBegin(string rel, long size)
        {
            _fs?.Dispose();
            var parts = rel.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != "." && s != "..");
            var path = Path.Combine(new[] { _root }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _fs = File.Create(path);
            _log($"[clipf] file {rel} ({size} bytes)");
        }

        public void Write(byte[] data) => _fs?.Write(data, 0, data.Length);

        public void FileEnd() { _fs?.Dispose(); _fs = null; }

        /// The received top-level files and folders, ready for a file drop list.
        public List<string> End()
        {
            FileEnd();
            return Directory.GetFileSystemEntries(_root).ToList();
        }

        /// Drops the transfer and deletes whatever was written.
        public void Cancel()
        {
            FileEnd();
            try { Directory.Delete(_root, true); } catch { }
            lock (Roots) Roots.Remove(_root);
            _log("[clipf] cancelled");
        }
    }
}
