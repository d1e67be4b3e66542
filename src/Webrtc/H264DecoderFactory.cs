using System;

namespace HostAgent.Webrtc;

/// <summary>
/// Picks the H.264 decoder: OpenH264 software decoder when the bundled native DLL loads,
/// falling back to the Media Foundation MFT when it is not available or when the
/// DALRIVIO_FORCE_MF_DECODER environment variable is "1".
/// </summary>
internal static class H264DecoderFactory
{
    /// <summary>
    /// The OpenH264 decoder is skipped only when the variable is exactly "1". Any exception while
    /// constructing it falls back to the Media Foundation decoder.
    /// </summary>
    public static IVideoDecoder Create(Action<string>? log = null)
    {
        if (Environment.GetEnvironmentVariable("DALRIVIO_FORCE_MF_DECODER") != "1")
        {
            try
            {
                var d = new OpenH264Decoder();
                log?.Invoke("[decoder] using OpenH264");
                return d;
            }
            catch (Exception e)
            {
                log?.Invoke("[decoder] OpenH264 unavailable (" + e.Message + "); using MS MFT");
            }
        }
        return new MfH264Decoder();
    }
}
