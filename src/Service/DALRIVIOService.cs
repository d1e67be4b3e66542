// DALRIVIO remote-support service: runs as LocalSystem at boot (no login needed) and supervises the
// agent (`DALRIVIO.exe --agent`) in the active console session. Restarts the agent if it dies and
// relaunches it on user login/logoff and on a switch of the console session (session change).
namespace HostAgent.Service;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Settings;
using WinForms = System.Windows.Forms;

/// <summary>
/// Static Windows service host. Run hands ServiceMain to the service control dispatcher.
/// ServiceMain reports status, starts the SAS listener and polls EnsureAgent. HandlerEx reacts to
/// controls on a dispatcher thread. The poll loop and the session-change path share _agentPid,
/// guarded by _agentLock.
/// </summary>
internal static class DALRIVIOService
{
    public const string ServiceName = "DALRIVIOService";

    /// <summary>
    /// Appends one timestamped "[svc]" line to service.log. The catch-all swallows any I/O or
    /// permission error, so a logging failure never propagates into the service.
    /// </summary>
    public static void Log(string m)
    {
        try
        {
            Directory.CreateDirectory(@"C:\ProgramData\DALRIVIO");
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [svc] {m}{Environment.NewLine}");
        }
        catch { }
    }

    static readonly string LogPath = @"C:\ProgramData\DALRIVIO\service.log";
    /// <summary>
    /// Set only by HandlerEx on stop or shutdown, and tested by both the supervise loop and the SAS
    /// listener thread. Its Wait also serves as the five-second sleep, which returns early once it
    /// is set.
    /// </summary>
    static readonly ManualResetEventSlim _stop = new(false);
    /// <summary>
    /// Marshal.GetFunctionPointerForDelegate does not keep the delegate alive, so this static field
    /// prevents the garbage collector from collecting the callback the dispatcher later invokes.
    /// </summary>
    static readonly ServiceMainProc _serviceMain = ServiceMain; // keep delegates rooted for the process lifetime

    public static void Run()
    {
        // The dispatcher table must end with an entry whose name is null and whose procedure
        // pointer is zero.
        var table = new[]
        {
            new SERVICE_TABLE_ENTRY { lpServiceName = ServiceName, lpServiceProc = Marshal.GetFunctionPointerForDelegate(_serviceMain) },
            new SERVICE_TABLE_ENTRY { lpServiceName = null, lpServiceProc = IntPtr.Zero }
        };
        // StartServiceCtrlDispatcher blocks until the service has stopped. If it fails, only the
        // Win32 error code is logged and Run returns.
        if (!StartServiceCtrlDispatcher(table)) Log($"StartServiceCtrlDispatcher failed ({Marshal.GetLastWin32Error()})");
    }

    static void ServiceMain(int argc, IntPtr argv)
    {
        _handlerEx = HandlerEx; // keep delegate rooted
        // Registration comes first because every later Report call passes _statusHandle to
        // SetServiceStatus.
        _statusHandle = RegisterServiceCtrlHandlerEx(ServiceName, _handlerEx, IntPtr.Zero);

        _status = new SERVICE_STATUS
        {
            dwServiceType = SERVICE_WIN32_OWN_PROCESS,
            dwCurrentState = SERVICE_START_PENDING,
            dwControlsAccepted = 0,
        };
        // No controls are accepted while starting. The 3000 ms hint tells the service control
        // manager how long to wait for the next report.
        Report(SERVICE_START_PENDING, 3000);

        Log("service starting");
        HostAgent.Platform.Sas.EnsureServicePolicy();
        StartSasListener();
        // RUNNING is declared, and stop and session-change controls are accepted, only after the
        // policy step and the listener setup are done.
        Report(SERVICE_RUNNING, 0, SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_SESSIONCHANGE);

        // A failing EnsureAgent is logged and retried on the next pass, about five seconds later.
        while (!_stop.IsSet)
        {
            try { EnsureAgent(); }
            catch (Exception e) { Log("supervise error: " + e.Message); }
            _stop.Wait(5000);
        }

        Log("service stopping");
        // Check point trace: START_PENDING gives 1, RUNNING resets to 0, STOP_PENDING gives 1
        // again, and this STOPPED report resets to 0.
        Report(SERVICE_STOPPED, 0);
    }

    // SAS worker: the user agent signals this named auto-reset event and this service (LocalSystem)
    // performs SendSAS. The listener is always resident here, so the event object does not depend
    // on the agent process.
    static void StartSasListener()
    {
        try
        {
            // The Global\ prefix places the event in the global namespace, so a process in a user
            // session opens the same object this service created.
            var ev = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\DALRIVIO_RequestSAS");
            var t = new Thread(() =>
            {
                while (!_stop.IsSet)
                {
                    // The one-second timeout lets the thread recheck _stop. Being auto-reset, the
                    // event triggers one Send per successful wait, and repeated signals before a
                    // wait collapse into one.
                    if (ev.WaitOne(1000)) { Log("SAS requested -> SendSAS"); Platform.Sas.Send(); }
                }
            }) { IsBackground = true, Name = "SasListener" };
            t.Start();
        }
        catch (Exception e) { Log("sas listener: " + e.Message); }
    }

