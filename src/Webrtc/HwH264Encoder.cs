using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using static Vortice.Direct3D11.D3D11;

namespace HostAgent.Webrtc;

/// GPU H.264 encoder through the Windows Media Foundation hardware (async) MFT, so the GPU's video
/// engine does the work instead of the CPU. The constructor throws when the MFT can't be created
/// or configured, after releasing what it had created; the caller then falls back.
///
/// Each BGRA frame is converted to NV12 (Yuv.BgraToNv12) and copied into the MFT's input buffer;
/// output NALs are copied out of the MFT's buffer into a reused scratch array.
internal sealed class HwH264Encoder : IVideoEncoder
{
    public string Name { get; }

    /// Runtime controls through ICodecAPI, when it could be bound. SetBitrate returns true when the
    /// encoder accepted the value.
    public void ForceKeyFrame()
    {
        // Failures are swallowed, and the call does nothing when ICodecAPI was not bound.
        try { _codec?.SetUInt32(CodecApi.AVEncVideoForceKeyFrame, 1); } catch { }
    }
    /// <summary>
    /// Non-positive values are rejected before the uint cast, so a negative value can never wrap
    /// into a huge bitrate. Returns false when ICodecAPI is unbound.
    /// </summary>
    public bool SetBitrate(int bps) => bps > 0 && (_codec?.SetUInt32(CodecApi.AVEncCommonMeanBitRate, (uint)bps) ?? false);

    private CodecApi? _codec;

    private readonly IMFTransform _t;
    private readonly IMFMediaEventGenerator _events;
    private readonly bool _providesSamples;
    private readonly int _w, _h, _fps;
    private long _frame;
    private int _credits; // NeedInput events received but not yet spent — lets us skip polling

    private readonly IMFMediaBuffer _inBuf;
    private readonly IMFSample _inSample;
    private IMFMediaBuffer? _outBuf;
    private IMFSample? _outSample;

    private byte[] _nv12 = Array.Empty<byte>();
    private byte[] _outScratch = Array.Empty<byte>(); // reused NAL copy-out buffer
    private nint _devMgr = 0;                          // IMFDXGIDeviceManager (Intel wiring)
    private ID3D11Device? _d3d;

    [DllImport("mfplat.dll", ExactSpelling = true)] private static extern int MFCreateDXGIDeviceManager(out uint resetToken, out nint deviceManager);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ResetDeviceFn(nint self, nint pUnkDevice, uint resetToken);

    internal const uint MftEnumFlags = Mfg.ENUM_ASYNCMFT | Mfg.ENUM_HARDWARE | Mfg.ENUM_SORTANDFILTER;
    private const int MF_EVENT_FLAG_NO_WAIT = 0x00000001;
    private const uint MF_E_NO_EVENTS_AVAILABLE = 0xC00D3E80u;

    /// bitrate bps, fps for the rate hint. Throws (caller falls back) if no suitable MFT exists.
    public HwH264Encoder(int w, int h, int fps, int bitrate)
    {
        Mfg.EnsureStarted();
        _w = w; _h = h; _fps = fps;

        var info = new RegisterTypeInfo { GuidMajorType = Mfg.MajorVideo, GuidSubtype = Mfg.H264 };
        // MFTEnumEx allocates the activate array with CoTaskMem. Only its first entry is ever
        // used, here and in H264EncoderFactory.HardwareEncoderName; the others are released.
        MediaFactory.MFTEnumEx(Mfg.VideoEncoderCategory, MftEnumFlags,
            null, info, out var pActivate, out uint count);
        if (count == 0) throw new InvalidOperationException("No hardware H.264 encoder MFT.");

        string name = "hardware H.264 MFT";
        IMFActivate? act = null;
        try
        {
            act = new IMFActivate(Marshal.ReadIntPtr(pActivate));
            try { name = act.GetString(Mfg.MFT_FRIENDLY_NAME); } catch { }
            _t = act.ActivateObject<IMFTransform>();
        }
        finally
        {
            try { act?.Dispose(); } catch { }
            for (int i = 1; i < count; i++) Marshal.Release(Marshal.ReadIntPtr(pActivate, i * IntPtr.Size));
            // The array is freed even when activation throws, so the constructor leaks nothing on
            // that failure.
            Marshal.FreeCoTaskMem(pActivate);
        }
        Name = name;

        // An async MFT refuses further calls until it is unlocked, so this must come before any
        // type negotiation.
        _t.Attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, true);
        // Low latency is optional; an MFT that rejects the attribute is still used.
        try { _t.Attributes.Set(Mfg.MF_LOW_LATENCY, true); } catch { }

