// Stands in for SIPSorceryMedia.Abstractions: the media formats that a track declares. The peer
// connection stand-in (PeerConnection.cs, carried over one loopback TCP connection) writes them in
// its SDP and negotiates the codecs that both sides declare.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { H264 }
public enum AudioCodecsEnum { OPUS }

public class VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string? parameters = null)
{
    public VideoCodecsEnum Codec { get; } = codec;
    public int FormatID { get; } = formatID;
    public int ClockRate { get; } = clockRate;
    public string? Parameters { get; } = parameters;
}

public class AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int channelCount, string? parameters = null)
{
    public AudioCodecsEnum Codec { get; } = codec;
    public int FormatID { get; } = formatID;
    public int ClockRate { get; } = clockRate;
    public int ChannelCount { get; } = channelCount;
    public string? Parameters { get; } = parameters;
}
