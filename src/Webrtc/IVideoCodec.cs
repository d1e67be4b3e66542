using System;
using System.Collections.Generic;

namespace HostAgent.Webrtc;

/// <summary>Video encoder for a WebRTC H.264 track.</summary>
internal interface IVideoEncoder : IDisposable
{
    /// <summary>
    /// Encode takes one BGRA frame; a null result means there is nothing to send for it.
    /// </summary>
    string Name { get; }
    /// <summary>Encode one frame. Returns H.264 Annex-B, or null if no output for this frame.</summary>
    byte[]? Encode(byte[] bgra);
    void ForceKeyFrame();
    /// <summary>Try to change bitrate in-place. Returns false if the encoder doesn't support
    /// runtime bitrate change.</summary>
    bool SetBitrate(int bps);
}

/// <summary>
/// One input can yield no frames, so callers must accept an empty list.
/// </summary>
internal interface IVideoDecoder : IDisposable
{
    /// <summary>Decode one H.264 frame into zero or more BGR frames with their size.</summary>
    List<(int w, int h, byte[] bgr)> Decode(byte[] h264);
}