        // The Intel hardware MFTs won't complete the type negotiation unless they're wired to a
        // D3D device manager first and fed NV12 derived from the output type: create device +
        // manager, ResetDevice, SET_D3D_MANAGER, then SetOutputType and SetInputType.
        if (Name.ToUpperInvariant().Contains("INTEL")) TrySetD3DManager();

        var mt = MediaFactory.MFCreateMediaType();
        mt.Set(Mfg.MT_MAJOR, Mfg.MajorVideo);
        mt.Set(Mfg.MT_SUBTYPE, Mfg.H264);
        mt.Set(Mfg.MT_AVG_BITRATE, (uint)bitrate);
        // Width goes in the high 32 bits and height in the low: 1280x720 packs as (1280 << 32) |
        // 720.
        mt.Set(Mfg.MT_FRAME_SIZE, ((ulong)(uint)w << 32) | (uint)h);
        // Frame rate is numerator/denominator, here fps/1.
        mt.Set(Mfg.MT_FRAME_RATE, ((ulong)(uint)fps << 32) | 1);
        mt.Set(Mfg.MT_INTERLACE, 2u); // MFVideoInterlace_Progressive
        mt.Set(Mfg.MT_PAR, ((ulong)1 << 32) | 1);
        mt.Set(Mfg.MT_PROFILE, Mfg.H264_PROFILE_BASE); // eAVEncH264VProfile_Base — browser-friendly
        // At 30 fps this gives 60 frames. Math.Max keeps the value at least 1 when fps is 0.
        mt.Set(Mfg.MT_MAX_KEYFRAME_SPACING, (uint)Math.Max(1, fps * 2)); // keyframe every 2 s

        // An encoder MFT needs its output type before its input type. The d3dmgr tag in the
        // message shows which input path was taken.
        try { _t.SetOutputType(0, mt, 0); }
        catch (Exception e) { var fail = new InvalidOperationException($"[d3dmgr={_devMgr != 0}] SetOutputType: {e.Message}", e); Dispose(); throw fail; }

        // NV12 input: let the MFT pick a compatible available type when on the device manager path
        // (derived from our set output type); otherwise spell it out.
        try
        {
            // Uses the MFT's first offered input type, which follows from the output type set
            // above. Only size and rate are overridden.
            if (_devMgr != 0)
            {
                var avail = _t.GetInputAvailableType(0, 0);
                avail.Set(Mfg.MT_FRAME_SIZE, ((ulong)(uint)w << 32) | (uint)h);
                avail.Set(Mfg.MT_FRAME_RATE, ((ulong)(uint)fps << 32) | 1);
                _t.SetInputType(0, avail, 0);
            }
            else
            {
                var inT = MediaFactory.MFCreateMediaType();
                inT.Set(Mfg.MT_MAJOR, Mfg.MajorVideo);
                inT.Set(Mfg.MT_SUBTYPE, Mfg.NV12);
                inT.Set(Mfg.MT_FRAME_SIZE, ((ulong)(uint)w << 32) | (uint)h);
                inT.Set(Mfg.MT_FRAME_RATE, ((ulong)(uint)fps << 32) | 1);
                inT.Set(Mfg.MT_INTERLACE, 2u); // MFVideoInterlace_Progressive
                inT.Set(Mfg.MT_PAR, ((ulong)1 << 32) | 1);
                _t.SetInputType(0, inT, 0);
            }
        }
        catch (Exception e) { var fail = new InvalidOperationException($"[d3dmgr={_devMgr != 0}] SetInputType: {e.Message}", e); Dispose(); throw fail; }

        var outInfo = _t.GetOutputStreamInfo(0);
        // When the MFT allocates its own output samples, Drain passes no sample and releases each
        // returned one. Otherwise the preallocated _outSample is reused.
        _providesSamples = (outInfo.Flags & Mfg.OUTPUT_PROVIDES_SAMPLES) != 0;

