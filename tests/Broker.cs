/*
 * Starts the broker program from stubs/Broker as a dotnet child process on a loopback port, and
 * returns from the constructor only once the broker prints "listening". Dispose kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Tests;

/// Runs the signaling broker stand-in (stubs/Broker, .NET 10, built with the tests) on a free
/// 127.0.0.1 port; Dispose stops it.
public sealed class Broker : IDisposable
{
    private readonly Process _p;
    public readonly int Port;
    public string Url => $"ws://127.0.0.1:{Port}/";

    public Broker(string? iceServersJson = null)
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "Broker"))) dir = Directory.GetParent(dir)!.FullName;
        dir = Path.Combine(dir, "stubs", "Broker");
        var dll = Path.Combine(dir, "bin", "Debug", "net10.0", "Broker.dll");
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at once
        // so the broker can bind that same number.
        l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" {Port}") { UseShellExecute = false, RedirectStandardOutput = true };
        // Inner quotes are escaped so the JSON reaches the broker as a single quoted argument.
        if (iceServersJson != null) psi.Arguments += " \"" + iceServersJson.Replace("\"", "\\\"") + "\"";
        _p = Process.Start(psi)!;
        var ready = _p.StandardOutput.ReadLineAsync();
        // Disposes before throwing, so a broker that gave no "listening" line within 30 s is not
        // left running.
        if (!ready.Wait(30000) || ready.Result != "listening") { Dispose(); throw new Exception("broker did not start"); }
    }

    public void Dispose()
    {
        // Any failure to kill or wait is ignored, so the process handle is still released.
        try { _p.Kill(); _p.WaitForExit(5000); } catch { }
        _p.Dispose();
    }
}
