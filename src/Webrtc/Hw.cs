/*
 * Converts between BGRA or BGR pixel buffers and NV12 and drives synchronous Media Foundation
 * H.264 transforms that turn captured frames into an H.264 byte stream and back into BGR frames.
 * Mfg holds the GUIDs, HRESULT values and enumeration flags both codecs share, and its
 * EnsureStarted must run before any transform is created. The encoder converts each BGRA frame to
 * NV12 with Yuv, feeds one sample and drains every output sample ready. The decoder feeds one
 * access unit per call, sets its NV12 output type lazily when the transform asks for it, and
 * converts each decoded NV12 frame to BGR.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;

namespace HostAgent.Webrtc;

// ---------- MF helpers ----------
static class Mfg
{
    /// <summary>
    /// Identifiers handed to Media Foundation: transform categories, major type and subtypes, and
    /// attribute keys set on media types and transforms.
    /// </summary>
    public static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid VideoDecoderCategory = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static readonly Guid MajorVideo = new("73646976-0000-0010-8000-00AA00389B71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
    public static readonly Guid NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    public static readonly Guid MT_MAJOR = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MT_INTERLACE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MT_PAR = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MT_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MT_MAX_KEYFRAME_SPACING = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    public static readonly Guid MF_LOW_LATENCY = new("9C27891A-ED7A-40e1-88E8-B22727A024EE");
    public static readonly Guid MFT_FRIENDLY_NAME = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public const uint H264_PROFILE_BASE = 66;
    /// <summary>
    /// Kept as uint so they can be compared directly with the decoder's (uint)hr.Code.
    /// </summary>
    public const uint NEED_MORE_INPUT = 0xC00D6D72;   // MF_E_TRANSFORM_NEED_MORE_INPUT
    public const uint STREAM_CHANGE = 0xC00D6D61;     // MF_E_TRANSFORM_STREAM_CHANGE
    public const uint TYPE_NOT_SET = 0xC00D6D60;      // MF_E_TRANSFORM_TYPE_NOT_SET

    /// <summary>
    /// MFStartup is called once per process, guarded only by this flag; both codec constructors
    /// call EnsureStarted first.
    /// </summary>
    static bool _started;
    public static void EnsureStarted()
    {
        if (!_started) { MediaFactory.MFStartup().CheckError(); _started = true; }
    }

    /// <summary>
    /// Tolerates null and swallows any exception, so cleanup paths can release several objects in a
    /// row without try blocks.
    /// </summary>
    public static void Drop(IDisposable d) { try { d?.Dispose(); } catch { } }

    /// <summary>
    /// Bit flags OR-ed into the MFTEnumEx call; both constructors ask for synchronous, local
    /// transforms in sorted order.
    /// </summary>
    public const int ENUM_SYNCMFT = 0x00000001, ENUM_ASYNCMFT = 0x00000002, ENUM_HARDWARE = 0x00000004,
                     ENUM_LOCALMFT = 0x00000010, ENUM_SORTANDFILTER = 0x00000040;
    public const int OUTPUT_PROVIDES_SAMPLES = 0x00000100;
}

// ---------- BGRA(byte[]) ↔ NV12 conversion ----------
static class Yuv
{
    // BGRA → NV12 (BT.601). NV12 = Y plane (w*h) + interleaved UV plane (w*h/2).
    public static byte[] BgraToNv12(byte[] bgra, int w, int h)
    {
        // Y plane plus half-size UV plane, e.g. 1280×720 gives 921600 + 460800 = 1382400 bytes.
        var nv12 = new byte[w * h * 3 / 2];
        BgraToNv12(bgra, w, h, nv12);
        return nv12;
    }
    public static unsafe void BgraToNv12(byte[] bgra, int w, int h, byte[] nv12)
    {
        // Both arrays are pinned so the raw pointers stay valid while Parallel.For workers read
        // and write them; the finally block unpins even if a worker throws. Callers must supply at
        // least w*h*4 source bytes and w*h*3/2 destination bytes, since nothing is checked.
        var sh = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        var dh = GCHandle.Alloc(nv12, GCHandleType.Pinned);
        try
        {
            byte* src = (byte*)sh.AddrOfPinnedObject();
            byte* dst = (byte*)dh.AddrOfPinnedObject();
            int uvBase = w * h;
            // Each row writes only its own Y row, so rows can run in parallel without sharing
            // state.
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                byte* srow = src + (long)y * w * 4;
                byte* yrow = dst + (long)y * w;
                for (int x = 0; x < w; x++)
                {
                    int b = srow[0], g = srow[1], r = srow[2];
                    srow += 4;
                    // Fixed-point BT.601 with rounding; white (255,255,255) gives (220*255+128)>>8
                    // = 219, plus 16 = 235.
                    int yv = ((66 * r + 129 * g + 25 * b + 128) >> 8) + 16;
                    yrow[x] = (byte)yv;
                }
            });
            // One UV row per pair of source rows; chroma is taken from the top-left pixel of each
            // 2×2 block rather than averaged.
            System.Threading.Tasks.Parallel.For(0, h / 2, j =>
            {
                byte* srow = src + (long)(j * 2) * w * 4;
                byte* uvrow = dst + uvBase + (long)j * w;
                for (int x = 0; x < w; x += 2)
                {
                    int b = srow[0], g = srow[1], r = srow[2];
                    srow += 8;
                    // For neutral grey (128,128,128) the weights sum to zero, so U = V =
                    // (128>>8)+128 = 128.
                    int u = ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
                    int v = ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;
                    uvrow[x] = (byte)u; uvrow[x + 1] = (byte)v;
                }
            });
        }
        finally { sh.Free(); dh.Free(); }
    }

    // NV12 → BGR bytes (BT.601), 3 bytes per pixel. Used by the decoder output path.
    public static unsafe byte[] Nv12ToBgr(byte[] nv12, int w, int h)
    {
        // Packed BGR output, three bytes per pixel with no row padding.
        var bgr = new byte[w * h * 3];
        var sh = GCHandle.Alloc(nv12, GCHandleType.Pinned);
        var dh = GCHandle.Alloc(bgr, GCHandleType.Pinned);
        try
        {
            byte* src = (byte*)sh.AddrOfPinnedObject();
            byte* dst = (byte*)dh.AddrOfPinnedObject();
            int uvBase = w * h;
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                byte* yrow = src + (long)y * w;
                // Rows 2j and 2j+1 share chroma row j, so y/2 picks the UV row.
                byte* uvrow = src + uvBase + (long)(y / 2) * w;
                byte* drow = dst + (long)y * w * 3;
                for (int x = 0; x < w; x++)
                {
                    int yy = yrow[x] - 16;
                    // Clearing the low bit makes both pixels of a pair read the same U,V; x = 5
                    // reads uvrow[4] as U and uvrow[5] as V.
                    int ui = (x & ~1), u = uvrow[ui] - 128, v = uvrow[ui + 1] - 128;
                    // Results can fall outside 0–255, so each channel goes through Clamp before
                    // being stored.
                    int b = (298 * yy + 516 * u + 128) >> 8, g = (298 * yy - 100 * u - 208 * v + 128) >> 8, r = (298 * yy + 409 * v + 128) >> 8;
                    *drow++ = Clamp(b); *drow++ = Clamp(g); *drow++ = Clamp(r);
                }
            });
        }
        finally { sh.Free(); dh.Free(); }
        return bgr;
    }
    static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}

// ---------- Media Foundation H.264 encoder (CPU, low-latency) ----------
sealed class MfH264Encoder : IVideoEncoder, IDisposable
{
    /// <summary>
    /// Single synchronous transform used for the encoder's whole lifetime; Encode calls are not
    /// guarded for concurrent use.
    /// </summary>
    readonly IMFTransform _t;
    readonly int _w, _h, _fps;
    /// <summary>
    /// Frame counter that produces monotonically increasing sample times.
    /// </summary>
    long _frame;
    /// <summary>
    /// One input buffer and sample, created in the constructor and refilled in place by every
    /// Encode.
    /// </summary>
    readonly IMFMediaBuffer _inBuf;
    readonly IMFSample _inSample;
    /// <summary>
    /// Capacity for each output buffer, at least w*h bytes even if the transform reports a smaller
    /// size.
    /// </summary>
    readonly int _outSize;
    public string Name => "software H.264 MFT";
    /// <summary>
    /// Does nothing; key frames come only from the spacing set on the output type.
    /// </summary>
    public void ForceKeyFrame() { }
    /// <summary>
    /// Always returns false, leaving the bitrate fixed at construction.
    /// </summary>
    public bool SetBitrate(int bps) => false;
    // Persistent scratch buffers reused across Encode calls.
    byte[] _nv12 = Array.Empty<byte>();
    byte[] _outScratch = Array.Empty<byte>();

    const uint NOTACCEPTING = 0xC00D36B5; // MF_E_NOTACCEPTING — input buffer was full, drain first

    public MfH264Encoder(int w, int h, int fps, int bitrate)
    {
        Mfg.EnsureStarted();
        _w = w; _h = h; _fps = fps;
        var info = new RegisterTypeInfo { GuidMajorType = Mfg.MajorVideo, GuidSubtype = Mfg.H264 };
        // Only the output side is constrained to H.264, so any input format the transform accepts
        // is allowed.
        MediaFactory.MFTEnumEx(Mfg.VideoEncoderCategory, (uint)(Mfg.ENUM_SYNCMFT | Mfg.ENUM_LOCALMFT | Mfg.ENUM_SORTANDFILTER), null, info,
            out nint actsPtr, out uint n);
        if (n == 0) throw new InvalidOperationException("No H.264 encoder MFT.");
        // The first activation object in the returned array is activated; every other entry is
        // released and the array itself freed.
        using (var act = new IMFActivate(Marshal.ReadIntPtr(actsPtr))) _t = act.ActivateObject<IMFTransform>();
        for (int i = 1; i < n; i++) Marshal.Release(Marshal.ReadIntPtr(actsPtr, i * IntPtr.Size));
        Marshal.FreeCoTaskMem(actsPtr);
        // Low-latency mode is requested but optional; a transform without attributes or that
        // rejects it still works.
        try { _t.Attributes?.Set(Mfg.MF_LOW_LATENCY, true); } catch { }
        var outT = MediaFactory.MFCreateMediaType();
        outT.Set(Mfg.MT_MAJOR, Mfg.MajorVideo); outT.Set(Mfg.MT_SUBTYPE, Mfg.H264);
        outT.Set(Mfg.MT_AVG_BITRATE, (uint)bitrate);
        // Width goes in the high 32 bits and height in the low 32, e.g. 1280×720 packs 1280 above
        // 720.
        outT.Set(Mfg.MT_FRAME_SIZE, ((ulong)(uint)w << 32) | (uint)h);
        // Frame rate stored as the ratio fps/1.
        outT.Set(Mfg.MT_FRAME_RATE, ((ulong)(uint)fps << 32) | 1);
        outT.Set(Mfg.MT_INTERLACE, 2u); outT.Set(Mfg.MT_PAR, 1uL << 32 | 1);
        outT.Set(Mfg.MT_PROFILE, Mfg.H264_PROFILE_BASE);
        // Force an IDR every ~2 s — a viewer joining mid-stream waits one GOP, not forever.
        outT.Set(Mfg.MT_MAX_KEYFRAME_SPACING, (uint)Math.Max(1, fps * 2));
        // The output type is set before the input type, and both must succeed before streaming
        // messages are sent.
        _t.SetOutputType(0, outT, 0);
        var inT = MediaFactory.MFCreateMediaType();
        inT.Set(Mfg.MT_MAJOR, Mfg.MajorVideo); inT.Set(Mfg.MT_SUBTYPE, Mfg.NV12);
        inT.Set(Mfg.MT_FRAME_SIZE, ((ulong)(uint)w << 32) | (uint)h);
        inT.Set(Mfg.MT_FRAME_RATE, ((ulong)(uint)fps << 32) | 1);
        inT.Set(Mfg.MT_INTERLACE, 2u); inT.Set(Mfg.MT_PAR, 1uL << 32 | 1);
        _t.SetInputType(0, inT, 0);
        _t.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
        _t.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
        // Sized for exactly one NV12 frame of the configured dimensions.
        _inBuf = MediaFactory.MFCreateMemoryBuffer(_w * _h * 3 / 2);
        _inSample = MediaFactory.MFCreateSample();
        _inSample.AddBuffer(_inBuf);
        _outSize = Math.Max(_t.GetOutputStreamInfo(0).Size, _w * _h);
    }

    public byte[] Encode(byte[] bgra)
    {
        int nv12Len = _w * _h * 3 / 2;
        // Grows only, so repeated calls at the same size allocate nothing; the bgra argument must
        // match the constructor's dimensions.
        if (_nv12.Length < nv12Len) _nv12 = new byte[nv12Len];   // reused, not reallocated
        Yuv.BgraToNv12(bgra, _w, _h, _nv12);
        // The buffer's current length must be set after copying, or the transform would see an
        // empty sample.
        _inBuf.Lock(out nint p, out _, out _); Marshal.Copy(_nv12, 0, p, nv12Len); _inBuf.Unlock();
        _inBuf.CurrentLength = nv12Len;
        // Media Foundation times are in 100-ns units; at 30 fps each frame lasts 333333 and frame
        // 3 starts at 999999.
        long dur = 10_000_000 / _fps;
        _inSample.SampleTime = _frame++ * dur; _inSample.SampleDuration = dur;
        using var ms = new MemoryStream();
        // When the transform reports its input is full, pending output is drained and the same
        // sample retried once; any other failure propagates.
        try { _t.ProcessInput(0, _inSample, 0); }
        catch (SharpGen.Runtime.SharpGenException e) when (e.ResultCode.Code == unchecked((int)NOTACCEPTING))
        {
            DrainOutput(ms);                // input buffer full — drain then retry
            _t.ProcessInput(0, _inSample, 0);
        }
        // Collects all output produced for this frame; the result may be empty while the transform
        // is still buffering.
        DrainOutput(ms);
        return ms.ToArray();
    }

    void DrainOutput(MemoryStream ms)
    {
        // Loops until ProcessOutput fails; any failure, not just need-more-input, ends draining
        // and is not reported.
        while (true)
        {
            // A fresh output buffer per ProcessOutput call; on failure it is simply released.
            var outBuf = MediaFactory.MFCreateMemoryBuffer(_outSize);
            var outSample = MediaFactory.MFCreateSample();
            outSample.AddBuffer(outBuf);
            var odb = new OutputDataBuffer { StreamID = 0, Sample = outSample };
            // This overload returns the result code instead of throwing, which is what lets
            // failure end the loop.
            var hr = _t.ProcessOutput(ProcessOutputFlags.None, 1, ref odb, out _);
            if (hr.Failure) { Mfg.Drop(outSample); Mfg.Drop(outBuf); break; }   // NEED_MORE_INPUT: this output buffer unused -> release
            // The transform may hand back a different sample than the one supplied, so the
            // returned one is read when present.
            var sample = odb.Sample ?? outSample;
            var buf = sample.ConvertToContiguousBuffer();
            buf.Lock(out nint o, out _, out int got);
            if (got > 0)
            {
                // The scratch array only grows; its bytes are appended to the stream before the
                // next iteration reuses it.
                if (_outScratch.Length < got) _outScratch = new byte[got];
                Marshal.Copy(o, _outScratch, 0, got); ms.Write(_outScratch, 0, got);
            }
            buf.Unlock(); Mfg.Drop(buf);
            // Release the sample object returned by ProcessOutput when it is not our own wrapper.
            if (odb.Sample != null && !ReferenceEquals(odb.Sample, outSample)) Mfg.Drop(odb.Sample);
            Mfg.Drop(outSample); Mfg.Drop(outBuf);
        }
    }

    public void Dispose()
    {
        // End of stream is signalled before release, with errors ignored so disposal always
        // continues.
        try { _t.ProcessMessage(TMessageType.MessageNotifyEndOfStream, 0); } catch { }
        Mfg.Drop(_inSample); Mfg.Drop(_inBuf);
        try { _t.Dispose(); } catch { }
    }
}

// ---------- Media Foundation H.264 decoder → BGR frames (for the in-browser viewer) ----------
sealed class MfH264Decoder : IVideoDecoder, IDisposable
{
    readonly IMFTransform _t;
    int _w, _h;
    /// <summary>
    /// Shared by every decoder instance; when true, output results and type changes are written to
    /// the console.
    /// </summary>
    public static bool Dbg = false;          // logs ProcessOutput HRESULTs + reconfig
    /// <summary>
    /// _streamSize and _typed are set only by SetNv12OutputType; until then _w and _h stay 0 and no
    /// frames are emitted.
    /// </summary>
    int _streamSize; long _inFrame; bool _typed;
    // One input-buffer/sample pair reused across Decode() calls, grown when a larger AU arrives.
    IMFMediaBuffer? _inBuf; IMFSample? _inSample; int _inCap;
    /// <summary>
    /// Reallocates only when an access unit exceeds the current capacity; with capacity 5000 an AU
    /// of 3000 reuses the buffer while one of 8000 replaces it.
    /// </summary>
    void EnsureIn(int n)
    {
        if (_inBuf != null && _inCap >= n) return;
        Mfg.Drop(_inSample); Mfg.Drop(_inBuf);
        _inBuf = MediaFactory.MFCreateMemoryBuffer(n);
        _inSample = MediaFactory.MFCreateSample();
        _inSample.AddBuffer(_inBuf);
        _inCap = n;
    }
    byte[] _nv12 = Array.Empty<byte>();       // reused scratch frame buffer

    public MfH264Decoder()
    {
        Mfg.EnsureStarted();
        var info = new RegisterTypeInfo { GuidMajorType = Mfg.MajorVideo, GuidSubtype = Mfg.H264 };
        // Unlike the encoder, the input side is constrained to H.264 and the output left open.
        MediaFactory.MFTEnumEx(Mfg.VideoDecoderCategory, (uint)(Mfg.ENUM_SYNCMFT | Mfg.ENUM_LOCALMFT | Mfg.ENUM_SORTANDFILTER), info, null,
            out nint actsPtr, out uint n);
        if (n == 0) throw new InvalidOperationException("No H.264 decoder MFT.");
        using (var act = new IMFActivate(Marshal.ReadIntPtr(actsPtr))) _t = act.ActivateObject<IMFTransform>();
        for (int i = 1; i < n; i++) Marshal.Release(Marshal.ReadIntPtr(actsPtr, i * IntPtr.Size));
        Marshal.FreeCoTaskMem(actsPtr);
        try { _t.Attributes?.Set(Mfg.MF_LOW_LATENCY, true); } catch { }
        var inT = MediaFactory.MFCreateMediaType();
        inT.Set(Mfg.MT_MAJOR, Mfg.MajorVideo); inT.Set(Mfg.MT_SUBTYPE, Mfg.H264);
        _t.SetInputType(0, inT, 0);
        // The NV12 output type is set once the decoder reports TYPE_NOT_SET, and renegotiated on
        // STREAM_CHANGE (mid-stream resolution switch).
    }

    public List<(int w, int h, byte[] bgr)> Decode(byte[] h264)
    {
        var outs = new List<(int, int, byte[])>();
        EnsureIn(h264.Length);
        _inBuf.Lock(out var p, out _, out _); Marshal.Copy(h264, 0, p, h264.Length); _inBuf.Unlock();
        _inBuf.CurrentLength = h264.Length;
        // Fixed per-sample duration, independent of the real stream rate.
        long dur = 666666L;
        _inSample.SampleTime = _inFrame++ * dur; _inSample.SampleDuration = dur;
        // A rejected access unit yields an empty list rather than an exception.
        try { _t.ProcessInput(0, _inSample, 0); } catch (Exception ex) { if (Dbg) Console.WriteLine("  [dec] ProcessInput threw: " + ex.Message); return outs; }
        while (true)
        {
            // Before the output type is known a small placeholder buffer is offered; afterwards it
            // holds a full frame of the negotiated size.
            var buf = MediaFactory.MFCreateMemoryBuffer(_typed ? Math.Max(_streamSize, _w * _h * 3 / 2) : 4096);
            var sample = MediaFactory.MFCreateSample(); sample.AddBuffer(buf);
            var odb = new OutputDataBuffer { StreamID = 0, Sample = sample };
            var hr = _t.ProcessOutput(ProcessOutputFlags.None, 1, ref odb, out _);
            if (hr.Failure)
            {
                Mfg.Drop(sample); Mfg.Drop(buf);
                var code = (uint)hr.Code;
                if (Dbg) Console.WriteLine($"  [dec] ProcessOutput hr=0x{code:X8} typed={_typed}");
                if (code == Mfg.STREAM_CHANGE)        // resolution changed mid-stream -> renegotiate output type
                {
                    SetNv12OutputType();
                    continue;
                }
                if (code == Mfg.TYPE_NOT_SET)         // first frame -> NOW the output type can be set
                {
                    // If no NV12 type can be set here, the loop breaks and the frame is lost.
                    if (SetNv12OutputType()) continue;
                }
                break;
            }
            // Reads the transform's own sample when it supplied one.
            var contiguous = (odb.Sample ?? sample).ConvertToContiguousBuffer();
            contiguous.Lock(out nint o, out _, out int got);
            if (_nv12.Length < got) _nv12 = new byte[got];
            Marshal.Copy(o, _nv12, 0, got); contiguous.Unlock();
            // Emits a frame only once dimensions are known and the payload covers a whole NV12
            // frame; shorter outputs are silently skipped. Nv12ToBgr reads only w*h*3/2 bytes, so
            // a larger leftover scratch array is fine.
            if (_w > 0 && got >= _w * _h * 3 / 2) outs.Add((_w, _h, Yuv.Nv12ToBgr(_nv12, _w, _h)));
            Mfg.Drop(contiguous);
            // Release the sample object returned by ProcessOutput when it is not our own wrapper.
            if (odb.Sample != null && !ReferenceEquals(odb.Sample, sample)) Mfg.Drop(odb.Sample);
            Mfg.Drop(sample); Mfg.Drop(buf);
        }
        return outs;
    }

    /// <summary>
    /// Walks the transform's available output types by index until it finds NV12, then adopts its
    /// frame size and buffer size; an exception or null at some index ends the search with false.
    /// </summary>
    bool SetNv12OutputType()
    {
        int i = 0;
        while (true)
        {
            IMFMediaType? ot;
            try { ot = _t.GetOutputAvailableType(0, i); } catch { return false; }
            if (ot == null) return false;
            if (ot.GetGUID(Mfg.MT_SUBTYPE) == Mfg.NV12)
            {
                _t.SetOutputType(0, ot, 0);
                // Unpacks the same layout the encoder writes: width in the high 32 bits, height in
                // the low 32.
                ulong fs = ot.GetUInt64(Mfg.MT_FRAME_SIZE);
                _w = (int)(fs >> 32); _h = (int)(fs & 0xFFFFFFFF);
                _streamSize = _t.GetOutputStreamInfo(0).Size;
                _typed = true;
                if (Dbg) Console.WriteLine($"  [dec] output typed {_w}x{_h} size={_streamSize}");
                Mfg.Drop(ot);
                return true;
            }
            Mfg.Drop(ot);
            i++;
        }
    }

    public void Dispose()
    {
        // The input pair may still be null if Decode was never called, which Drop tolerates.
        Mfg.Drop(_inSample); Mfg.Drop(_inBuf);   // release the reused decode buffers
        try { _t?.Dispose(); } catch { }
    }
}
