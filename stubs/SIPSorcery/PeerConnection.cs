// Stands in for SIPSorcery.Net's RTCPeerConnection and RTCDataChannel: a peer connection carried
// over ONE loopback TCP connection. The offer side listens on 127.0.0.1 (a port the OS picks) and
// writes that address in its SDP ("a=tcp:127.0.0.1:PORT"); the answer side connects to it once its
// answer is set as local description. On the socket each message is one frame:
// int32 length, kind byte, ushort id (channel or RTP sequence number), uint32 RTP timestamp, payload.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

/// <summary>
/// Unlike SIPSorcery's RTCPeerConnection, which runs ICE checks, DTLS and SCTP over UDP, this stub
/// sends every data-channel message and media frame unencrypted over one TCP socket. There is no
/// STUN, TURN or NAT traversal. The offer side listens on the loopback address, so both peers must
/// run on the same machine.
/// </summary>
public class RTCPeerConnection
{
    internal const byte Open = 0, Text = 1, Binary = 2, Video = 3, Audio = 4;

    private readonly object _lock = new();
    private readonly RtpIceChannel _rtpIceChannel = new();
    private readonly List<MediaStreamTrack> _tracks = [];
    private readonly List<RTCDataChannel> _mine = [], _theirs = [];   // wire ids: index, index | 0x8000
    private readonly BlockingCollection<(byte[] Frame, RTCDataChannel? Ch)> _out = new();
    private TcpListener? _listener;
    private TcpClient? _client;
    private RTCSessionDescriptionInit? _local, _remote;
    private IPEndPoint? _remoteAddress;
    private HashSet<string> _remoteKeys = new(StringComparer.OrdinalIgnoreCase);
    private VideoFormat? _video;
    private AudioFormat? _audio;
    private ushort _vSeq, _aSeq;
    private uint _vTs, _aTs;
    private bool _down;

    /// <summary>
    /// The configuration is dropped here. SIPSorcery gathers candidates from its iceServers and
    /// applies its transport policy, while this stub offers one loopback host candidate.
    /// </summary>
    public RTCPeerConnection(RTCConfiguration? configuration = null) { }

    public RTCPeerConnectionState connectionState { get; private set; }
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;

    public void addTrack(MediaStreamTrack track) => _tracks.Add(track);

    /// The far side raises ondatachannel for it once connected.
    public RTCDataChannel createDataChannel(string label)
    {
        lock (_lock)
        {
            var ch = new RTCDataChannel(this, label, (ushort)_mine.Count);
            _mine.Add(ch);
            var b = Encoding.UTF8.GetBytes(label);
            Send(Open, ch.Id, 0, b, 0, b.Length, null);
            return ch;
        }
    }

    public RTCSessionDescriptionInit createOffer()
    {
        if (_listener == null) { _listener = new TcpListener(IPAddress.Loopback, 0); _listener.Start(); }
        return new() { type = RTCSdpType.offer, sdp = Sdp("a=tcp:" + _listener.LocalEndpoint + "\r\n", _tracks) };
    }

    /// Answers with the local tracks whose kind and codec the offer declares too.
    public RTCSessionDescriptionInit createAnswer(object? options)
        => new() { type = RTCSdpType.answer, sdp = Sdp("", _tracks.Where(t => _remoteKeys.Contains(t.Key))) };

