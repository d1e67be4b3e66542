namespace HostAgent.Service;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using HostAgent.Platform;
using Settings;
using WinForms = System.Windows.Forms;

internal static class ServiceControl
{
    // ---- install / uninstall / status ----
    public static (bool ok, string output) Install()
    {
        Directory.CreateDirectory(AutoStart.InstallDir);
        Sas.EnsureServicePolicy();

        var log = new StringBuilder();

        // Re-install case: the service (and possibly the old agent) still run the previously
        // installed EXE, which Windows keeps locked — so the copy below would fail with ERROR_SHARING
        // and leave a STALE binary in place, and the later `start` would start stale code. Stop and
        // remove everything first so the new EXE lands cleanly.
        bool existed = IsInstalled();
        if (existed)
        {
            log.AppendLine(Sc("stop " + DALRIVIOService.ServiceName));
            // Returns after 8 s even if the service has not stopped. The kill step below covers a
            // stuck process.
            WaitForStopped(8000);
        }
        log.AppendLine(KillInstalledProcesses());

        string self = Environment.ProcessPath ?? WinForms.Application.ExecutablePath;
        // When the installer already runs from the installed path, copying onto itself is skipped.
        bool sameFile = string.Equals(self, AutoStart.InstalledExe, StringComparison.OrdinalIgnoreCase);
        if (!sameFile) log.AppendLine(CopyWithRetry(self, AutoStart.InstalledExe));
        try { AutoStart.Remove(); } catch { }

        // The inner quotes are escaped so sc keeps a path containing spaces as one token, followed
        // by --service.
        string binPath = "\\\"" + AutoStart.InstalledExe + "\\\" --service";
        if (!existed)
        {
            log.AppendLine(Sc($"create {DALRIVIOService.ServiceName} binPath= \"{binPath}\" start= auto DisplayName= \"DALRIVIO Remote Support\""));
            log.AppendLine(Sc($"description {DALRIVIOService.ServiceName} \"DALRIVIO unattended remote-support host (Nordevo).\""));
        }
        else
        {
            log.AppendLine(Sc($"config {DALRIVIOService.ServiceName} binPath= \"{binPath}\" start= auto"));
        }
        // Restarts after 5 s, 10 s and 30 s. The failure count resets after 120 seconds without a
        // failure.
        log.AppendLine(Sc($"failure {DALRIVIOService.ServiceName} reset= 120 actions= restart/5000/restart/10000/restart/30000"));

        string start = Sc($"start {DALRIVIOService.ServiceName}");
        log.AppendLine(start);
        // Success is read from sc's text: a running or pending state counts, and so does reply
        // 1056.
        bool ok = start.Contains("RUNNING") || start.Contains("START_PENDING") || start.Contains("1056");
        return (ok, log.ToString());
    }

    // Kill anything that would keep the EXE locked so we can overwrite it: the running service and any
    // other DALRIVIO.exe running from the installed path. Excludes our own process.
    static string KillInstalledProcesses()
    {
        int self = Environment.ProcessId;
        string target = AutoStart.InstalledExe;
        int killed = 0;
        // Only processes whose image path equals the installed EXE are killed, so same-named
        // copies elsewhere and this process survive.
        foreach (var p in Process.GetProcessesByName("DALRIVIO"))
        {
            try
            {
                if (p.Id == self) continue;
                string? img = ProcImagePath(p.Id) ?? SafePath(p);
                if (img != null && string.Equals(img, target, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    // Waits up to 4 s each. The count rises even if the process has not exited by
                    // then.
                    p.WaitForExit(4000);
                    killed++;
                }
            }
            catch { }
            finally { try { p.Dispose(); } catch { } }
        }
        return $"killed {killed} running DALRIVIO process(es) before copy";
    }

    static string CopyWithRetry(string src, string dst)
    {
        // Ten attempts 400 ms apart, about 3.6 s of waiting. The last failure returns its message
        // instead of throwing.
        for (int i = 0; i < 10; i++)
        {
            try { File.Copy(src, dst, overwrite: true); return "copied exe -> " + dst; }
            catch (Exception) when (i < 9) { Thread.Sleep(400); }
            catch (Exception e) { return "copy failed: " + e.Message; }
        }
        return "copy failed: still locked after retries";
    }

    /// <summary>
    /// Times out silently, so callers cannot tell a timeout from a stop.
    /// </summary>
    static void WaitForStopped(int timeoutMs)
    {
        long deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (Sc("query " + DALRIVIOService.ServiceName).Contains("STOPPED")) return;
            Thread.Sleep(300);
        }
    }

