/*
 * Checks a remote version file and replaces the running executable with a verified newer build.
 * CheckAsync returns the remote version only when it is newer than Current. DownloadAndApplyAsync
 * streams the new EXE to a ".update" file beside the running one. It rejects the file unless it is
 * at least 1,000,000 bytes, passes WinVerifyTrust, and carries the pinned thumbprint and signer
 * subject. It also rejects a readable product version that is not newer than Current. It then
 * writes and starts a hidden cmd helper. With the service installed, the helper stops it, kills
 * DALRIVIO.exe, replaces the installed EXE and restarts it. Otherwise the helper waits for this
 * process id to disappear, replaces the running EXE and relaunches it.
 */
namespace HostAgent.Settings;

using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HostAgent.Service;

// SECURITY: Authenticode-gated self-update. On update this client downloads DALRIVIO.exe and requires:
// valid Authenticode chain + the embedded code-signing cert thumbprint to match our pinned
// certificate (so no one else can push an update) + an anti-rollback build check.
// Only then is it swapped in and relaunched.
public static class Updater
{
    /// <summary>
    /// File names are appended straight to this value, so it must end with a path separator.
    /// </summary>
    static readonly string Base = Brand.Current.UpdateBaseUrl;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Both values must match the signer: the subject by substring, the thumbprint ignoring case.
    /// </summary>
    const string ExpectedSigner = "NORDEVO DATACENTRE SOLUTIONS";
    const string ExpectedThumbprint = "9AB2E61160C4156953CBC4C3E7404C62251EB6AB";

