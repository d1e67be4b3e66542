/*
 * Runs an install, a second install and an uninstall against the sc stub, which keeps each
 * service's settings as files under SC_STATE_DIR. The first install creates the service with its
 * exe path, automatic start and restart actions. The second reconfigures the existing service. The
 * uninstall leaves it not installed.
 */
using System.IO;
using HostAgent.Service;
using HostAgent.Settings;
using Xunit;

// Runs ServiceControl against the sc.exe stand-in (stubs/sc on PATH, its state in a temp folder).
// Install copies this test host's exe to AutoStart.InstalledExe; it kills only processes running
// from that path, never this one.
public class ServiceControlTests
{
    [Fact]
    public void InstallThenReinstallThenUninstall()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "sc"))) root = root.Parent!;
        // Prepending the stub's folder to PATH makes its sc be found before any other.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "sc") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string state = Path.Combine(Path.GetTempPath(), "sc-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("SC_STATE_DIR", state);
        string svc = Path.Combine(state, DALRIVIOService.ServiceName);
        try
        {
            var (ok, log) = ServiceControl.Install();
            Assert.True(ok, log);
            Assert.Contains("$ sc create ", log);
            // The stub stores each setting in a file named after it inside the service's folder.
            Assert.Equal($"\"{AutoStart.InstalledExe}\" --service", File.ReadAllText(Path.Combine(svc, "binPath")));
            Assert.Equal("auto", File.ReadAllText(Path.Combine(svc, "start")));
            // Three restart actions, after 5000, 10000 and 30000 ms.
            Assert.Equal("restart/5000/restart/10000/restart/30000", File.ReadAllText(Path.Combine(svc, "actions")));
            Assert.True(File.Exists(AutoStart.InstalledExe));
            Assert.True(ServiceControl.IsRunning());

            (ok, log) = ServiceControl.Install();
            Assert.True(ok, log);
            // Reinstalling an existing service runs sc config, never sc create.
            Assert.Contains("$ sc config ", log);
            Assert.DoesNotContain("$ sc create ", log);

            (ok, log) = ServiceControl.Uninstall();
            Assert.True(ok, log);
            Assert.False(ServiceControl.IsInstalled());
        }
        finally
        {
            // Removes the exe that Install copied, even when an assert failed.
            File.Delete(AutoStart.InstalledExe);
            if (Directory.Exists(state)) Directory.Delete(state, true);
        }
    }
}