    public static (bool ok, string output) Uninstall()
    {
        var log = new StringBuilder();
        log.AppendLine(Sc($"stop {DALRIVIOService.ServiceName}"));
        string del = Sc($"delete {DALRIVIOService.ServiceName}");
        log.AppendLine(del);
        // Both a successful delete and an absent service (1060) count as uninstalled.
        bool ok = del.Contains("SUCCESS") || del.Contains("1060");
        return (ok, log.ToString());
    }

    public static bool IsInstalled()
    {
        // STATE appears only when sc found the service.
        try { string r = Sc($"query {DALRIVIOService.ServiceName}"); return r.Contains("STATE") && !r.Contains("1060"); }
        catch { return false; }
    }

    public static bool IsRunning()
    {
        try { string r = Sc($"query {DALRIVIOService.ServiceName}"); return r.Contains("RUNNING") && !r.Contains("1060"); }
        catch { return false; }
    }

    // Detached stop/wait/(delete)/(start). Waits for STOPPED (or an absent service) before
    // deleting / restarting. Polls instead of a fixed sleep so it is deterministic.
    static void RunDetached(bool start, bool delete)
    {
        string svc = DALRIVIOService.ServiceName;
        string script = Path.Combine(Path.GetTempPath(), $"dalrivio-svc-{Guid.NewGuid():N}.cmd");
        string log = @"C:\ProgramData\DALRIVIO\dalrivio-service.log";
        var sb = new StringBuilder();
        sb.Append("@echo off\r\n");
        sb.Append($"echo %date% %time% svc op start={start} delete={delete}>>\"{log}\"\r\n");
        sb.Append($"sc stop {svc} >>\"{log}\" 2>&1\r\n");
        sb.Append("set /a tries=0\r\n");
        sb.Append(":w\r\n");
        sb.Append($"sc query {svc} | find \"STOPPED\" >nul\r\n"); // removed/stopped => fall through
        sb.Append("if not errorlevel 1 goto ready\r\n");
        sb.Append($"sc query {svc} | find \"1060\" >nul\r\n"); // not installed
        sb.Append("if not errorlevel 1 goto ready\r\n");
        sb.Append("set /a tries+=1\r\n");
        // Gives up after 30 one-second polls and carries on regardless.
        sb.Append("if %tries% geq 30 goto ready\r\n");
        sb.Append("timeout /t 1 /nobreak >nul\r\n");
        sb.Append("goto w\r\n");
        sb.Append(":ready\r\n");
        // Kills every DALRIVIO.exe by image name, including whichever process wrote this script, which
        // is why the script runs as a separate cmd process.
        sb.Append("taskkill /im DALRIVIO.exe /f >nul 2>&1\r\n");
        sb.Append("timeout /t 1 /nobreak >nul\r\n");
        if (delete) sb.Append($"sc delete {svc} >>\"{log}\" 2>&1\r\n");
        if (start) sb.Append($"sc start {svc} >>\"{log}\" 2>&1\r\n");
        sb.Append("del \"%~f0\"\r\n");
        try
        {
            Directory.CreateDirectory(@"C:\ProgramData\DALRIVIO");
            File.WriteAllText(script, sb.ToString());
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch { }
    }

    public static void RestartDetached()
    {
        RunDetached(start: true, delete: false);
    }

    public static void UninstallDetached()
    {
        RunDetached(start: false, delete: true);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, System.Text.StringBuilder buf, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    // Full executable path of a PID without Process.MainModule. This only needs
    // PROCESS_QUERY_LIMITED_INFORMATION and returns null instead of throwing on access denial.
    static string? ProcImagePath(int pid)
    {
        // Returns null when the process is inaccessible or gone, so callers fall back to SafePath.
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    // Last-resort executable path — used only when ProcImagePath returns null.
    static string? SafePath(Process p) { try { return p.MainModule?.FileName; } catch { return null; } }

    /// <summary>
    /// Output is read to the end before waiting, so sc cannot block on a full pipe. Callers search
    /// the returned text with Contains.
    /// </summary>
    static string Sc(string args)
    {
        var psi = new ProcessStartInfo("sc.exe", args)
        { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        if (p == null) return "(sc failed to start)";
        string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(8000);
        return "$ sc " + args + "\n" + o.Trim();
    }
}
