using System.Diagnostics;
using HostAgent.Webrtc;
using Xunit;

namespace Tests;

/// The host stand-in's 440 Hz tone, played by the session's AudioPlayer through the winmm.dll stand-in,
/// which appends what it plays to $WINMM_OUT (48 kHz mono 16-bit).
public class AudioTests
{
    private static short[] Played(string file, long from = 0)
    {
        var b = File.Exists(file) ? File.ReadAllBytes(file) : [];
        var s = new short[Math.Max(0, b.Length - from) / 2];
        Buffer.BlockCopy(b, (int)from, s, 0, s.Length * 2);
        return s;
    }

    private static void Until(Func<bool> ok, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!ok()) { Assert.True(sw.ElapsedMilliseconds < 20000, "timed out waiting for " + what); Thread.Sleep(50); }
    }

    [Fact]
    public async Task HostTone_IsPlayed_AndMuteSilencesIt()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "audio_test_" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(dir, "played.raw");
        // Read by the stand-in when the AudioPlayer opens it.
        Environment.SetEnvironmentVariable("WINMM_OUT", file);
        try
        {
            using var broker = new Broker();
            using var host = new HostProcess(broker, "room", "pw", dir, Path.Combine(dir, "offer.bin"));
            await using var s = new RemoteViewSession(broker.Url, "room", "pw", new());
            await s.ConnectAsync();

            // The last second of 3 s played: a 440 Hz tone changes sign 880 times a second.
            Until(() => Played(file).Length >= 3 * 48000, "3 s of played samples");
            var played = Played(file);
            int changes = 0;
            for (int i = played.Length - 48000; i < played.Length; i++) if (played[i - 1] < 0 != played[i] < 0) changes++;
            Assert.InRange(changes, 820, 940);

            s.SetAudioMuted(true);
            long muted = new FileInfo(file).Length;
            Until(() => Played(file, muted).Length >= 48000, "1 s played after muting");
            Assert.All(Played(file, muted), x => Assert.Equal(0, x));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINMM_OUT", null);
            Directory.Delete(dir, true);
        }
    }
}
