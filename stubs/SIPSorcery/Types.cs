// Stands in for SIPSorcery.Net (the WebRTC stack): the plain types around the peer connection,
// which this stand-in carries over one loopback TCP connection (see PeerConnection.cs).
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }
// The two state enums keep the same order, so one casts to the other.
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCIceConnectionState { @new, checking, connected, disconnected, failed, closed }
public enum RTCIceTransportPolicy { all }
public enum RTCIceCandidateType { host, prflx }
public enum RTCDataChannelState { connecting, open, closed }
public enum DataChannelPayloadProtocols { String, Binary }
public enum SDPMediaTypesEnum { audio, video }
public enum MediaStreamStatusEnum { SendOnly, RecvOnly }
public enum SetDescriptionResultEnum { OK, NoAddress }

public class RTCIceServer { public string? urls, username, credential; }

/// Accepted but unused: the only path is the loopback socket.
public class RTCConfiguration
{
    public List<RTCIceServer>? iceServers;
    public RTCIceTransportPolicy iceTransportPolicy;
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp = "";
}

public class RTCIceCandidateInit
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

/// A candidate in SDP attribute form, "candidate:1 1 tcp 1 ADDRESS PORT typ TYPE" (the
/// "candidate:" prefix may be missing).
public class RTCIceCandidate(string candidate)
{
    public string candidate = candidate;
    public string sdpMid = "0";
    public ushort sdpMLineIndex;
    public string? usernameFragment;
    public RTCIceCandidateType type => (RTCIceCandidateType)Enum.Parse(typeof(RTCIceCandidateType), candidate.Split(' ')[7]);
    internal string EndPoint => string.Join(":", candidate.Split(' '), 4, 2);

    internal RTCIceCandidate(IPEndPoint ep, RTCIceCandidateType type)
        : this($"candidate:1 1 tcp 1 {ep.Address} {ep.Port} typ {type}") { }
}

/// The pair the connection runs on, where IceInspect looks for it: this side's host candidate and
/// the signalled candidate of the socket's far end (peer-reflexive if none was signalled).
internal class RtpIceChannel
{
    internal RTCIceCandidate? Local;
    internal IPEndPoint? Remote;
    internal readonly System.Collections.Concurrent.ConcurrentQueue<RTCIceCandidate> Signalled = new();

    public CandidatePair? NominatedEntry => Local == null || Remote == null ? null : new()
    {
        LocalCandidate = Local,
        RemoteCandidate = Signalled.FirstOrDefault(c => c.EndPoint == Remote.ToString()) ?? new(Remote, RTCIceCandidateType.prflx)
    };
}

internal class CandidatePair { public RTCIceCandidate? LocalCandidate, RemoteCandidate; }

/// A track is negotiated when both sides declare its kind and codec; the direction is not
/// negotiated (media goes whichever way a side sends it).
public class MediaStreamTrack
{
    internal readonly SDPMediaTypesEnum Kind;
    internal readonly object Format;
    internal readonly string RtpMap;   // "96 H264/90000"
    internal readonly string? Fmtp;

    public MediaStreamTrack(VideoFormat f, MediaStreamStatusEnum status)
    { Kind = SDPMediaTypesEnum.video; Format = f; RtpMap = $"{f.FormatID} {f.Codec}/{f.ClockRate}"; Fmtp = f.Parameters; }

    public MediaStreamTrack(AudioFormat f, MediaStreamStatusEnum status)
    { Kind = SDPMediaTypesEnum.audio; Format = f; RtpMap = $"{f.FormatID} {f.Codec}/{f.ClockRate}/{f.ChannelCount}"; Fmtp = f.Parameters; }

    /// "video H264": what both sides must declare for the track to be negotiated.
    internal string Key => Kind + " " + RtpMap.Split(' ', '/')[1];
}

public class RTPHeader { public ushort SequenceNumber; }

public class RTPPacket
{
    public RTPHeader Header = new();
    public byte[] Payload = [];
}
