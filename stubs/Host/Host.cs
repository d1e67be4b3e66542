// Stands in for the host half of the program (the remote machine), which is not in this source. It
// joins the signaling broker as "host"; whenever a controller arrives it offers an H.264 video track (a
// moving test pattern through the program's encoder), an Opus audio track (AudioLoopback, else a tone)
// and the data channels input, control, file and still, and serves the controller on them as a host does.
// Run: mono Host.exe <broker url> <room id> <password> <upload folder> <file to offer>
// A line typed on stdin goes to the controller as chat, "/clip TEXT" as clipboard text, "/files PATH
// [PATH...]" as copied files; what the controller sends is printed on stdout.
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using HostAgent.Audio;
using HostAgent.Signaling;
using HostAgent.Webrtc;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

if (args.Length != 5)
{
    Console.Error.WriteLine("usage: mono Host.exe <broker url> <room id> <password> <upload folder> <file to offer>");
    return 2;
}
var sig = new SignalingClient(args[0], args[1], args[2], "host");
HostPeer? peer = null;
sig.MessageReceived += async (type, p) =>
{
    try
    {
        switch (type)
        {
            case "joined": Console.WriteLine("joined " + args[1]); break;
            case "peer-joined":
                peer = new HostPeer(sig, args[3], args[4]);
                await peer.OfferAsync();
                break;
            case "answer":
                peer?.Pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = p.GetProperty("sdp").GetString()! });
                break;
            case "ice":
                var c = p.GetProperty("candidate");
                peer?.Pc.addIceCandidate(new RTCIceCandidateInit
                {
                    candidate = c.GetProperty("candidate").GetString()!,
                    sdpMid = c.GetProperty("sdpMid").GetString(),
                    sdpMLineIndex = c.GetProperty("sdpMLineIndex").GetUInt16()
                });
                break;
            case "peer-left": Console.WriteLine("controller left"); peer?.Close(); peer = null; break;
            case "error": Console.WriteLine("broker error " + p.GetProperty("code").GetString()); break;
        }
    }
    catch (Exception e) { Console.WriteLine($"{type}: {e.Message}"); }
};
sig.Closed += r => { Console.WriteLine("signaling closed: " + r); Environment.Exit(1); };
await sig.ConnectAsync();
for (string? line; (line = Console.ReadLine()) != null;)
{
    HostPeer.Typed.Restart();
    if (peer == null) Console.WriteLine("no controller connected");
    else if (line.StartsWith("/files ")) peer.SendFiles(line.Substring(7).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    else peer.Send(line.StartsWith("/clip ") ? new { t = "clip", text = line.Substring(6) } : new { t = "chat", text = line });
}
await Task.Delay(-1);   // stdin closed: keep serving
return 0;

/// One controller's visit: the peer connection, its channels and the media loops.
sealed class HostPeer
{
    const int W = 320, H = 240, Fps = 15;
    /// Since the last line typed on stdin: the stand-in's "local user" activity.
    public static readonly Stopwatch Typed = Stopwatch.StartNew();
    public readonly RTCPeerConnection Pc = new(new RTCConfiguration());
    readonly SignalingClient _sig;
    readonly string _upDir, _offer;
    readonly RTCDataChannel _control, _file, _still;
    readonly AudioLoopback _loopback = new();
    volatile bool _closed;
    volatile int _monitor, _encMs;
    IVideoEncoder? _enc;
    FileStream? _up;
    ClipFiles.Receiver? _clip;

    public HostPeer(SignalingClient sig, string upDir, string offer)
    {
        _sig = sig; _upDir = upDir; _offer = offer;
        // The formats RemoteViewSession declares, so that both tracks are negotiated.
        Pc.addTrack(new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.H264, 96, 90000,
            "packetization-mode=1;profile-level-id=42e01f"), MediaStreamStatusEnum.SendOnly));
        Pc.addTrack(new MediaStreamTrack(new AudioFormat(AudioCodecsEnum.OPUS, 111, 48000, 2,
            "minptime=10;useinbandfec=1;stereo=0;sprop-stereo=0"), MediaStreamStatusEnum.SendOnly));
        Pc.createDataChannel("input").onmessage += (_, _, d) => Console.WriteLine("input " + Encoding.UTF8.GetString(d));
        _control = Pc.createDataChannel("control");
        _file = Pc.createDataChannel("file");
        _still = Pc.createDataChannel("still");
        _control.onmessage += (_, _, d) => OnControl(d);
        _file.onmessage += (_, _, d) =>
        {
            try { if (_clip != null) _clip.Write(d); else _up?.Write(d, 0, d.Length); }
            catch (Exception e) { Console.WriteLine("file: " + e.Message); }
        };
        // Fires inside setLocalDescription, so it is subscribed first.
        Pc.onicecandidate += c =>
        {
            if (c != null) _ = _sig.SendAsync("ice", new { candidate = new { c.candidate, c.sdpMid, c.sdpMLineIndex } });
        };
        Pc.onconnectionstatechange += st =>
        {
            Console.WriteLine("peer " + st);
            if (st == RTCPeerConnectionState.connected) Start();
            else if (st == RTCPeerConnectionState.failed) Close();
        };
    }

    public async Task OfferAsync()
    {
        var offer = Pc.createOffer();
        await Pc.setLocalDescription(offer);
        await _sig.SendAsync("offer", new { sdp = offer.sdp });
    }

    public void Send(object m)
    {
        if (_control.readyState == RTCDataChannelState.open) _control.send(JsonSerializer.Serialize(m));
        else Console.WriteLine("no controller connected");
    }

    /// Copied files to the controller, as RemoteViewSession.SendClipboardFiles sends them to a host.
    public void SendFiles(string[] paths)
    {
        var selection = new StringCollection();
        selection.AddRange(paths);
        var items = ClipFiles.Enumerate(selection, out long total, 2147483648L, 2000);
        if (items == null) { Console.WriteLine("files: over the caps"); return; }
        if (items.Count == 0) { Console.WriteLine("files: nothing found"); return; }
        Task.Run(() => ClipFiles.Send(items, total, false, "controller", Send, (b, o, n) => _file.send(b, o, n),
            () => (long)_file.bufferedAmount, () => _file.readyState == RTCDataChannelState.open, Console.WriteLine));
    }

    void Start()
    {
        Send(new { t = "monitors", count = 2 });
        Send(new { t = "hostname", name = Environment.MachineName, build = typeof(OpusAudioEncoder).Assembly.GetName().Version.ToString() });
        SendStill();
        new Thread(VideoLoop) { IsBackground = true }.Start();
        var opus = new OpusAudioEncoder();
        _loopback.FrameReady += pcm => Pc.SendAudio(OpusAudioEncoder.FrameSamples, opus.Encode(pcm));
        if (_loopback.Start()) return;
        Console.WriteLine("no loopback capture: sending a 440 Hz tone");
        new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            var pcm = new short[OpusAudioEncoder.FrameSamples];
            for (long n = 0, s = 0; !_closed; n++)
            {
                for (int i = 0; i < pcm.Length; i++, s++) pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * s / OpusAudioEncoder.SampleRate));
                Pc.SendAudio(OpusAudioEncoder.FrameSamples, opus.Encode(pcm));
                Pace(clock, (n + 1) * 20);
            }
        }) { IsBackground = true }.Start();
    }

    static void Pace(Stopwatch clock, long dueMs)
    {
        long wait = dueMs - clock.ElapsedMilliseconds;
        if (wait > 0) Thread.Sleep((int)wait);
    }

    void VideoLoop()
    {
        using var enc = _enc = H264EncoderFactory.Create(W, H, Fps, 500_000, Console.WriteLine);
        var clock = Stopwatch.StartNew();
        for (int n = 0; !_closed; n++)
        {
            var t0 = clock.ElapsedMilliseconds;
            var h264 = enc.Encode(Pattern(n));
            _encMs = (int)(clock.ElapsedMilliseconds - t0);
            if (h264 != null) Pc.SendVideo(90000 / Fps, h264);
            if (n % (2 * Fps) == 0)
            {
                Send(new { t = "hoststat", ws = (int)(Process.GetCurrentProcess().WorkingSet64 >> 20), gc = (int)(GC.GetTotalMemory(false) >> 20), enc = _encMs });
                Send(new { t = "localuser", active = Typed.ElapsedMilliseconds < 60000, idleMs = Typed.ElapsedMilliseconds });
            }
            Pace(clock, (n + 1) * 1000L / Fps);
        }
    }

    /// BGRA: the monitor's colour with a white bar that moves 8 px a frame.
    byte[] Pattern(int n)
    {
        var px = new byte[W * H * 4];
        var (b, g, r) = _monitor == 0 ? (220, 90, 40) : (40, 160, 60);
        int bar = n * 8 % W;
        for (int o = 0; o < px.Length; o += 4)
        {
            bool on = o / 4 % W - bar is >= 0 and < 16;
            px[o] = (byte)(on ? 255 : b); px[o + 1] = (byte)(on ? 255 : g); px[o + 2] = (byte)(on ? 255 : r); px[o + 3] = 255;
        }
        return px;
    }

    void SendStill()
    {
        using var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
        var d = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(Pattern(0), 0, d.Scan0, W * H * 4);
        bmp.UnlockBits(d);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        var png = ms.ToArray();
        _still.send("{\"t\":\"begin\"}");
        for (int o = 0; o < png.Length; o += 16384) _still.send(png, o, Math.Min(16384, png.Length - o));
        _still.send("{\"t\":\"end\"}");
    }

    void OnControl(byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            var m = doc.RootElement;
            string S(string k) => m.GetProperty(k).GetString() ?? "";
            switch (S("t"))
            {
                case "ping": Send(new { t = "pong", ts = m.GetProperty("ts").GetInt64() }); break;
                case "keyframe": _enc?.ForceKeyFrame(); break;
                case "monitor": _monitor = m.GetProperty("i").GetInt32(); Console.WriteLine("monitor " + _monitor); break;
                case "chat": Console.WriteLine("chat " + S("text")); break;
                case "clip": Console.WriteLine("clip " + S("text")); break;
                case "netstat": Console.WriteLine("netstat " + Encoding.UTF8.GetString(data)); break;
                case "file-up-begin": _up = File.Create(Path.Combine(_upDir, Path.GetFileName(S("name")))); break;
                case "file-up-end": _up!.Dispose(); Console.WriteLine("uploaded " + _up.Name); _up = null; break;
                case "file-down-request": Task.Run(SendDownload); break;
                case "clipf-begin": _clip = new ClipFiles.Receiver(Console.WriteLine); _clip.Begin("controller", m.GetProperty("paste").GetBoolean()); break;
                case "clipf-file": _clip?.FileBegin(S("rel"), m.GetProperty("size").GetInt64()); break;
                case "clipf-file-end": _clip?.FileEnd(); break;
                case "clipf-end": Console.WriteLine("clipboard files: " + string.Join(", ", _clip?.End() ?? [])); _clip = null; break;
                case "clipf-cancel": _clip?.Cancel(); _clip = null; break;
            }
        }
        catch (Exception e) { Console.WriteLine("control: " + e.Message); }
    }

    void SendDownload()
    {
        try
        {
            var name = Path.GetFileName(_offer);
            using var fs = File.OpenRead(_offer);
            Send(new { t = "file-down-begin", name, size = fs.Length });
            var buf = new byte[16 * 1024];
            for (int n; (n = fs.Read(buf, 0, buf.Length)) > 0;)
            {
                // The program's back-pressure: poll every 8 ms while more than 1000000 bytes are queued.
                while (_file.bufferedAmount > 1000000 && _file.readyState == RTCDataChannelState.open) Thread.Sleep(8);
                if (_file.readyState != RTCDataChannelState.open) return;
                _file.send(buf.Take(n).ToArray());
            }
            Send(new { t = "file-down-end", name });
            Console.WriteLine("sent " + _offer);
        }
        catch (Exception e) { Console.WriteLine("download: " + e.Message); }
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        Pc.close();
        _loopback.Dispose();
        _up?.Dispose();
        _clip?.Cancel();
    }
}