    // Launches the agent in the active console session unless the previous one is still alive.
    static void EnsureAgent()
    {
        lock (_agentLock)
        {
            // A stored pid is kept only if that process is still running. A lookup that throws, or
            // an exited process, clears it so a new agent is launched.
            if (_agentPid != 0)
            {
                try { using var p = Process.GetProcessById(_agentPid); if (!p.HasExited) return; } catch { }
                _agentPid = 0;
            }
            int pid; string err;
            // Launches this same executable with "--agent". On failure the error is only logged,
            // and the next poll tries again.
            if (SessionLauncher.LaunchInActiveConsole(AgentExePath(), "--agent", out pid, out err))
            { _agentPid = pid; Log($"launched agent pid={pid} in console session"); }
            else Log("agent not launched: " + err);
        }
    }

    static string AgentExePath()
    {
        // Falls back to the WinForms executable path when Environment.ProcessPath is null.
        return Environment.ProcessPath ?? WinForms.Application.ExecutablePath;
    }

    static int HandlerEx(int control, int eventType, IntPtr eventData, IntPtr context)
    {
        switch (control)
        {
            case SERVICE_CONTROL_STOP:
            case SERVICE_CONTROL_SHUTDOWN:
                // Reports STOP_PENDING with a 5 s hint, then sets _stop so the loop reports
                // STOPPED. The agent is killed so it does not keep running after the service.
                Report(SERVICE_STOP_PENDING, 5000);
                _stop.Set();
                try { if (_agentPid != 0) Process.GetProcessById(_agentPid).Kill(); } catch { }
                break;
            case SERVICE_CONTROL_SESSIONCHANGE:
                Log($"session change (event={eventType}); re-evaluating agent");
                // A lock, an unlock or a remote connection leaves the agent and its sessions alone.
                if (eventType != WTS_CONSOLE_CONNECT && eventType != WTS_SESSION_LOGON && eventType != WTS_SESSION_LOGOFF) break;
                // Kills the current agent and waits up to 3 s for it. Clearing _agentPid makes
                // EnsureAgent launch a new agent instead of returning early on the old pid.
                lock (_agentLock)
                {
                    try
                    {
                        if (_agentPid != 0)
                        {
                            var old = Process.GetProcessById(_agentPid);
                            old.Kill();
                            old.WaitForExit(3000);
                        }
                    }
                    catch { }
                    _agentPid = 0;
                }
                // Runs after the lock block is left; EnsureAgent takes _agentLock itself.
                try { EnsureAgent(); } catch (Exception e) { Log("session-change relaunch error: " + e.Message); }
                break;
            case SERVICE_CONTROL_INTERROGATE:
                // Repeats the current state with no wait hint.
                Report(_status.dwCurrentState, 0);
                break;
        }
        // Any other control code is also acknowledged with 0.
        return 0; // NO_ERROR
    }

    /// <summary>
    /// An accept of -1, the default, leaves dwControlsAccepted unchanged. The check point is 0 for
    /// STOPPED and RUNNING and otherwise rises by one per call.
    /// </summary>
    static void Report(int state, int waitHintMs, int accept = -1)
    {
        _status.dwCurrentState = state;
        if (accept >= 0) _status.dwControlsAccepted = accept;
        _status.dwWaitHint = waitHintMs;
        _status.dwCheckPoint = (state == SERVICE_STOPPED || state == SERVICE_RUNNING) ? 0 : _status.dwCheckPoint + 1;
        SetServiceStatus(_statusHandle, ref _status);
    }

    // ---- advapi32 interop ----
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        /// <summary>
        /// Field order and 32-bit ints follow the native SERVICE_STATUS layout, since the struct
        /// goes by reference to SetServiceStatus.
        /// </summary>
        public int dwServiceType;
        public int dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SERVICE_TABLE_ENTRY
    {
        /// <summary>
        /// Marshalled as a Unicode string because CharSet.Unicode binds the wide-character
        /// dispatcher entry point.
        /// </summary>
        public string lpServiceName;
        public IntPtr lpServiceProc;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcher(SERVICE_TABLE_ENTRY[] table);

    private delegate int HandlerExProc(int control, int eventType, IntPtr eventData, IntPtr context);

    static nint _statusHandle;
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint RegisterServiceCtrlHandlerEx(string name, HandlerExProc handler, nint context);

    static SERVICE_STATUS _status;
    /// <summary>
    /// Kept in a static field for the same rooting reason as _serviceMain.
    /// </summary>
    static HandlerExProc _handlerEx;
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(nint handle, ref SERVICE_STATUS status);

    private delegate void ServiceMainProc(int argc, IntPtr argv);

    const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    const int SERVICE_STOPPED = 1;
    const int SERVICE_START_PENDING = 2;
    const int SERVICE_STOP_PENDING = 3;
    const int SERVICE_RUNNING = 4;
    const int SERVICE_ACCEPT_STOP = 0x00000001;
    const int SERVICE_ACCEPT_SESSIONCHANGE = 0x00000080;
    const int SERVICE_CONTROL_STOP = 0x00000001;
    const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;
    const int SERVICE_CONTROL_INTERROGATE = 0x00000004;
    const int SERVICE_CONTROL_SESSIONCHANGE = 0x0000000E;
    const int WTS_CONSOLE_CONNECT = 0x1;
    const int WTS_SESSION_LOGON = 0x5;
    const int WTS_SESSION_LOGOFF = 0x6;

    /// <summary>
    /// Pid of the last launched agent; 0 means no agent is known.
    /// </summary>
    static int _agentPid;
    /// <summary>
    /// Serializes agent checks and relaunches between the poll loop and the session-change handler.
    /// </summary>
    static readonly object _agentLock = new();
}