    private static string Sdp(string address, IEnumerable<MediaStreamTrack> tracks)
    {
        var sb = new StringBuilder("v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\n" + address);
        foreach (var t in tracks)
        {
            var pt = t.RtpMap.Split(' ')[0];
            sb.Append($"m={t.Kind} 9 TCP {pt}\r\na=rtpmap:{t.RtpMap}\r\n");
            if (t.Fmtp != null) sb.Append($"a=fmtp:{pt} {t.Fmtp}\r\n");
        }
        return sb.ToString();
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        IPEndPoint? address = null;
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string kind = "";
        foreach (var line in description.sdp.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith("a=tcp:"))
            {
                int i = line.LastIndexOf(':');
                address = new IPEndPoint(IPAddress.Parse(line.Substring(6, i - 6)), int.Parse(line.Substring(i + 1)));
            }
            else if (line.StartsWith("m=")) kind = line.Substring(2).Split(' ')[0];
            else if (line.StartsWith("a=rtpmap:")) keys.Add(kind + " " + line.Split(' ', '/')[1]);
        }
        if (description.type == RTCSdpType.offer && address == null) return SetDescriptionResultEnum.NoAddress;
        _remoteAddress = address; _remoteKeys = keys; _remote = description;
        foreach (var t in _tracks.Where(t => keys.Contains(t.Key)))
            if (t.Format is VideoFormat v) _video = v; else _audio = (AudioFormat)t.Format;
        if (description.type == RTCSdpType.answer) { SetState(RTCPeerConnectionState.connecting); TryStart(); }
        return SetDescriptionResultEnum.OK;
    }

    /// The offer side starts accepting; the answer side binds a local port and connects. Either
    /// gives its one host candidate, then null.
    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        _local = description;
        if (description.type == RTCSdpType.offer)
        {
            Gathered((IPEndPoint)_listener!.LocalEndpoint);
            _ = Task.Run(async () =>
            {
                try { _client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                TryStart();
            });
        }
        else
        {
            var c = _client = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Gathered((IPEndPoint)c.Client.LocalEndPoint);
            SetState(RTCPeerConnectionState.connecting);
            _ = Task.Run(async () =>
            {
                try { await c.ConnectAsync(_remoteAddress!.Address, _remoteAddress.Port); } catch { Drop(); return; }
                TryStart();
            });
        }
        return Task.CompletedTask;
    }

    private void Gathered(IPEndPoint ep)
    {
        onicecandidate?.Invoke(_rtpIceChannel.Local = new RTCIceCandidate(ep, RTCIceCandidateType.host));
        onicecandidate?.Invoke(null);
    }

    /// <summary>
    /// Signalled candidates are only queued for the nominated-pair report and never choose where
    /// the socket connects; that comes from the tcp line in the SDP. SIPSorcery adds each candidate
    /// to its ICE checklist and runs connectivity checks on it.
    /// </summary>
    public void addIceCandidate(RTCIceCandidateInit candidate) => _rtpIceChannel.Signalled.Enqueue(new RTCIceCandidate(candidate.candidate));

    /// Connected once the socket is up and both descriptions are set.
    private void TryStart()
    {
        lock (_lock)
        {
            if (_down || _client?.Connected != true || _local == null || _remote == null || _rtpIceChannel.Remote != null) return;
            _rtpIceChannel.Remote = (IPEndPoint)_client.Client.RemoteEndPoint;
        }
        _client.NoDelay = true;
        var s = _client.GetStream();
        foreach (var ch in Channels()) ch.readyState = RTCDataChannelState.open;
        SetState(RTCPeerConnectionState.connected);
        new Thread(() => WriteLoop(s)) { IsBackground = true }.Start();
        new Thread(() => ReadLoop(s)) { IsBackground = true }.Start();
    }

    private RTCDataChannel[] Channels() { lock (_lock) return [.. _mine, .. _theirs]; }

    private void SetState(RTCPeerConnectionState state)
    {
        connectionState = state;
        onconnectionstatechange?.Invoke(state);
        oniceconnectionstatechange?.Invoke((RTCIceConnectionState)state);
    }

    /// Whole H.264 frame (Annex-B); the far side gets it as one RTP packet and as a frame.
    public void SendVideo(uint durationRtpUnits, byte[] sample) => SendMedia(_video != null, Video, ref _vSeq, ref _vTs, durationRtpUnits, sample);

    /// One encoded audio frame (Opus), one RTP packet on the far side.
    public void SendAudio(uint durationRtpUnits, byte[] sample) => SendMedia(_audio != null, Audio, ref _aSeq, ref _aTs, durationRtpUnits, sample);

    private void SendMedia(bool negotiated, byte kind, ref ushort seq, ref uint ts, uint duration, byte[] sample)
    {
        if (!negotiated || connectionState != RTCPeerConnectionState.connected) return;
        Send(kind, seq++, ts, sample, 0, sample.Length, null);
        ts += duration;
    }

    internal void Send(byte kind, ushort id, uint ts, byte[] data, int offset, int count, RTCDataChannel? ch)
    {
        var f = new byte[11 + count];
        BitConverter.GetBytes(7 + count).CopyTo(f, 0);
        f[4] = kind;
        BitConverter.GetBytes(id).CopyTo(f, 5);
        BitConverter.GetBytes(ts).CopyTo(f, 7);
        Buffer.BlockCopy(data, offset, f, 11, count);
        if (ch != null) Interlocked.Add(ref ch.Queued, count);
        try { _out.Add((f, ch)); } catch (InvalidOperationException) { }   // the socket is gone
    }

    private void WriteLoop(Stream s)
    {
        try
        {
            foreach (var (f, ch) in _out.GetConsumingEnumerable())
            {
                s.Write(f, 0, f.Length);
                if (ch != null) Interlocked.Add(ref ch.Queued, 11 - f.Length);
            }
        }
        catch { Drop(); }
    }

    private void ReadLoop(Stream s)
    {
        try
        {
            var r = new BinaryReader(s);
            while (true)
            {
                int n = r.ReadInt32() - 7;
                byte kind = r.ReadByte();
                ushort id = r.ReadUInt16();
                uint ts = r.ReadUInt32();
                var p = r.ReadBytes(n);
                if (p.Length < n) throw new EndOfStreamException();
                Receive(kind, id, ts, p);
            }
        }
        catch { Drop(); }
    }

    private void Receive(byte kind, ushort id, uint ts, byte[] p)
    {
        if (kind == Open)
        {
            var ch = new RTCDataChannel(this, Encoding.UTF8.GetString(p), (ushort)(id | 0x8000)) { readyState = RTCDataChannelState.open };
            lock (_lock) _theirs.Add(ch);
            ondatachannel?.Invoke(ch);
        }
        else if (kind is Text or Binary)
        {
            RTCDataChannel ch;
            lock (_lock) ch = id >= 0x8000 ? _mine[id & 0x7FFF] : _theirs[id];
            ch.Receive(kind == Text ? DataChannelPayloadProtocols.String : DataChannelPayloadProtocols.Binary, p);
        }
        else
        {
            var from = _rtpIceChannel.Remote!;
            var pkt = new RTPPacket { Header = { SequenceNumber = id }, Payload = p };
            OnRtpPacketReceived?.Invoke(from, kind == Video ? SDPMediaTypesEnum.video : SDPMediaTypesEnum.audio, pkt);
            if (kind == Video) OnVideoFrameReceived?.Invoke(from, ts, p, _video!);
        }
    }

    /// The socket dropped (or never connected): disconnected, then failed.
    private void Drop()
    {
        lock (_lock) { if (_down) return; _down = true; }
        Shut();
        SetState(RTCPeerConnectionState.disconnected);
        SetState(RTCPeerConnectionState.failed);
    }

    /// Closes the socket without raising a state change; the far side sees it drop.
    public void close()
    {
        connectionState = RTCPeerConnectionState.closed;
        lock (_lock) { if (_down) return; _down = true; }
        Shut();
    }

    private void Shut()
    {
        foreach (var ch in Channels()) ch.readyState = RTCDataChannelState.closed;
        _out.CompleteAdding();
        _client?.Close();
        _listener?.Stop();
    }
}

public class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;
    internal readonly ushort Id;   // as the far side knows the channel
    internal long Queued;

    internal RTCDataChannel(RTCPeerConnection pc, string label, ushort id) { _pc = pc; this.label = label; Id = id; }

    public string label { get; }
    public RTCDataChannelState readyState { get; internal set; }
    /// Bytes given to send that the socket has not taken yet.
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref Queued);
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(string message) { var b = Encoding.UTF8.GetBytes(message); _pc.Send(RTCPeerConnection.Text, Id, 0, b, 0, b.Length, this); }
    public void send(byte[] data) => send(data, 0, data.Length);
    public void send(byte[] data, int offset, int count) => _pc.Send(RTCPeerConnection.Binary, Id, 0, data, offset, count, this);

    internal void Receive(DataChannelPayloadProtocols protocol, byte[] data) => onmessage?.Invoke(this, protocol, data);
}
