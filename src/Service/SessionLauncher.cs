/*
 * Launches an executable in the active console session. It takes that session's user token, builds
 * the user's environment block from it, and calls CreateProcessAsUser on the interactive desktop.
 * The result is a bool, plus the new process id or an error text built from the last Win32 error.
 * The token and the environment block are released on every return path, successful or not.
 */
namespace HostAgent.Service;

using System.ComponentModel;
using System.Runtime.InteropServices;

// Starts a process as the user of the active console session, on that user's desktop (the service
// itself runs as LocalSystem in session 0).
internal static class SessionLauncher
{
    /// <summary>
    /// The exe is quoted as the first token of the command line so that paths with spaces still
    /// parse; args are appended unchanged.
    /// </summary>
    public static bool LaunchInActiveConsole(string exe, string args, out int pid, out string err)
    {
        // Every return path needs both out values, so a failure leaves pid at 0.
        pid = 0; err = "";
        // 0xFFFFFFFF means no session is attached to the console; WTSQueryUserToken then fails too.
        if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token)) { err = "no user token: " + LastError(); return false; }
        // Starting at Zero lets the finally block tell whether CreateEnvironmentBlock ever filled
        // it.
        IntPtr env = IntPtr.Zero;
        try
        {
            // inherit false builds the block from the user's profile only, not from this process's
            // variables.
            if (!CreateEnvironmentBlock(out env, token, false)) { err = "CreateEnvironmentBlock: " + LastError(); return false; }
            // cb must carry the struct size; lpDesktop names the interactive window station and
            // desktop.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // CREATE_UNICODE_ENVIRONMENT is needed because CreateEnvironmentBlock yields a Unicode
            // block; a null directory inherits the caller's current directory.
            if (!CreateProcessAsUser(token, exe, $"\"{exe}\" {args}", IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, env, null, ref si, out var pi))
            { err = "CreateProcessAsUser: " + LastError(); return false; }
            // Only the id is kept; closing these handles does not end the process.
            CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
            pid = pi.dwProcessId;
            return true;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Must run straight after the failing call, since the imports set SetLastError.
    /// </summary>
    static string LastError() => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    const int CREATE_UNICODE_ENVIRONMENT = 0x400;

    /// <summary>
    /// CharSet.Unicode marshals the string fields as wide pointers, matching the Unicode
    /// CreateProcessAsUser.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll")]
    static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(uint session, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll")]
    static extern bool DestroyEnvironmentBlock(IntPtr env);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessAsUser(IntPtr token, string app, string cmd, IntPtr pa, IntPtr ta, bool inherit, int flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
}
