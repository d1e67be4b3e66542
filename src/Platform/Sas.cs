namespace HostAgent.Platform;

using System.Runtime.InteropServices;
using Microsoft.Win32;

// Secure attention sequence (Ctrl+Alt+Del) on behalf of the remote user.
internal static class Sas
{
    // SoftwareSASGeneration 1 lets services generate the SAS; without it SendSAS does nothing.
    public static void EnsureServicePolicy() =>
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "SoftwareSASGeneration", 1, RegistryValueKind.DWord);

    public static void Send() => SendSAS(false);

    [DllImport("sas.dll")]
    static extern void SendSAS(bool asUser);
}
