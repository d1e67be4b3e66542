namespace HostAgent.Settings;

using System.IO;
using Microsoft.Win32;

// Where the service's copy of the exe lives, and the per-user Run entry that started the program at
// login before the service did.
internal static class AutoStart
{
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALRIVIO");
    public static string InstalledExe => Path.Combine(InstallDir, "DALRIVIO.exe");

    public static void Remove()
    {
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        run?.DeleteValue("DALRIVIO", false);
    }
}
