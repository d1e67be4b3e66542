/*
 * Checks three decision rules. IceUtil.Parse keeps only ICE servers whose urls is a single string.
 * WillUseHardware decides by encoder name and by two environment overrides. ParseOr rejects knob
 * values that are non-numeric or not positive.
 */
using System.Text.Json;
using HostAgent.Webrtc;
using SIPSorcery.Net;
using Xunit;

/// The rules that the encoder choice, the self-test knobs and the broker's ICE list rest on.
public class RulesTests
{
    [Fact]
    public void IceServersTakeStringUrlsElseTheFallback()
    {
        var fallback = new List<RTCIceServer> { new() { urls = "stun:fallback" } };
        JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;
        // Of the three entries only the first survives: the array-valued urls and the empty object
        // are dropped.
        var list = IceUtil.Parse(Json("""{"iceServers":[{"urls":"turn:a","username":"u","credential":"c"},{"urls":["stun:b"]},{}]}"""), fallback);
        var only = Assert.Single(list);
        Assert.Equal(("turn:a", "u", "c"), (only.urls, only.username, only.credential));
        // When no entry survives, the key is absent, or the element is default, Parse returns the
        // very fallback instance (Assert.Same).
        Assert.Same(fallback, IceUtil.Parse(Json("""{"iceServers":[{"urls":["stun:b"]}]}"""), fallback));
        Assert.Same(fallback, IceUtil.Parse(Json("""{"peers":1}"""), fallback));
        Assert.Same(fallback, IceUtil.Parse(default, fallback));
    }

    [Fact]
    public void HardwareEncoderOnlyForValidatedVendorsUnlessForced()
    {
        Assert.True(H264EncoderFactory.WillUseHardware("NVIDIA NVENC H.264 Encoder MFT"));
        Assert.True(H264EncoderFactory.WillUseHardware("AMD H.264 Hardware MFT Encoder"));
        // A name outside the accepted vendors is refused, and so is null.
        Assert.False(H264EncoderFactory.WillUseHardware("Intel® Quick Sync Video H.264 Encoder MFT"));
        Assert.False(H264EncoderFactory.WillUseHardware(null));
        try
        {
            Environment.SetEnvironmentVariable("DALRIVIO_FORCE_HW", "1");
            // With the force variable set, any non-empty name is accepted, but an empty one still
            // is not.
            Assert.True(H264EncoderFactory.WillUseHardware("GPU"));
            Assert.False(H264EncoderFactory.WillUseHardware(""));
            Environment.SetEnvironmentVariable("DALRIVIO_FORCE_SW_ENCODER", "1");
            // The software-encoder variable overrides the hardware force.
            Assert.False(H264EncoderFactory.WillUseHardware("NVIDIA"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALRIVIO_FORCE_HW", null);
            Environment.SetEnvironmentVariable("DALRIVIO_FORCE_SW_ENCODER", null);
        }
    }

    [Fact]
    public void SelfTestKnobsFallBackToTheDefault()
    {
        const string K = "DALRIVIO_TEST_RULES_KNOB";
        try
        {
            Assert.Equal(90, EncoderSelfTest.ParseOr(K, 90));
            // Non-numeric, zero and negative values all give the default 90, while "640" is taken
            // as set.
            foreach (var bad in new[] { "x", "0", "-5" })
            {
                Environment.SetEnvironmentVariable(K, bad);
                Assert.Equal(90, EncoderSelfTest.ParseOr(K, 90));
            }
            Environment.SetEnvironmentVariable(K, "640");
            Assert.Equal(640, EncoderSelfTest.ParseOr(K, 90));
        }
        finally { Environment.SetEnvironmentVariable(K, null); }
    }
}
