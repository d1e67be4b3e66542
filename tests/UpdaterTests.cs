/*
 * Tests Updater against a local HTTP server whose responses come from the Files dictionary, keyed
 * by request path without the leading slash. The static constructor picks a free port, starts the
 * listener and its serving loop, and writes the URL into the app settings, so each test only sets
 * Files entries before calling Updater. The checks cover version comparison, an unreachable
 * server, and refused downloads.
 */
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using HostAgent.Settings;
using Xunit;

// Serves an update folder over HTTP on 127.0.0.1 and, before Updater first reads it, points the
// UpdateBaseUrl setting at it through this test assembly's own .config (the test host's config).
public class UpdaterTests
{
    static readonly Dictionary<string, byte[]> Files = new();
    static readonly HttpListener Server = new();
    const string Log = @"C:\ProgramData\DALRIVIO\host.log";

    static UpdaterTests()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Server.Prefixes.Add(url);
        Server.Start();
        _ = Serve();
        var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        cfg.AppSettings.Settings.Remove("UpdateBaseUrl");
        cfg.AppSettings.Settings.Add("UpdateBaseUrl", url);
        cfg.Save();
    }

    static async Task Serve()
    {
        while (Server.IsListening)
        {
            var c = await Server.GetContextAsync();
            // Unknown paths get 404; Close sends the response in either case.
            if (Files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                c.Response.OutputStream.Write(body, 0, body.Length);
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    [Fact]
    public async Task CheckAsyncOffersOnlyANewerVersion()
    {
        Files["version.txt"] = "9.9.9\n"u8.ToArray();
        Assert.Equal("9.9.9", await Updater.CheckAsync());
        Files["version.txt"] = System.Text.Encoding.UTF8.GetBytes(Updater.Current);
        Assert.Null(await Updater.CheckAsync());
        Files["version.txt"] = "0.0.1"u8.ToArray();
        Assert.Null(await Updater.CheckAsync());

        // While stopped, CheckAsync returns null rather than throwing; the server and a fresh
        // Serve loop are restarted before the assert so a failure cannot leave it down.
        Server.Stop();
        string? unreachable = await Updater.CheckAsync();
        Server.Start();
        _ = Serve();
        Assert.Null(unreachable);
    }

    [Fact]
    public async Task DownloadIsRefusedWhenShortOrUnsigned()
    {
        string update = System.Windows.Forms.Application.ExecutablePath + ".update";

        // 999,999 bytes is refused as too small, while 1,000,000 bytes passes that check but is
        // still refused, leaving no .update file either way.
        Files["DALRIVIO.exe"] = new byte[999_999];
        Assert.False(await Updater.DownloadAndApplyAsync());
        Assert.EndsWith("ABORT: download too small", File.ReadAllLines(Log).Last());
        Assert.False(File.Exists(update));

        Files["DALRIVIO.exe"] = new byte[1_000_000];
        Assert.False(await Updater.DownloadAndApplyAsync());
        Assert.False(File.Exists(update));
    }
}