        // The async MFT signals NeedInput and HaveOutput only through this event generator.
        _events = ((SharpGen.Runtime.ComObject)_t).QueryInterface<IMFMediaEventGenerator>();

        try
        {
            _t.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
            _t.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
        }
        catch (Exception e) { var fail = new InvalidOperationException($"[d3dmgr={_devMgr != 0}] BeginStreaming: {e.Message}", e); Dispose(); throw fail; }

        // ICodecAPI gives runtime bitrate and keyframe control; DALRIVIO_HW_NO_CODECAPI=1 leaves it unbound.
        if (System.Environment.GetEnvironmentVariable("DALRIVIO_HW_NO_CODECAPI") != "1")
        {
            // A failed bind leaves _codec null. ForceKeyFrame then does nothing and SetBitrate
            // returns false.
            try { _codec = CodecApi.TryBind(((SharpGen.Runtime.CppObject)_t).NativePointer); }
            catch { _codec = null; }
        }

        // NV12 is a full-size Y plane plus a half-size interleaved UV plane: 1280x720 needs
        // 1,382,400 bytes.
        _inBuf = MediaFactory.MFCreateMemoryBuffer(_w * _h * 3 / 2);
        _inSample = MediaFactory.MFCreateSample();
        _inSample.AddBuffer(_inBuf);

