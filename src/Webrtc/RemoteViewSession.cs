/*
 * Runs the controller end of a remote-view session: a SignalingClient joins a room, and each
 * "joined" message builds a fresh RTCPeerConnection that answers the host's offer and receives
 * H.264 video and Opus audio. Video RTP sequence numbers feed a loss flag. That flag, together
 * with a stall check, drives keyframe requests over the host-created "control" data channel, which
 * also carries pings, chat, clipboard text and file-transfer markers. Decoded frames and PNG
 * stills from the "still" channel are raised as Bitmaps through FrameReady, while "file" channel
 * bytes go either to a clipboard-files receiver or to a temp download file. A signaling close, or
 * a peer state that fails or stays disconnected, leads to TryReconnect, which backs off and
 * reopens signaling until the user closes the session or the attempt limit is reached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HostAgent.Audio;
using HostAgent.Signaling;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace HostAgent.Webrtc;

/// <summary>Controller side: signaling → WebRTC, decode incoming video, send input events.</summary>
public sealed class RemoteViewSession : IAsyncDisposable
{
    /// <summary>
    /// Receive-only Opus format used in the answer: payload type 111 at 48 kHz, with the fmtp
    /// parameter string passed through unchanged.
    /// </summary>
    private static readonly AudioFormat Opus = new(AudioCodecsEnum.OPUS, 111, 48000, 2,
        "minptime=10;useinbandfec=1;stereo=0;sprop-stereo=0");

    // Verbose diagnostics to C:\ProgramData\DALRIVIO\remoteview.log.
    private static readonly string LogDir = @"C:\ProgramData\DALRIVIO";
    /// <summary>
    /// Every Log call appends to this file, and ConnectAsync overwrites it at the start of each
    /// session.
    /// </summary>
    private static readonly string LogPath = Path.Combine(LogDir, "remoteview.log");

    /// <summary>
    /// Fixed for the session's lifetime; every reconnect builds its new SignalingClient from these
    /// same values.
    /// </summary>
    private readonly string _signalingUrl, _roomId, _token, _jwt;
    private List<RTCIceServer> _iceServers;           // refreshed from the broker's "joined" message
    private SignalingClient? _signaling;
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _inputChannel, _controlChannel, _fileChannel;
    private AudioPlayer? _audioPlayer;
    private bool _audioMuted;
    /// <summary>
    /// One decoder instance lives across peer-connection rebuilds and is disposed only in
    /// DisposeAsync.
    /// </summary>
    private readonly IVideoDecoder _decoder = H264DecoderFactory.Create(null);
    private System.Threading.Timer? _keyframeTimer;   // requests a picture on loss
    /// <summary>
    /// Video RTP sequence state used by TrackVideoSeq; _vseqInit false means the next packet only
    /// seeds _lastVseq.
    /// </summary>
    private bool _vseqInit;
    private ushort _lastVseq;
    /// <summary>
    /// Written on the RTP receive path and cleared by the keyframe timer thread, hence volatile.
    /// </summary>
    private volatile bool _lossPending;
    /// <summary>
    /// Gaps counted since the last netstat report; the net timer swaps it back to zero with
    /// Interlocked.Exchange.
    /// </summary>
    private int _lossEvents;
    private System.Threading.Timer? _netTimer;        // periodic ping + netstat to host
    private System.Threading.Timer? _scoreTimer;      // local connection-score line
    /// <summary>
    /// Snapshot taken at the previous score tick; _lastScoreMs of 0 means no snapshot exists yet.
    /// </summary>
    private long _lastScoreFrames, _lastScoreBytes, _lastScoreMs;
    /// <summary>
    /// Time on _recvClock of the last keyframe request, used to keep requests at least 400 ms
    /// apart.
    /// </summary>
    private long _lastKfReqMs;
    private long _lastDecodedMs;                      // last successful frame decode
    private bool _userClosed;
    private bool _reconnecting;
    private int _reconnectN;
    /// <summary>
    /// With the backoff in TryReconnect, the 12 attempts together wait roughly a minute before the
    /// session reports the host unavailable.
    /// </summary>
    private const int MaxReconnect = 12;              // attempts with backoff, then give up
    private readonly OpusAudioDecoder _audioDec = new();
    private FileStream? _dlStream;                    // host->controller file download
    private string? _dlTempPath, _dlName;
    private long _dlSize, _dlReceived;
    private MemoryStream? _stillBuf;                  // incoming still-image chunks
    private ClipFiles.Receiver? _clipRecv;            // incoming copied-files download
    private long _videoBytes;                          // for the local score line
    private long _framesDecoded;
    private int _lastW, _lastH;
    /// <summary>
    /// Monotonic clock started at construction; decode times, keyframe spacing and score intervals
    /// are all measured on it.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _recvClock = System.Diagnostics.Stopwatch.StartNew();
    private long _lastAudioErrMs;
    private bool _gotOffer;        // host has sent its offer — it's online and streaming
    /// <summary>
    /// Decides how a broker "error" is treated: before the first connect it ends the attempt,
    /// afterwards it only updates the status.
    /// </summary>
    private bool _everConnected;   // reached "connected" at least once this session
    private bool _decodeErrLogged; // log the first decode failure once, not every frame

    public event Action<Bitmap>? FrameReady;
    public event Action<string>? StatusChanged;
    public event Action<string, string?>? ConnectFailed; // (message, code) — fired when connecting can't proceed
    public event Action<string>? ChatReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<System.Collections.Generic.List<string>>? ClipboardFilesReceived;
    public event Action<int>? MonitorsReported;
    public event Action<string>? HostNameReported;
    public event Action<string>? HostBuildReported;
    public event Action<int, int, int>? HostStatReported;
    public event Action<bool, long>? LocalUserReported;
    public event Action<string>? FileStatus;
    public event Action<int>? FileProgress;
    public event Action<string, string>? FileDownloaded; // temp path, filename

    /// <summary>Encoded video bytes received since start (basis for the score line).</summary>
    public long VideoBytes => Interlocked.Read(ref _videoBytes);
    /// <summary>Frames successfully decoded for display since start (viewer-side fps).</summary>
    public long FramesDecoded => Interlocked.Read(ref _framesDecoded);
    public int LastWidth => _lastW;
    public int LastHeight => _lastH;
    /// <summary>Most recent ctrl-ping RTT to the host, ms (-1 = none yet).</summary>
    public int LastRttMs => _lastRttMs;
    /// <summary>Send a ctrl ping now; the echo updates LastRttMs.</summary>
    public void SendPing() => SendControl(new { t = "ping", ts = Environment.TickCount64 });
    /// <summary>Current pair type: relay / srflx / prflx / host / none.</summary>
    public string ConnType() => IceInspect.ConnType(_pc);

    /// <summary>
    /// Best-effort: any directory or write failure is swallowed so logging can never break the
    /// session; each line starts with the local time to the millisecond.
    /// </summary>
    private static void Log(string m)
    {
        try { Directory.CreateDirectory(LogDir); File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {m}{Environment.NewLine}"); } catch { }
    }

    // last ctrl-channel ping round-trip time in ms (viewer-side monitoring; -1 = none yet)
    private int _lastRttMs = -1;
    /// <summary>
    /// Only stores its arguments; nothing touches the network until ConnectAsync.
    /// </summary>
    public RemoteViewSession(string signalingUrl, string roomId, string token, List<RTCIceServer> iceServers, string? jwt = null)
    { _signalingUrl = signalingUrl; _roomId = roomId; _token = token; _iceServers = iceServers; _jwt = jwt; }

    public async Task ConnectAsync()
    {
        // Starts a fresh log for this session, overwriting the previous one.
        try { Directory.CreateDirectory(LogDir); File.WriteAllText(LogPath, $"connect {_roomId} @ {DateTime.Now}\n"); } catch { }
        // Clears a close flag that an earlier "error" message or a stopped reconnect loop may have
        // left set, so the same instance can be connected again.
        _userClosed = false; _reconnectN = 0;
        // Unlike the reconnect path, a failure of this first connect reaches the caller rather
        // than being retried.
        await OpenSignalingAsync();
    }

    /// <summary>(Re)open a fresh signaling connection. The old message handler is detached
    /// first and the old client disposed.</summary>
    private async Task OpenSignalingAsync()
    {
        try
        {
            // Detaching OnSignal before disposing keeps any late message from the old client out
            // of the new session's state.
            if (_signaling != null) { _signaling.MessageReceived -= OnSignal; await _signaling.DisposeAsync(); }
        }
        catch { }
        _signaling = new SignalingClient(_signalingUrl, _roomId, _token, "controller", _jwt);
        _signaling.MessageReceived += OnSignal;
        _signaling.Closed += _ =>
        {
            // signaling dropped: re-join the room unless the user closed the session.
            if (!_userClosed) TryReconnect();
        };
        // The status text shows the attempt number when this open comes from TryReconnect.
        StatusChanged?.Invoke(_reconnectN > 0 ? $"Reconnecting… ({_reconnectN})" : "Connecting…");
        await _signaling.ConnectAsync();
        // Cleared only after the connect succeeds, so TryReconnect refuses to start a parallel
        // attempt meanwhile; on a failed reconnect its catch clears the flag instead.
        _reconnecting = false;
    }

    /// <summary>
    /// Runs detached as async void, triggered by a signaling close, a failed peer, or the
    /// disconnected watchdog; _reconnecting stops overlapping runs.
    /// </summary>
    private async void TryReconnect()
    {
        if (_userClosed || _reconnecting) return;
        _reconnecting = true;
        // The old peer connection is dropped here; the next one is built when the reopened
        // signaling receives "joined".
        try { _pc?.close(); } catch { }
        _pc = null;
        // Once the limit is hit, _reconnecting stays set, so every later trigger returns at once
        // until ConnectAsync opens signaling again.
        if (_reconnectN >= MaxReconnect)
        {
            StatusChanged?.Invoke("Host unavailable");
            return; // stays down; user can close and retry
        }
        _reconnectN++;
        StatusChanged?.Invoke($"Reconnecting… ({_reconnectN})");
        // Backoff grows by 1.5 s per attempt and is capped at 5 s: attempt 1 waits 1500 ms,
        // attempt 2 waits 3000 ms, attempt 3 waits 4500 ms, and attempt 4 onward waits 5000 ms.
        try { await Task.Delay(Math.Min(1500 * _reconnectN, 5000)); } catch { }
        // The user may have closed the session during the delay.
        if (_userClosed) return;
        try { await OpenSignalingAsync(); }
        catch { _reconnecting = false; TryReconnect(); } // retry after another backoff
    }

    /// <summary>
    /// Builds the receive-only peer connection for one join and wires media, data-channel, ICE and
    /// state handlers; called from OnSignal on every "joined".
    /// </summary>
    private RTCPeerConnection CreatePeerConnection()
    {
        var pc = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = _iceServers,
            iceTransportPolicy = RTCIceTransportPolicy.all
        });

        // H.264 receive track on payload type 96 with a 90 kHz clock; the fmtp parameters are
        // passed through unchanged.
        var vcap = new VideoFormat(VideoCodecsEnum.H264, 96, 90000,
            "packetization-mode=1;profile-level-id=42e01f");
        pc.addTrack(new MediaStreamTrack(vcap, MediaStreamStatusEnum.RecvOnly));
        pc.addTrack(new MediaStreamTrack(Opus, MediaStreamStatusEnum.RecvOnly));

        // OnVideoFrame gets whole frames for decoding, while OnRtpPacket sees each raw packet for
        // loss tracking and for audio.
        pc.OnVideoFrameReceived += OnVideoFrame;
        pc.OnRtpPacketReceived += OnRtpPacket;

        pc.oniceconnectionstatechange += s =>
            Log($"ice: {s}");
        // The host creates the channels and this side recognizes them by label; any other label is
        // ignored, and "input" gets no handler because it is only used for sending.
        pc.ondatachannel += dc =>
        {
            if (dc.label == "input") _inputChannel = dc;
            else if (dc.label == "control")
            {
                _controlChannel = dc;
                _controlChannel.onmessage += (ch, proto, data) => HandleControlMessage(data);
            }
            else if (dc.label == "file")
            {
                _fileChannel = dc;
                _fileChannel.onmessage += (ch, proto, data) =>
                {
                    try
                    {
                        // While a clipboard-files transfer is active, every chunk goes to its
                        // receiver; otherwise chunks go to the download stream opened by
                        // DownBegin.
                        if (_clipRecv != null) { _clipRecv.Write(data); return; }
                        _dlStream?.Write(data, 0, data.Length);
                        _dlReceived += data.Length;
                        // A size of 0 skips progress; for example, 524288 of 2097152 bytes reports
                        // 25.
                        if (_dlSize > 0) FileProgress?.Invoke((int)Math.Min(100, _dlReceived * 100 / _dlSize));
                    }
                    catch (Exception e) { Log("[file] write err " + e.Message); }
                };
            }
            else if (dc.label == "still")
            {
                dc.onmessage += (ch, proto, data) =>
                {
                    try
                    {
                        // Frames starting with '{' are JSON markers. "begin" starts a new buffer
                        // and "end" hands the assembled PNG to OnStill; binary chunks that arrive
                        // with no open buffer are dropped.
                        if (data.Length > 0 && data[0] == (byte)'{')
                        {
                            var ev = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(data)).RootElement.GetProperty("t").GetString();
                            if (ev == "begin") _stillBuf = new MemoryStream();
                            else if (ev == "end" && _stillBuf != null) { OnStill(_stillBuf.ToArray()); _stillBuf = null; }
                        }
                        else _stillBuf?.Write(data, 0, data.Length);
                    }
                    catch (Exception e) { Log("[still] " + e.Message); }
                };
            }
        };
        pc.onicecandidate += cand =>
        {
            if (cand == null) return;
            var candStr = cand.candidate ?? "";
            // Normalizes the candidate string to the "candidate:" prefixed form before relaying
            // it.
            if (candStr.Length > 0 && !candStr.StartsWith("candidate:")) candStr = "candidate:" + candStr;
            // Sent without awaiting; _signaling is already set because peer connections are only
            // built after signaling delivers "joined".
            _ = _signaling!.SendAsync("ice", new { candidate = new { candidate = candStr, sdpMid = cand.sdpMid, sdpMLineIndex = cand.sdpMLineIndex, usernameFragment = cand.usernameFragment } });
        };
        pc.onconnectionstatechange += st =>
        {
            Log($"conn: {st}");
            if (st == RTCPeerConnectionState.connected)
            {
                // A successful connection resets the attempt counter, so later drops get the full
                // MaxReconnect budget again.
                _reconnectN = 0; _everConnected = true;
                StatusChanged?.Invoke("Connected");
                // Safe to repeat on every reconnect because StartRecovery creates each timer only
                // once.
                StartRecovery();
            }
            else if (st == RTCPeerConnectionState.failed && !_userClosed) TryReconnect();
            else if (st == RTCPeerConnectionState.disconnected && !_userClosed)
            {
                // settle ~4s: if still down, reconnect
                _ = Task.Run(async () =>
                {
                    await Task.Delay(4000);
                    if (!_userClosed && (_pc?.connectionState == RTCPeerConnectionState.disconnected ||
                                         _pc?.connectionState == RTCPeerConnectionState.failed))
                        TryReconnect();
                });
            }
            else StatusChanged?.Invoke(st == RTCPeerConnectionState.connecting ? "Connecting…" : st.ToString());
        };
        return pc;
    }

    /// <summary>
    /// Runs as async void per signaling message; any exception is caught below and written to
    /// standard error.
    /// </summary>
    private async void OnSignal(string type, JsonElement payload)
    {
        try
        {
            switch (type)
            {
                case "joined":
                    _iceServers = IceUtil.Parse(payload, _iceServers); // fresh TURN creds on every (re)connect
                    // A missing or non-numeric "peers" value counts as 1, which is treated as an
                    // empty room.
                    int peers = payload.TryGetProperty("peers", out var pv) && pv.ValueKind == JsonValueKind.Number
                        ? pv.GetInt32() : 1;
                    Log($"joined — creating peer connection ({_iceServers.Count} ice servers, peers={peers})");
                    // Fresh answer cycle per join: wait for a new offer from the host.
                    _gotOffer = false;
                    // Replaces _pc; the "offer" and "ice" cases below act on this instance.
                    _pc = CreatePeerConnection();
                    // peers==1: we just joined an EMPTY room — the host isn't online. Without this
                    // the caller sits at "Connecting…" forever on a dead machine.
                    if (peers <= 1)
                    {
                        StatusChanged?.Invoke("Reaching remote machine…");
                        _ = Task.Run(async () =>
                        {
                            // Shows the offline message only if after 9 s no offer arrived, the
                            // connection is not established, and the user hasn't closed.
                            await Task.Delay(9000);
                            if (!_userClosed && !_gotOffer && _pc?.connectionState != RTCPeerConnectionState.connected)
                                StatusChanged?.Invoke("Remote machine is offline — make sure DALRIVIO is running on it.");
                        });
                    }
                    break;
                case "offer":
                    _gotOffer = true;
                    // The remote offer must be set before createAnswer so the answer matches its
                    // media sections; the result is only logged.
                    var r = _pc!.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = payload.GetProperty("sdp").GetString()! });
                    Log($"setRemoteDescription(offer) -> {r}");
                    var a = _pc.createAnswer(null);
                    await _pc.setLocalDescription(a);
                    await _signaling!.SendAsync("answer", new { sdp = a.sdp });
                    Log("answer sent");
                    break;
                case "ice":
                    if (payload.TryGetProperty("candidate", out var cElem) && cElem.ValueKind == JsonValueKind.Object)
                    {
                        // A candidate entry that is empty or missing is skipped; a non-string
                        // sdpMid becomes null and a missing sdpMLineIndex becomes 0.
                        var cand = cElem.TryGetProperty("candidate", out var c) ? c.GetString() : null;
                        if (!string.IsNullOrEmpty(cand))
                            _pc!.addIceCandidate(new RTCIceCandidateInit
                            {
                                candidate = cand!,
                                sdpMid = cElem.TryGetProperty("sdpMid", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null,
                                sdpMLineIndex = cElem.TryGetProperty("sdpMLineIndex", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetUInt16() : (ushort)0
                            });
                    }
                    break;
                case "peer-left":
                    // Host hung up — surface it; the user can close and connect again.
                    StatusChanged?.Invoke("Host ended the session");
                    break;
                case "error":
                    // Surface the broker reason (e.g. no-peer) instead of a "signaling error".
                    var code = payload.TryGetProperty("code", out var ce) ? (ce.GetString() ?? "") : "";
                    var msg = FriendlyError(code);
                    StatusChanged?.Invoke(msg);
                    // Fatal while still connecting: stop the spinner and let the user retry.
                    if (!_everConnected) { _userClosed = true; ConnectFailed?.Invoke(msg, code); }
                    break;
            }
        }
        catch (Exception ex) { Console.Error.WriteLine($"[remoteview] {type}: {ex.Message}"); }
    }

    /// <summary>Translate broker/signaling error codes into a plain, actionable message.</summary>
    private static string FriendlyError(string code) => code switch
    {
        "no-peer"      => "Remote machine is offline — make sure DALRIVIO is running on it.",
        "bad-token"    => "Wrong password for that machine.",
        "room-full"    => "That machine is already in a session with another technician.",
        "rate-limited" => "Too many attempts — wait a moment and try again.",
        _              => "Connection error" + (string.IsNullOrEmpty(code) ? "" : " (" + code + ")")
    };

    // Raw RTP packets: video ones feed the loss tracker (which asks the host for a
    // keyframe), audio ones carry Opus frames for playback.
    private void OnRtpPacket(System.Net.IPEndPoint ep, SDPMediaTypesEnum media, RTPPacket pkt)
    {
        if (media == SDPMediaTypesEnum.video)
        {
            TrackVideoSeq(pkt);
            return;
        }
        // Packets of any other media type are ignored.
        if (media != SDPMediaTypesEnum.audio) return;
        try
        {
            var payload = pkt.Payload;
            // The AudioPlayer is created on the first audio payload and takes the mute state
            // chosen so far.
            if (payload == null || payload.Length == 0) return;
            (_audioPlayer ??= new AudioPlayer { Muted = _audioMuted }).AddSamples(_audioDec.Decode(payload));
        }
        catch (Exception ex)
        {
            // first error immediately, then at most one per 5s
            var now = Environment.TickCount64;
            // _lastAudioErrMs starts at 0, so the first error logs at once; an error at 7000 ms
            // after one logged at 4000 ms is suppressed.
            if (now - _lastAudioErrMs > 5000) { _lastAudioErrMs = now; Log("audio decode error: " + ex.Message); }
        }
    }

    /// <summary>
    /// Counts only forward gaps, comparing in 16-bit wrap-around space. Example: last 65535 gives
    /// expected 0; seq 3 gives (3 − 0) = 3 &lt; 32768, so a loss is recorded and tracking jumps to
    /// 3. A seq of 65530 gives 65530 ≥ 32768, so it is treated as late and ignored without moving
    /// _lastVseq.
    /// </summary>
    private void TrackVideoSeq(RTPPacket pkt)
    {
        ushort seq = pkt.Header.SequenceNumber;
        if (!_vseqInit) { _vseqInit = true; _lastVseq = seq; return; }
        ushort expected = (ushort)(_lastVseq + 1);
        if (seq == expected) { _lastVseq = seq; return; }
        // forward gap (ignore reordered/old packets)
        if ((ushort)(seq - expected) < 32768)
        {
            // Only flags the loss; the keyframe timer decides whether to send a request.
            _lossPending = true; // the 250ms tick does the single check + rate limit
            _lastVseq = seq;
            System.Threading.Interlocked.Increment(ref _lossEvents);
        }
    }

    /// <summary>
    /// Starts three timers, each created only on the first call through ??=, that run until
    /// DisposeAsync: keyframe recovery every 250 ms, ping and netstat every 2 s, and the score log
    /// every 5 s.
    /// </summary>
    private void StartRecovery()
    {
        _keyframeTimer ??= new System.Threading.Timer(_ =>
        {
            try
            {
                // Until the control channel is open, ticks do nothing and a pending loss stays
                // flagged.
                if (_controlChannel?.readyState != RTCDataChannelState.open) return;
                var now = _recvClock.ElapsedMilliseconds;
                // If frames were decoding but none have for 3s, the decoder is stuck —
                // ask for a fresh keyframe. Rate-limited like loss requests.
                bool stuck = _lastDecodedMs > 0 && now - _lastDecodedMs > 3000;
                if (_lossPending || stuck)
                {
                    // With 250 ms ticks this spacing allows about one request per 500 ms: after a
                    // request at 1000 ms, the tick at 1250 is skipped (250 ≤ 400) and the one at
                    // 1500 sends (500 > 400).
                    if (now - _lastKfReqMs > 400)
                    {
                        // The loss flag is cleared only when a request actually goes out, so a
                        // rate-limited loss is retried on a later tick.
                        _lossPending = false; _lastKfReqMs = now;
                        SendControl(new { t = "keyframe" });
                    }
                }
            }
            catch { }
        }, null, 500, 250);

        _netTimer ??= new System.Threading.Timer(_ =>
        {
            try
            {
                if (_controlChannel?.readyState != RTCDataChannelState.open) return;
                SendPing();
                // Exchange reads and zeroes the counter in one step, so each report carries only
                // the gaps since the previous report.
                var losses = System.Threading.Interlocked.Exchange(ref _lossEvents, 0);
                // rttMs comes from an earlier ping, because the echo of the ping just sent has not
                // arrived yet.
                SendControl(new { t = "netstat", lossEvents = losses, rttMs = _lastRttMs });
            }
            catch { }
        }, null, 2000, 2000);

        _scoreTimer ??= new System.Threading.Timer(_ =>
        {
            try
            {
                long elapsed = _recvClock.ElapsedMilliseconds;
                // The first tick only records a baseline, so the first log line appears after 10
                // s.
                if (_lastScoreMs == 0) { _lastScoreMs = elapsed; _lastScoreFrames = FramesDecoded; _lastScoreBytes = VideoBytes; return; }
                // The 0.1 s floor guards the division if two ticks come almost together.
                double sec = Math.Max(0.1, (elapsed - _lastScoreMs) / 1000.0);
                long frames = FramesDecoded, bytes = VideoBytes;
                // Example: 150 more frames and 625000 more bytes over 5 s give 30.0 fps and 625000
                // × 8 / 1000 / 5 = 1000 kbps.
                double fps = (frames - _lastScoreFrames) / sec;
                double kbps = (bytes - _lastScoreBytes) * 8.0 / 1000.0 / sec;
                _lastScoreMs = elapsed; _lastScoreFrames = frames; _lastScoreBytes = bytes;
                Log($"[score] conn={ConnType()} decoded-fps={fps:0.0} br={kbps:0}kbps {_lastW}x{_lastH}");
            }
            catch { }
        }, null, 5000, 5000);
    }

    /// <summary>Mute/unmute remote audio at the AudioPlayer (persists across session rebuilds).</summary>
    public void SetAudioMuted(bool muted)
    {
        // Remembered so that a player created later, on the first audio packet, starts with this
        // state.
        _audioMuted = muted;
        if (_audioPlayer != null) _audioPlayer.Muted = muted;
    }

    private void OnVideoFrame(System.Net.IPEndPoint ep, uint ts, byte[] frame, VideoFormat fmt)
    {
        try
        {
            // Bytes are counted before decoding, so the bitrate includes frames that fail to
            // decode.
            System.Threading.Interlocked.Add(ref _videoBytes, frame?.Length ?? 0);
            // The decoder may yield zero, one or several pictures per input frame.
            foreach (var (w, h, bgr) in _decoder.Decode(frame))
            {
                var bmp = BgrToBitmap(w, h, bgr);
                // A rejected buffer is skipped without counting a decoded frame or moving the
                // stall timer.
                if (bmp == null) continue;
                System.Threading.Interlocked.Increment(ref _framesDecoded);
                _lastDecodedMs = _recvClock.ElapsedMilliseconds;
                _lastW = w; _lastH = h;
                FrameReady?.Invoke(bmp);
            }
        }
        catch (Exception ex)
        {
            // After the first failure, later decode exceptions are dropped silently for the rest
            // of the session.
            if (_decodeErrLogged) return;          // log the first failure only
            _decodeErrLogged = true;
            Log("decode error: " + ex.Message);
        }
    }

    // Still image (PNG) → display as-is.
    private void OnStill(byte[] png)
    {
        try
        {
            // A GDI+ Bitmap loaded from a stream needs that stream kept open, so the copy on the
            // next lines is what lets the stream be disposed.
            using var ms = new MemoryStream(png);
            using var src = new Bitmap(ms);
            var bmp = new Bitmap(src); // detach from stream + own the pixels
            _lastW = bmp.Width; _lastH = bmp.Height;
            FrameReady?.Invoke(bmp);
        }
        catch (Exception e) { Log("[still] decode err " + e.Message); }
    }

    // Packed 24-bit BGR rows → Bitmap
    private static Bitmap? BgrToBitmap(int w, int h, byte[]? bgr)
    {
        // Example: w=3, h=2 gives a stride of 9 and needs at least 18 bytes; anything shorter, or
        // non-positive dimensions, returns null.
        if (bgr == null || w <= 0 || h <= 0 || bgr.Length < w * h * 3) return null;
        // Format24bppRgb stores its pixels in memory as blue, green, red, so packed BGR rows copy
        // in directly.
        int stride = w * 3;
        // copy row by row: the bitmap's stride may be padded beyond w * 3
        var b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        var data = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Each source row starts at y × 9 for w=3, while the destination row starts at y ×
            // data.Stride, which GDI+ rounds up to a multiple of 4 (12 here).
            for (int y = 0; y < h; y++)
                Marshal.Copy(bgr, y * stride, data.Scan0 + y * data.Stride, stride);
        }
        finally { b.UnlockBits(data); }
        return b;
    }

    /// <summary>
    /// Serializes any object to JSON; the event is dropped without notice when the input channel is
    /// missing or not open.
    /// </summary>
    public void SendInput(object evt)
    {
        if (_inputChannel?.readyState == RTCDataChannelState.open)
            _inputChannel.send(JsonSerializer.Serialize(evt));
    }

    /// <summary>
    /// Every outbound control message, including pings, keyframe requests and file markers, passes
    /// through here and is dropped the same way when the channel isn't open.
    /// </summary>
    public void SendControl(object evt)
    {
        // Control messages go out as bare JSON ({"t":...}).
        if (_controlChannel?.readyState == RTCDataChannelState.open)
            _controlChannel.send(JsonSerializer.Serialize(evt));
    }

    /// <summary>Send a typed line to the remote user's chat window (ctrl channel).</summary>
    public void SendChat(string text) => SendControl(new { t = "chat", text });

    /// <summary>Send the controller's clipboard text to the host (ctrl channel).</summary>
    public void SendClipboard(string text)
    {
        Log($"[clip] send to host {text?.Length ?? 0} chars");
        SendControl(new { t = "clip", text });
    }

    /// <summary>Switch which host monitor is streamed (monitor picker).</summary>
    public void SendMonitor(int index) => SendControl(new { t = "monitor", i = index });

    /// <summary>Ask the remote user to pick + upload a file; it arrives via FileDownloaded.</summary>
    public void RequestDownload()
    {
        // Only the request goes out here; the file itself arrives later through file-down-begin,
        // file channel chunks and file-down-end.
        if (_fileChannel == null || _fileChannel.readyState != RTCDataChannelState.open)
        { FileStatus?.Invoke("Not connected."); return; }
        SendControl(new { t = "file-down-request" });
        FileStatus?.Invoke("Asked the remote user to choose a file…");
    }

    /// <summary>
    /// Replaces any earlier download stream with a new uniquely named .part file in the temp
    /// folder. If creating it fails, _dlStream stays null, so later chunks are discarded while
    /// _dlReceived still counts them.
    /// </summary>
    private void DownBegin(string name, long size)
    {
        try
        {
            try { _dlStream?.Dispose(); } catch { }
            _dlName = name; _dlSize = size; _dlReceived = 0;
            _dlTempPath = Path.Combine(Path.GetTempPath(), "DALRIVIO_" + Guid.NewGuid().ToString("N") + ".part");
            _dlStream = File.Create(_dlTempPath);
            FileStatus?.Invoke("Receiving " + name + "…");
            FileProgress?.Invoke(0);
        }
        catch (Exception e) { Log("[file] down-begin err " + e.Message); _dlStream = null; }
    }

    private void DownEnd()
    {
        try { _dlStream?.Flush(); _dlStream?.Dispose(); } catch { }
        _dlStream = null;
        // Progress is always set to 100, but FileDownloaded fires only when a begin had recorded
        // both a path and a name.
        FileProgress?.Invoke(100);
        if (_dlTempPath != null && _dlName != null)
        {
            FileStatus?.Invoke("Received " + _dlName + ".");
            FileDownloaded?.Invoke(_dlTempPath, _dlName);
        }
        // Cleared so a repeated end marker cannot report the same file twice.
        _dlTempPath = null; _dlName = null;
    }
    /// <summary>Upload a local file to the remote machine.</summary>
    public void SendFile(string path) => Task.Run(() => SendFileWorker(path));

    /// <summary>Upload copied files/folders (from the local Explorer selection) to the
    /// remote machine. Returns false when the selection isn't pasteable.</summary>
    public bool SendClipboardFiles(System.Collections.Specialized.StringCollection paths, bool paste)
    {
        // A null result means the enumeration hit the caps passed here; total receives the summed
        // size of the listed items.
        var items = ClipFiles.Enumerate(paths, out long total, 2147483648L, 2000);
        if (items == null)
        {
            FileStatus?.Invoke("Clipboard too large — use Send file.");
            Log("[clipf] enumerate exceeded caps");
            // Returns true here and when not connected, because the message already shown handles
            // the selection; false is returned only for an empty selection.
            return true;
        }
        if (items.Count == 0) return false;
        if (_fileChannel == null || _fileChannel.readyState != RTCDataChannelState.open)
        { FileStatus?.Invoke("Not connected."); return true; }
        FileStatus?.Invoke($"Pasting {items.Count} item(s) to remote…");
        // ClipFiles.Send runs on the thread pool and gets callbacks for control messages, raw
        // chunk sends, the buffered byte count for back-pressure, and an open-channel check.
        Task.Run(() => ClipFiles.Send(items, total, paste, "host",
            m => SendControl(m),
            (b, o, n) => _fileChannel!.send(b, o, n),
            () => (long)_fileChannel!.bufferedAmount,
            () => _fileChannel!.readyState == RTCDataChannelState.open,
            Log));
        return true;
    }

    /// <summary>
    /// Upload protocol: a file-up-begin marker with name and size on the control channel, raw
    /// chunks of up to 16 KiB on the file channel, then a file-up-end marker.
    /// </summary>
    private void SendFileWorker(string path)
    {
        if (_fileChannel == null || _fileChannel.readyState != RTCDataChannelState.open)
        { FileStatus?.Invoke("Not connected."); return; }
        try
        {
            var fi = new FileInfo(path);
            long size = fi.Length;
            SendControl(new { t = "file-up-begin", name = fi.Name, size });
            FileStatus?.Invoke("Uploading " + fi.Name + "…");
            FileProgress?.Invoke(0);
            using (var fs = File.OpenRead(path))
            {
                var buf = new byte[16 * 1024];
                long sent = 0; int read; int lastPct = -1;
                while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Back-pressure: waits in 8 ms sleeps while more than 1,000,000 bytes are
                    // queued, so a large file is not queued all at once.
                    while (_fileChannel.bufferedAmount > 1000000 && _fileChannel.readyState == RTCDataChannelState.open)
                        System.Threading.Thread.Sleep(8);
                    // If the channel closes mid-transfer, progress -1 signals failure and no end
                    // marker is sent.
                    if (_fileChannel.readyState != RTCDataChannelState.open) { FileProgress?.Invoke(-1); return; }
                    var slice = new byte[read];
                    System.Buffer.BlockCopy(buf, 0, slice, 0, read);
                    _fileChannel.send(slice, 0, read);
                    sent += read;
                    // Progress fires only when the whole percent changes; for example, 49152 of
                    // 1000000 bytes gives 4.
                    if (size > 0) { int pct = (int)(sent * 100 / size); if (pct != lastPct) { lastPct = pct; FileProgress?.Invoke(pct); } }
                }
                SendControl(new { t = "file-up-end", name = fi.Name });
                FileProgress?.Invoke(100);
                FileStatus?.Invoke("Uploaded " + fi.Name + ".");
            }
        }
        catch (Exception e)
        {
            Log("[file] send err " + e.Message);
            FileProgress?.Invoke(-1);
            FileStatus?.Invoke("Upload failed: " + e.Message);
        }
    }


    /// <summary>
    /// Parses one control-channel JSON message and dispatches on its "t" field. A missing "t"
    /// becomes "" and, like any unknown type, matches no case; parse or lookup errors are logged.
    /// </summary>
    private void HandleControlMessage(byte[]? data)
    {
        try
        {
            using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(data!));
            var root = doc.RootElement;
            var t = root.TryGetProperty("t", out var te) ? (te.GetString() ?? "") : "";
            switch (t)
            {
                case "chat":   ChatReceived?.Invoke(root.GetProperty("text").GetString() ?? ""); break;
                case "clip":
                    {
                        var cs = root.TryGetProperty("text", out var cte) ? (cte.GetString() ?? "") : "";
                        Log($"[clip] recv from host {cs.Length} chars");
                        ClipboardReceived?.Invoke(cs);
                        break;
                    }
                case "toast":  FileStatus?.Invoke(root.TryGetProperty("text", out var tx) ? (tx.GetString() ?? "") : ""); break;
                // A missing count is reported as 1 monitor.
                case "monitors": MonitorsReported?.Invoke(root.TryGetProperty("count", out var mc) ? mc.GetInt32() : 1); break;
                case "hoststat":
                    HostStatReported?.Invoke(root.TryGetProperty("ws", out var ws) ? ws.GetInt32() : 0,
                        root.TryGetProperty("gc", out var gc) ? gc.GetInt32() : 0,
                        root.TryGetProperty("enc", out var enc) ? enc.GetInt32() : 0);
                    break;
                case "localuser":
                    LocalUserReported?.Invoke(
                        root.TryGetProperty("active", out var la) && la.GetBoolean(),
                        root.TryGetProperty("idleMs", out var li) && li.ValueKind == JsonValueKind.Number ? li.GetInt64() : 0);
                    break;
                case "hostname":
                    if (root.TryGetProperty("name", out var hn)) HostNameReported?.Invoke(hn.GetString() ?? "");
                    // host build:
                    if (root.TryGetProperty("build", out var hb)) HostBuildReported?.Invoke(hb.GetString() ?? "");
                    break;
                case "pong":
                    if (root.TryGetProperty("ts", out var pt))
                        _lastRttMs = (int)(Environment.TickCount64 - pt.GetInt64());
                    break;
                // Defaults are name "file" and size 0; a size of 0 turns off progress reporting in
                // the file channel handler.
                case "file-down-begin": DownBegin(root.TryGetProperty("name", out var fn) ? (fn.GetString() ?? "file") : "file",
                    root.TryGetProperty("size", out var fs) && fs.ValueKind == JsonValueKind.Number ? fs.GetInt64() : 0); break;
                case "file-down-end": DownEnd(); break;
                // From here until clipf-end or clipf-cancel, the file channel routes every chunk
                // to this receiver instead of the download stream.
                case "clipf-begin": _clipRecv = new ClipFiles.Receiver(Log); _clipRecv.Begin("ctrl", false); break;
                case "clipf-file": _clipRecv?.FileBegin(root.TryGetProperty("rel", out var cr) ? (cr.GetString() ?? "file") : "file",
                    root.TryGetProperty("size", out var csz) ? csz.GetInt64() : 0); break;
                case "clipf-file-end": _clipRecv?.FileEnd(); break;
                case "clipf-end":
                    {
                        // The receiver is cleared before listeners run, so file chunks go back to
                        // the download path; an empty list raises nothing.
                        var list = _clipRecv?.End() ?? new System.Collections.Generic.List<string>();
                        _clipRecv = null;
                        if (list.Count > 0) ClipboardFilesReceived?.Invoke(list);
                        break;
                    }
                case "clipf-cancel":
                    try { _clipRecv?.Cancel(); } catch { }
                    _clipRecv = null;
                    break;
            }
        }
        catch (Exception ex) { Log("control msg error: " + ex.GetType().Name + ": " + ex.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so the close and state-change handlers stop starting reconnects during
        // teardown.
        _userClosed = true;
        // Timers stop before the peer connection closes, so no tick sends on a closing channel.
        try { _keyframeTimer?.Dispose(); } catch { }
        try { _netTimer?.Dispose(); } catch { }
        try { _scoreTimer?.Dispose(); } catch { }
        try { _pc?.close(); } catch { }
        if (_signaling != null) await _signaling.DisposeAsync();
        try { _audioPlayer?.Dispose(); } catch { }
        try { _decoder.Dispose(); } catch { }
        try { _dlStream?.Dispose(); } catch { }
        try { _clipRecv?.Cancel(); } catch { }
        try { ClipFiles.CleanupAll(); } catch { }
    }
}