    /// <summary>
    /// Writes to host.log with an "[update]" tag; errors are swallowed like service logging.
    /// </summary>
    static void Log(string m)
    {
        try
        {
            Directory.CreateDirectory(@"C:\ProgramData\DALRIVIO");
            File.AppendAllText(@"C:\ProgramData\DALRIVIO\host.log", $"{DateTime.Now:HH:mm:ss.fff} [update] {m}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Best-effort delete used on every abort path, so a rejected download is removed.
    /// </summary>
    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    public static string Current
    {
        get
        {
            // Keeps only the part before any '+', e.g. "2.3.1+abc" becomes "2.3.1". A missing
            // attribute gives "".
            return (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Split('+')[0].Trim();
        }
    }

    /// <summary>
    /// Dotted versions compare number by number, so "1.10.0" is newer than "1.9.0"; anything else
    /// compares as ordinal text.
    /// </summary>
    static int CompareVersions(string a, string b)
        => Version.TryParse(a, out var x) && Version.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    public static async Task<string?> CheckAsync()
    {
        try
        {
            // The cb query value changes with TickCount on each call, so caches along the way
            // return a fresh copy.
            string latest = (await Http.GetStringAsync(Base + "version.txt?cb=" + Environment.TickCount)).Trim();
            if (string.IsNullOrWhiteSpace(latest)) return null;
            // latest is returned only when it is newer than Current. An equal value, an empty reply
            // or any failure all mean "no update".
            return CompareVersions(latest, Current) > 0 ? latest : null;
        }
        catch
        {
            return null;
        }
    }

    // Downloads, verifies (Authenticode + pinned cert thumbprint + build-rollback), then swaps by
    // handing off to a detached helper that waits for this process to exit before replacing the EXE.
    public static async Task<bool> DownloadAndApplyAsync(IProgress<int>? progress = null)
    {
        try
        {
            // The download is written next to the running EXE as target + ".update".
            string target = Environment.ProcessPath ?? Application.ExecutablePath;
            string newPath = target + ".update";
            Log("begin: target=" + target);

            // ResponseHeadersRead returns once headers arrive, so the body streams to disk through
            // the 256 KB buffer instead of being held in memory.
            using var resp = await Http.GetAsync(Base + "DALRIVIO.exe?cb=" + Environment.TickCount, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Null when the server sends no length; then no percentages are reported until the
            // final 100.
            long? total = resp.Content.Headers.ContentLength;

            long read = 0;
            using (var src = await resp.Content.ReadAsStreamAsync())
            using (var dst = new FileStream(newPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[256 * 1024];
                int lastPct = -1; int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n);
                    read += n;
                    if (total is > 0)
                    {
                        // The product is computed in long, so large files do not overflow. For
                        // example, 3,000,000 of 12,000,000 bytes gives 25, reported only when the
                        // value changes.
                        int pct = (int)(read * 100 / total.Value);
                        if (pct != lastPct) { lastPct = pct; progress?.Report(pct); }
                    }
                }
            }
            Log($"downloaded {read} bytes");
            // Anything under 1,000,000 bytes is rejected before the signature checks run.
            if (read < 1_000_000) { Log("ABORT: download too small"); TryDelete(newPath); return false; }
            progress?.Report(100);

            // ---- SECURITY: signature + pinned-cert + anti-rollback before we ever swap the EXE. ----
            try
            {
                uint hr = WinVerifyFile(newPath);                       // 0 = good Authenticode chain, trusted root
                if (hr != 0) { Log($"ABORT: Authenticode verify failed 0x{hr:X8}"); TryDelete(newPath); return false; }

                // CreateFromSignedFile throws when the file carries no signature, and the catch
                // below turns that into an abort.
                var signer = X509Certificate.CreateFromSignedFile(newPath);
                var cert = new X509Certificate2(signer);
                string thumb = cert.Thumbprint ?? "";
                Log($"signer: {signer.Subject} [{thumb}]");
                if (!string.Equals(thumb, ExpectedThumbprint, StringComparison.OrdinalIgnoreCase)
                    || !signer.Subject.Contains(ExpectedSigner))
                {
                    Log("ABORT: signer thumbprint/subject mismatch");
                    File.Delete(newPath);
                    return false;
                }
            }
            catch (Exception e) { Log("ABORT: signature read failed: " + e.Message); TryDelete(newPath); return false; }

            // Unlike the signature block, an exception here is only logged and the update
            // continues.
            try
            {
                // Same '+' trimming as Current, so both sides compare in the same form.
                string fileVer = (FileVersionInfo.GetVersionInfo(newPath).ProductVersion ?? "").Split('+')[0].Trim();
                // A blank version on either side skips the comparison. Otherwise the download must
                // be strictly newer than Current.
                if (!string.IsNullOrWhiteSpace(fileVer) && !string.IsNullOrWhiteSpace(Current) && CompareVersions(fileVer, Current) <= 0)
                {
                    Log("ABORT: anti-rollback — downloaded " + fileVer + " not newer than current " + Current);
                    TryDelete(newPath);
                    return false;
                }
                Log("anti-rollback ok: downloaded=" + fileVer + " current=" + Current);
            }
            catch (Exception e) { Log("anti-rollback check skipped: " + e.Message); }

            // ---- helper: swap + relaunch (service-aware). Service case: stop the service,
            // wait for the EXE to be released, swap, start service. ----
            int ourPid = Environment.ProcessId;
            // A GUID makes each helper name unique, and the script deletes itself at the end with
            // del "%~f0".
            string helper = Path.Combine(Path.GetTempPath(), $"dalrivio-update-{Guid.NewGuid():N}.cmd");
            string log = @"C:\ProgramData\DALRIVIO\dalrivio-update.log";
            const string svcName = DALRIVIOService.ServiceName;
            // IsInstalled queries sc.exe, and the result selects which helper script is written.
            bool svc = ServiceControl.IsInstalled();

            string script;
            if (svc)
            {
                // In this branch the download is moved to the installed EXE path rather than to
                // target, and copied on to Program Files when a copy exists there.
                string installedExe = AutoStart.InstalledExe;
                // Order matters: stop the service, poll until STOPPED (at most 30 times), force-kill
                // any DALRIVIO.exe still holding the file, and only then move. Starting the service
                // before the move would relaunch the old binary.
                script =
                "@echo off\r\n"
                + $"echo %date% %time% helper start pid={ourPid} (service)>>\"{log}\"\r\n"
                + $"sc stop {svcName} >>\"{log}\" 2>&1\r\n"
                + "set n=0\r\n"
                + ":waitstop\r\n"
                + $"sc query {svcName} | find \"STOPPED\" >nul\r\nif errorlevel 1 if %n% lss 30 (set /a n+=1 & timeout /t 1 /nobreak >nul & goto waitstop)\r\n"
                + "taskkill /im DALRIVIO.exe /f >nul 2>&1\r\n"
                + "timeout /t 2 /nobreak >nul\r\n"
                + "echo %date% %time% swapping>>\"" + log + "\"\r\n"
                + $"move /y \"{newPath}\" \"{installedExe}\" >>\"{log}\" 2>&1\r\n"
                + $"if exist \"C:\\Program Files\\DALRIVIO\\DALRIVIO.exe\" copy /y \"{installedExe}\" \"C:\\Program Files\\DALRIVIO\\DALRIVIO.exe\" >>\"{log}\" 2>&1\r\n"
                + "echo %date% %time% starting service>>\"" + log + "\"\r\n"
                + $"sc start {svcName} >>\"{log}\" 2>&1\r\n"
                + "del \"%~f0\"\r\n";
            }
            else
            {
                // tasklist filtered on our pid: while find still matches, the script sleeps one
                // second and loops. Once the pid is gone it moves the file and launches it with
                // start, so cmd does not wait.
                script =
                "@echo off\r\n"
                + $"echo %date% %time% helper start pid={ourPid}>>\"{log}\"\r\n"
                + ":loop\r\n"
                + $"tasklist /fi \"PID eq {ourPid}\" /nh 2>nul | find \"{ourPid}\" >nul\r\n"
                + "if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto loop)\r\n"
                + "echo %date% %time% pid gone, swapping>>\"" + log + "\"\r\n"
                + $"move /y \"{newPath}\" \"{target}\" >>\"{log}\" 2>&1\r\n"
                + "echo %date% %time% relaunching>>\"" + log + "\"\r\n"
                + $"start \"\" \"{target}\"\r\n"
                + "del \"%~f0\"\r\n";
            }

            File.WriteAllText(helper, script);
            // The helper is a separate cmd process, so it keeps running after this process exits.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + helper + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            Log("helper launched (" + (svc ? "service" : "standalone") + "); exiting process for swap");
            // True means the helper was started, not that the swap has happened.
            return true;
        }
        catch (Exception e) { Log("ABORT: " + e.Message); return false; }
    }

    // ---- WinVerifyTrust interop ----
    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    /// <summary>
    /// Action identifier passed to both WinVerifyTrust calls, the verify and the close.
    /// </summary>
    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    static uint WinVerifyFile(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        // Native memory is needed because WINTRUST_DATA points at the file info through pFile.
        // Both blocks are freed only after both WinVerifyTrust calls.
        IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,            // WTD_UI_NONE
                fdwRevocationChecks = 0,   // WTD_REVOKE_NONE (works air-gapped)
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = pFileInfo,
                dwStateAction = 1          // WTD_STATEACTION_VERIFY
            };
            Marshal.StructureToPtr(data, pData, false);

            Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // Zero means the signature chain verified; any other value is returned as an error
            // code.
            uint hr = WinVerifyTrust(IntPtr.Zero, ref action, pData);

            // close state
            var d = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
            // Reading the struct back first picks up the state handle the verify call stored in
            // hWVTStateData. Passing it with CLOSE then releases that state.
            d.dwStateAction = 2; // WTD_STATEACTION_CLOSE
            Marshal.StructureToPtr(d, pData, false);
            WinVerifyTrust(IntPtr.Zero, ref action, pData);

            // The close call's result is ignored; only the verify result decides.
            return hr;
        }
        finally
        {
            Marshal.FreeHGlobal(pData);
            Marshal.FreeHGlobal(pFileInfo);
        }
    }
}