        if (!_providesSamples)
        {
            // The output buffer is at least one byte per pixel, even if the MFT reports a smaller
            // size.
            int cap = Math.Max(outInfo.Size, _w * _h);
            _outBuf = MediaFactory.MFCreateMemoryBuffer(cap);
            _outSample = MediaFactory.MFCreateSample();
            _outSample.AddBuffer(_outBuf);
        }
    }

    /// BGRA frame (w*h*4, tightly packed) -> encoded access units.
    public byte[] Encode(byte[] bgra)
    {
        int nvLen = _w * _h * 3 / 2;
        if (_nv12.Length < nvLen) _nv12 = new byte[nvLen];
        Yuv.BgraToNv12(bgra, _w, _h, _nv12);

        _inBuf.Lock(out var ptr, out _, out _);
        Marshal.Copy(_nv12, 0, ptr, nvLen);
        _inBuf.Unlock();
        _inBuf.CurrentLength = nvLen;

        // Sample times are in 100 ns units. At 30 fps, dur is 333,333, so frame 3 starts at
        // 999,999.
        long dur = 10_000_000 / _fps;
        _inSample.SampleTime = _frame++ * dur;
        _inSample.SampleDuration = dur;

        using var ms = new MemoryStream();

        // ProcessInput is legal only after a NeedInput event; wait for one (bounded, so a wedged
        // MFT can't stall the encode loop), draining any output that shows up meanwhile.
        for (;;)
        {
            if (_credits == 0)                          // a NeedInput may already be queued
            {
                // Events other than NeedInput and HaveOutput are consumed and ignored. A 200 ms
                // timeout throws to the caller instead of returning empty.
                var bev = NextEvent(200);
                if (bev is null) throw new TimeoutException("hardware encoder produced no NeedInput (MFT wedged)");
                if (bev == MediaEventTypes.TransformNeedInput) _credits++;
                else if (bev == MediaEventTypes.TransformHaveOutput) Drain(ms);
                continue;
            }

            // Each ProcessInput spends exactly one banked NeedInput credit.
            _t.ProcessInput(0, _inSample, 0);
            _credits--;

            // One bounded wait for this frame's output.
            long outDeadline = Environment.TickCount64 + 200;
            // At most one Drain per call, ending at the first HaveOutput or after about 200 ms.
            // What is drained may belong to an earlier frame. NeedInput events seen here are
            // banked for the next call.
            while (Environment.TickCount64 < outDeadline)
            {
                var ev = NextEvent(50);
                if (ev == MediaEventTypes.TransformHaveOutput) { Drain(ms); break; }
                if (ev == MediaEventTypes.TransformNeedInput) _credits++;
                else if (ev is null) break; // no event within the budget
            }
            // An empty array means no output arrived within the budget, not an error.
            return ms.ToArray();
        }
    }

    /// Next MFT event: polls with NO_WAIT and 1 ms sleeps until `budgetMs` has elapsed
    /// (`budgetMs == 0` is a single peek). Returns null when no event arrived within the budget.
    private MediaEventTypes? NextEvent(int budgetMs)
    {
        long until = Environment.TickCount64 + budgetMs;

        while (true)
        {
            try
            {
                // NO_WAIT keeps GetEvent from blocking. Only the empty-queue HRESULT is caught;
                // any other failure propagates.
                using var ev = _events.GetEvent(MF_EVENT_FLAG_NO_WAIT);
                return ev.EventType;
            }
            catch (SharpGen.Runtime.SharpGenException e) when (e.ResultCode.Code == unchecked((int)MF_E_NO_EVENTS_AVAILABLE))
            {
                // With budgetMs 0, the first empty poll returns null.
                if (Environment.TickCount64 >= until) return null;
                Thread.Sleep(1);  // brief yield while waiting inside the bounded budget
            }
        }
    }

    private void Drain(MemoryStream ms)
    {
        var db = new OutputDataBuffer { StreamID = 0, Sample = _providesSamples ? null : _outSample };
        var hr = _t.ProcessOutput(ProcessOutputFlags.None, 1, ref db, out _);
        // A failed ProcessOutput writes nothing and is not reported.
        if (hr.Failure) return;
        var sample = db.Sample ?? _outSample;
        if (sample is null) return;
        // The contiguous buffer is a separate reference, released through Mfg.Drop after Unlock.
        var buf = sample.ConvertToContiguousBuffer();
        buf.Lock(out var ptr, out _, out int len);
        if (len > 0)
        {
            if (_outScratch.Length < len) _outScratch = new byte[len];
            Marshal.Copy(ptr, _outScratch, 0, len);
            ms.Write(_outScratch, 0, len);
        }
        buf.Unlock();
        Mfg.Drop(buf);
        if (_providesSamples && db.Sample is not null) Mfg.Drop(db.Sample);
    }

    /// Give the hardware MFT a D3D11 device via a DXGI device manager (Intel path).
    private void TrySetD3DManager()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            factory.EnumAdapters1(0, out var adapter).CheckError();
            using (adapter)
            {
                D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport,
                    new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out _d3d).CheckError();
            }
            // The MFT uses this device alongside our own calls, so access to it is made
            // multithread-protected.
            using (var mt = ((SharpGen.Runtime.ComObject)_d3d!).QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);

            // If the manager can't be created, _devMgr stays 0 and the constructor spells out the
            // NV12 input type.
            if (MFCreateDXGIDeviceManager(out uint token, out _devMgr) != 0 || _devMgr == 0) return;

            // IMFDXGIDeviceManager vtbl: IUnknown's three slots, then ResetDevice.
            var vtbl = Marshal.ReadIntPtr(_devMgr);
            var resetDevice = Marshal.GetDelegateForFunctionPointer<ResetDeviceFn>(Marshal.ReadIntPtr(vtbl + 3 * IntPtr.Size));
            resetDevice(_devMgr, ((SharpGen.Runtime.CppObject)_d3d!).NativePointer, token);

            // If this message throws, _devMgr is already non-zero, so the constructor still takes
            // the MFT-offered input type path.
            _t.ProcessMessage(TMessageType.MessageSetD3DManager, new UIntPtr((ulong)_devMgr.ToInt64()));
        }
        catch { /* leave un-wired */ }
    }

    /// <summary>
    /// Ends the stream and asks for a drain before releasing samples and the MFT. The device
    /// manager and D3D device are released last. Drained output is not collected.
    /// </summary>
    public void Dispose()
    {
        try { _codec?.Dispose(); } catch { }
        try { _t.ProcessMessage(TMessageType.MessageNotifyEndOfStream, 0); } catch { }
        try { _t.ProcessMessage(TMessageType.MessageCommandDrain, 0); } catch { }
        Mfg.Drop(_inSample);
        Mfg.Drop(_inBuf);
        Mfg.Drop(_outSample);
        Mfg.Drop(_outBuf);
        try { _events.Dispose(); } catch { }
        try { _t.Dispose(); } catch { }
        try { if (_devMgr != 0) { Marshal.Release(_devMgr); _devMgr = 0; } } catch { }
        try { _d3d?.Dispose(); } catch { }
    }
}
