/*
 * Round-trips media through the codec wrappers. A flat-colour BGRA frame goes through the H.264
 * encoder and decoder factories. The encoder self-test runs under its environment knobs. A 440 Hz
 * tone goes through the Opus encoder and decoder. Results are checked against ranges because both
 * codecs are lossy.
 */
using HostAgent.Audio;
using HostAgent.Webrtc;
using Xunit;

public class CodecTests
{
    [Fact]
    public void FramesThroughTheFactoriesComeBackAtSizeWithTheCentreColour()
    {
        const int W = 320, H = 240;
        var bgra = new byte[W * H * 4];
        // Every pixel is B=220, G=90, R=40, A=255. The decoder returns BGR, so the centre is
        // expected within about 20 of each channel.
        for (int i = 0; i < bgra.Length; i += 4) { bgra[i] = 220; bgra[i + 1] = 90; bgra[i + 2] = 40; bgra[i + 3] = 255; }
        var log = new List<string>();
        using var enc = H264EncoderFactory.Create(W, H, 30, 1_000_000, log.Add);
        using var dec = H264DecoderFactory.Create(log.Add);
        var frames = new List<(int w, int h, byte[] bgr)>();
        // Decode may return several frames or none per call, so outputs are gathered and only the
        // last is checked.
        for (int n = 0; n < 5; n++) frames.AddRange(dec.Decode(enc.Encode(bgra)));
        Assert.NotEmpty(frames);
        var (w, h, bgr) = frames[frames.Count - 1];
        Assert.Equal((W, H), (w, h));
        // Centre pixel offset in 3-byte rows: (120*320 + 160) * 3 = 115680.
        int o = (H / 2 * W + W / 2) * 3;
        Assert.InRange(bgr[o], 200, 240); Assert.InRange(bgr[o + 1], 70, 110); Assert.InRange(bgr[o + 2], 20, 60);
        enc.Dispose(); dec.Dispose();   // and once more by using: a second Dispose frees nothing twice
    }

    [Fact]
    public void SelfTestPassesWithAndWithoutTheDecoder()
    {
        try
        {
            Environment.SetEnvironmentVariable("DALRIVIO_TEST_W", "320");
            Environment.SetEnvironmentVariable("DALRIVIO_TEST_H", "240");
            Environment.SetEnvironmentVariable("DALRIVIO_TEST_FRAMES", "10");
            Assert.Equal(0, EncoderSelfTest.Run());
            // The second run skips decoding, and both runs must return 0.
            Environment.SetEnvironmentVariable("DALRIVIO_TEST_NODECODE", "1");
            Assert.Equal(0, EncoderSelfTest.Run());
        }
        finally
        {
            foreach (var k in new[] { "DALRIVIO_TEST_W", "DALRIVIO_TEST_H", "DALRIVIO_TEST_FRAMES", "DALRIVIO_TEST_NODECODE" })
                Environment.SetEnvironmentVariable(k, null);
        }
    }

    [Fact]
    public void OpusToneComesBackWithItsEnergy()
    {
        var enc = new OpusAudioEncoder();
        var dec = new OpusAudioDecoder();
        double sent = 0, back = 0;
        for (int f = 0; f < 25; f++)
        {
            var pcm = new short[OpusAudioEncoder.FrameSamples];
            // Amplitude 8000, with the phase continuing across frames through the index
            // f*FrameSamples+i at 48 kHz.
            for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (f * pcm.Length + i) / 48000));
            var got = dec.Decode(enc.Encode(pcm));
            Assert.Equal(pcm.Length, got.Length);
            if (f < 5) continue;   // past the codec's start-up
            sent += pcm.Sum(s => (double)s * s);
            back += got.Sum(s => (double)s * s);
        }
        // The decoded energy over frames 5..24 must be within 20% of the sent energy.
        Assert.InRange(back / sent, 0.8, 1.2);
    }
}
