using System.Collections.Concurrent;
using System.Diagnostics;

namespace Tests;

/// Runs the host stand-in (stubs/Host, under Mono) in a room of a Broker and waits until it has
/// joined; Send types a line on its stdin, WaitFor reads its stdout; Dispose kills it.
public sealed class HostProcess : IDisposable
{
    private readonly Process _p;
    private readonly BlockingCollection<string> _lines = new();

    public HostProcess(Broker broker, string room, string password, string uploadDir, string offerFile)
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "Host"))) dir = Directory.GetParent(dir)!.FullName;
        var exe = Path.Combine(dir, "stubs", "Host", "bin", "Debug", "net48", "Host.exe");
        _p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {broker.Url} {room} {password} \"{uploadDir}\" \"{offerFile}\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _p.BeginOutputReadLine();
        try { WaitFor("joined "); }
        catch { Dispose(); throw; }
    }

    public void Send(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

    /// The next stdout line that starts with prefix (earlier lines are skipped); throws after timeoutMs.
    public string WaitFor(string prefix, int timeoutMs = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (_lines.TryTake(out var line, (int)Math.Max(0, timeoutMs - sw.ElapsedMilliseconds)))
            if (line.StartsWith(prefix)) return line;
        throw new TimeoutException("the host printed no line starting with " + prefix);
    }

    public void Dispose()
    {
        try { _p.Kill(); _p.WaitForExit(5000); } catch { }
        _p.Dispose();
    }
}
