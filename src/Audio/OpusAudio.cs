/*
 * Wraps Concentus Opus for mono 48 kHz audio. The encoder turns one PCM frame into one packet, and
 * the decoder turns one packet back into PCM. Each returns a right-sized copy of its reusable
 * scratch buffer, or an empty array when nothing was produced.
 */
using System;
using Concentus.Enums;
using Concentus.Structs;

namespace HostAgent.Audio;

/// <summary>Opus audio codec for the WebRTC audio track. 20 ms frames, mono.</summary>
public sealed class OpusAudioEncoder
{
    public const int SampleRate = 48000;
    public const int FrameSamples = 960; // 20 ms @ 48k

    private readonly OpusEncoder _enc;
    private readonly byte[] _out = new byte[4000];

    public OpusAudioEncoder()
    {
        _enc = new OpusEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_AUDIO)
        {
            Bitrate = 48000, UseInbandFEC = true, PacketLossPercent = 10, Complexity = 5, UseVBR = true
        };
    }

    public byte[] Encode(short[] pcm)
    {
        // pcm.Length is passed as the frame size, so it must be a valid Opus frame length, such as
        // the 960 samples of a 20 ms frame.
        int n = _enc.Encode(pcm, 0, pcm.Length, _out, 0, _out.Length);
        if (n <= 0) return Array.Empty<byte>();
        var o = new byte[n];
        Array.Copy(_out, o, n);
        return o;
    }
}

public sealed class OpusAudioDecoder
{
    private readonly OpusDecoder _dec = new OpusDecoder(OpusAudioEncoder.SampleRate, 1);
    /// <summary>
    /// 5760 samples is 120 ms at 48 kHz, the longest duration a single Opus packet can hold.
    /// </summary>
    private readonly short[] _pcm = new short[5760]; // 120 ms max

    public short[] Decode(byte[] packet)
    {
        int n = _dec.Decode(packet, 0, packet.Length, _pcm, 0, _pcm.Length, false);
        if (n <= 0) return Array.Empty<short>();
        var o = new short[n];
        Array.Copy(_pcm, o, n);
        return o;
    }
}
