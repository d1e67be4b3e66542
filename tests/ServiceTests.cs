using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// Runs `DALRIVIO.exe --service` under the service control manager stand-in (libscm.so beside it),
/// in a temp folder that gets its service.log; its agents open their windows on the test's display.
public class ServiceTests
{
    [DllImport("libc")]
    static extern int kill(int pid, int sig);

    [Fact]
    public void AgentIsRelaunchedAfterItDiesAndOnALogonNotALockAndTheStopEndsBoth()
    {
        string dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string log = Path.Combine(dir, @"C:\ProgramData\DALRIVIO\service.log");
        var svc = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "DALRIVIO.exe")}\" --service")
        { UseShellExecute = false, WorkingDirectory = dir })!;
        int first = 0, second = 0, third = 0;
        try
        {
            first = WaitForAgent(log, 0);
            Process.GetProcessById(first).Kill();
            second = WaitForAgent(log, first);

            Assert.Equal(0, kill(svc.Id, 10)); // SIGUSR1: a lock, which leaves the agent running
            var sw = Stopwatch.StartNew();
            while (!File.ReadAllText(log).Contains("(event=7)") && sw.ElapsedMilliseconds < 10000) Thread.Sleep(100);
            Assert.Equal(0, kill(svc.Id, 1));  // SIGHUP: a logon, handled after the lock, relaunches it
            third = WaitForAgent(log, second);
            string text = File.ReadAllText(log);
            int logon = text.IndexOf("(event=5)");
            Assert.True(logon >= 0 && text.IndexOf($"launched agent pid={third} ") > logon, "the lock relaunched the agent");

            Assert.Equal(0, kill(svc.Id, 15)); // SIGTERM: the stand-in's stop
            Assert.True(svc.WaitForExit(10000), "the service did not exit");
            Assert.Contains("service stopping", File.ReadAllText(log));
            sw.Restart();
            while (Alive(third) && sw.ElapsedMilliseconds < 5000) Thread.Sleep(100);
            Assert.False(Alive(third), "the agent outlived the service");
        }
        finally
        {
            foreach (int pid in new[] { svc.HasExited ? 0 : svc.Id, first, second, third })
                if (Alive(pid)) Process.GetProcessById(pid).Kill();
            Directory.Delete(dir, true);
        }
    }

    // The pid of the first "launched agent" line after the one for `after`.
    static int WaitForAgent(string log, int after)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 15000)
        {
            var pids = File.Exists(log)
                ? Regex.Matches(File.ReadAllText(log), @"launched agent pid=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList()
                : new List<int>();
            int i = pids.IndexOf(after) + 1;
            if (i < pids.Count) return pids[i];
            Thread.Sleep(200);
        }
        throw new TimeoutException("no agent launched after " + after);
    }

    // A killed agent whose parent, the service, exited first stays a zombie until init reaps it,
    // and some inits never do: a zombie counts as ended.
    static bool Alive(int pid)
    {
        if (pid == 0) return false;
        try { return !File.ReadAllText($"/proc/{pid}/stat").Split(')').Last().TrimStart().StartsWith("Z"); } catch { return false; }
    }
}
