/*
 * Converts BGRA frames to I420 and encodes them to H.264 with libopenh264, loading the native
 * library from a copy embedded as an assembly resource. The static constructor registers an import
 * resolver so that every P/Invoke to a library whose name starts with "openh264" is served by
 * LoadEmbeddedLib, which extracts the resource to a temp folder once and caches the handle. The
 * instance constructor creates the encoder, binds its vtable slots to delegates and initializes
 * it, preferring screen-content mode. Encode converts the picture, requests an IDR frame on a
 * fixed interval or after ForceKeyFrame, and concatenates the bytes of every output layer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace HostAgent.Webrtc;

internal sealed class OpenH264Encoder : IVideoEncoder
{
    /// <summary>
    /// True only when the first Initialize with the screen-content usage type succeeded; Name
    /// reports which mode is in use.
    /// </summary>
    private bool _screenContent;
    public string Name => _screenContent ? "OpenH264 software encoder (screen-content)" : "OpenH264 software encoder";

    // native DLL — NativeLibrary resolver loads our embedded copy
    private const string Dll = "openh264-2.4.1-win64.dll";
    /// <summary>
    /// Shared by all instances and by the decoder. It stays zero until the first load, and the lock
    /// serializes that load.
    /// </summary>
    private static nint _libHandle = nint.Zero;
    private static readonly object _libLock = new();

    static OpenH264Encoder()
    {
        // Returning zero for any other name leaves that library to the runtime's default search.
        System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(
            typeof(OpenH264Encoder).Assembly,
            (name, asm, search) =>
                name.StartsWith("openh264", StringComparison.OrdinalIgnoreCase) ? LoadEmbeddedLib() : nint.Zero);
    }

    private static nint LoadEmbeddedLib()
    {
        lock (_libLock)
        {
            if (_libHandle != nint.Zero) return _libHandle;
            var asm = typeof(OpenH264Encoder).Assembly;
            // The extracted file lives at a fixed temp path, so every process reuses an existing
            // copy when its bytes match the resource.
            var dir = Path.Combine(Path.GetTempPath(), "DALRIVIO-native");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Dll);
            byte[] image;
            using (var rs = asm.GetManifestResourceStream(Dll)
                   ?? throw new DllNotFoundException("embedded " + Dll + " not found"))
            {
                using var ms = new MemoryStream();
                rs.CopyTo(ms);
                image = ms.ToArray();
            }
            // Keep the extracted file open without write/delete sharing while it is loaded,
            // so the bytes that were compared are the bytes that get mapped.
            var held = OpenIfMatches(path, image);
            if (held == null)
            {
                File.WriteAllBytes(path, image);
                held = OpenIfMatches(path, image)
                       ?? throw new IOException("extracted " + Dll + " does not match the embedded copy");
            }
            // The held stream allows readers only, so the file cannot be rewritten between the
            // comparison and NativeLibrary.Load. It is closed once the load returns.
            using (held)
            {
                _libHandle = System.Runtime.InteropServices.NativeLibrary.Load(path);
            }
            return _libHandle;
        }
    }

    /// <summary>
    /// Returns an open read-only stream when the file's length and every byte equal the image,
    /// otherwise null. The stream is disposed on mismatch and on any read error.
    /// </summary>
    private static FileStream? OpenIfMatches(string path, byte[] image)
    {
        if (!File.Exists(path)) return null;
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (fs.Length == image.Length)
            {
                var data = new byte[image.Length];
                fs.ReadExactly(data);
                if (data.AsSpan().SequenceEqual(image)) return fs;
            }
        }
        catch { fs.Dispose(); throw; }
        fs.Dispose();
        return null;
    }

    private const int ENCODER_OPTION_BITRATE = 5;
    private const int SPATIAL_LAYER_ALL = 4;      // apply to every spatial layer
    private const int VideoFormatI420 = 23;

    [StructLayout(LayoutKind.Sequential)]
    private struct SEncParamBase
    {
        public int iUsageType;
        public int iPicWidth, iPicHeight;
        public int iTargetBitrate;
        public int iRCMode;
        public float fMaxFrameRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SSourcePicture
    {
        public int iColorFormat;
        public int iStride0, iStride1, iStride2, iStride3;
        public nint pData0, pData1, pData2, pData3;
        public int iPicWidth, iPicHeight;
        public long uiTimeStamp;
    }

    // LayerBsInfo: 40 bytes on x64. Offsets read here: iNalCount@16,
    // pNalLengthInByte@24 (nint), pBsBuf@32 (nint).
    private const int LayerSize = 40;
    /// <summary>
    /// Layer l starts at 8 + l×40. For layer 2 that is byte 88, so its NAL count is at 104, its
    /// length-array pointer at 112 and its buffer pointer at 120.
    /// </summary>
    private const int LayerArrayOffset = 8;

    // SFrameBSInfo: iLayerNum@0, sLayerInfo[128]@8, followed by 24 bytes of frame fields
    // = 5144 bytes on x64.
    private const int MaxLayers = 128;
    /// <summary>
    /// Built from the constants above so the unmanaged block is large enough for all MaxLayers
    /// entries plus the trailing frame fields.
    /// </summary>
    private const int FrameBsInfoSize = LayerArrayOffset + MaxLayers * LayerSize + 24; // 5144

    // ISVCEncoder vtable slots used (x64, cdecl). Vtable = **enc. Slots: 0=Initialize,
    // 3=Uninitialize, 4=EncodeFrame, 6=ForceIntraFrame, 7=SetOption.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitFn(nint self, ref SEncParamBase p);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EncodeFn(nint self, ref SSourcePicture pic, nint bsInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ForceIntraFn(nint self, [MarshalAs(UnmanagedType.I1)] bool idr, int layerId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetOptionFn(nint self, int option, nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int UninitFn(nint self);

    private nint _enc = nint.Zero;
    private readonly InitFn _init;
    private readonly UninitFn _uninit;
    private readonly EncodeFn _encode;
    private readonly ForceIntraFn _forceIntra;
    private readonly SetOptionFn _setOption;
    private nint _bsInfo;
    /// <summary>
    /// _keyEvery is the number of frames between forced IDRs. For example, 30 fps gives 60, so
    /// frames 0, 60, 120 and so on are forced.
    /// </summary>
    private readonly int _w, _h, _fps;
    private readonly int _keyEvery;
    private long _frame;
    /// <summary>
    /// Volatile so that ForceKeyFrame can set it from another thread and the next Encode sees it.
    /// </summary>
    private volatile bool _forceNext;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WelsCreateSVCEncoder(out nint ppEncoder);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void WelsDestroySVCEncoder(nint pEncoder);

    public OpenH264Encoder(int w, int h, int fps, int bitrate)
    {
        // Math.Max keeps the interval at least 1, so a zero or negative fps never causes a modulo
        // by zero in Encode.
        _w = w; _h = h; _fps = fps; _keyEvery = Math.Max(1, fps * 2); // IDR every ~2 s
        if (WelsCreateSVCEncoder(out _enc) != 0 || _enc == nint.Zero)
            throw new InvalidOperationException("WelsCreateSVCEncoder failed");
        var vtbl = Marshal.ReadIntPtr(_enc);
        _init = Marshal.GetDelegateForFunctionPointer<InitFn>(Marshal.ReadIntPtr(vtbl, 0 * nint.Size));
        _uninit = Marshal.GetDelegateForFunctionPointer<UninitFn>(Marshal.ReadIntPtr(vtbl, 3 * nint.Size));
        _encode = Marshal.GetDelegateForFunctionPointer<EncodeFn>(Marshal.ReadIntPtr(vtbl, 4 * nint.Size));
        _forceIntra = Marshal.GetDelegateForFunctionPointer<ForceIntraFn>(Marshal.ReadIntPtr(vtbl, 6 * nint.Size));
        _setOption = Marshal.GetDelegateForFunctionPointer<SetOptionFn>(Marshal.ReadIntPtr(vtbl, 7 * nint.Size));

        var p = new SEncParamBase
        {
            iUsageType = 1,          // SCREEN_CONTENT_REAL_TIME
            iPicWidth = w, iPicHeight = h,
            iTargetBitrate = bitrate,
            iRCMode = 1,             // bitrate RC with frame skip
            fMaxFrameRate = fps,
        };
        int init = _init(_enc, ref p);
        // A non-zero result retries once with the camera usage type. If both attempts fail, the
        // encoder is destroyed and the constructor throws.
        _screenContent = init == 0;
        if (init != 0)
        {
            p.iUsageType = 0;        // CAMERA_VIDEO_REAL_TIME fallback
            init = _init(_enc, ref p);
        }
        if (init != 0) { try { WelsDestroySVCEncoder(_enc); } catch { } _enc = nint.Zero; throw new InvalidOperationException("OpenH264 Initialize rc=" + init); }

        // Allocated once and reused by every Encode call; the layer pointers read from it refer to
        // memory the encoder owns.
        _bsInfo = Marshal.AllocHGlobal(FrameBsInfoSize);
    }

    /// <summary>
    /// Takes effect on the next Encode call, which clears the flag and requests an IDR.
    /// </summary>
    public void ForceKeyFrame() => _forceNext = true;

    // Adjust the encoder's target average bitrate live (no restart).
    public bool SetBitrate(int bps)
    {
        // Returns false for a non-positive rate, a non-zero native result or any exception. The
        // unmanaged block is always freed.
        if (bps <= 0) return false;
        // SetOption takes the value by pointer: SBitrateInfo { int iLayer; int iBitrate; }
        // is marshalled into unmanaged memory for the call.
        var size = Marshal.SizeOf<SBitrateInfo>();
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(new SBitrateInfo { iLayer = SPATIAL_LAYER_ALL, iBitrate = bps }, ptr, false);
            int rc = _setOption(_enc, ENCODER_OPTION_BITRATE, ptr);
            return rc == 0;
        }
        catch { return false; }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    // Mirror of OpenH264's SBitrateInfo { int iLayer; int iBitrate; } (8 bytes, ints).
    private struct SBitrateInfo
    {
        public int iLayer;
        public int iBitrate;
    }

    public byte[] Encode(byte[] bgra)
    {
        // A short buffer yields an empty result rather than an exception. Stride is assumed to be
        // exactly w×4 bytes.
        if (bgra.Length < (long)_w * _h * 4) return Array.Empty<byte>();
        int yuvSize = _w * _h * 3 / 2;
        if (_i420.Length < yuvSize) _i420 = new byte[yuvSize];
        BgraToI420(bgra, _w, _h, _i420);

        // The interval test uses the frame count before it is incremented below, so the very first
        // frame is always forced to IDR.
        if (_forceNext || (_frame % _keyEvery == 0)) { _forceNext = false; try { _forceIntra(_enc, true, -1); } catch { } }
        var pin = GCHandle.Alloc(_i420, GCHandleType.Pinned);
        try
        {
            var ptr = pin.AddrOfPinnedObject();
            int uStride = _w / 2, vStride = _w / 2;
            var pic = new SSourcePicture
            {
                iColorFormat = VideoFormatI420,
                iStride0 = _w, iStride1 = uStride, iStride2 = vStride, iStride3 = 0,
                pData0 = ptr, pData1 = ptr + _w * _h, pData2 = ptr + _w * _h + uStride * (_h / 2), pData3 = nint.Zero,
                iPicWidth = _w, iPicHeight = _h, uiTimeStamp = _frame * 1000 / _fps,
            };
            _frame++;
            // Clearing the layer count first means a call that writes no layers is read as empty
            // output.
            Marshal.WriteInt32(_bsInfo, 0, 0);
            if (_encode(_enc, ref pic, _bsInfo) != 0) return Array.Empty<byte>();
            int layers = Marshal.ReadInt32(_bsInfo, 0);
            if (layers <= 0) return Array.Empty<byte>();
            using var ms = new MemoryStream();
            for (int l = 0; l < layers && l < MaxLayers; l++)
            {
                int lp = LayerArrayOffset + l * LayerSize;
                int nalCount = Marshal.ReadInt32(_bsInfo, lp + 16);
                nint pNalLen = Marshal.ReadIntPtr(_bsInfo, lp + 24);
                nint pBsBuf = Marshal.ReadIntPtr(_bsInfo, lp + 32);
                // Layers with no NALs or null pointers are skipped rather than ending the loop.
                if (nalCount <= 0 || pBsBuf == 0 || pNalLen == 0) continue;
                int total = 0;
                // The NAL lengths are 4-byte ints, and their sum is copied as one contiguous run
                // from the layer's buffer.
                for (int i = 0; i < nalCount; i++) total += Marshal.ReadInt32(pNalLen, i * 4);
                if (total <= 0) continue;
                var buf = new byte[total];
                Marshal.Copy(pBsBuf, buf, 0, total);
                ms.Write(buf, 0, total);
            }
            // Bytes from all layers are concatenated in layer order; an empty array means nothing
            // was produced.
            return ms.ToArray();
        }
        finally { pin.Free(); }
    }

    /// <summary>
    /// I420 scratch buffer reused across calls. It only grows when the frame needs more space.
    /// </summary>
    private byte[] _i420 = Array.Empty<byte>();

    public void Dispose()
    {
        // The handle is zeroed before the native calls, so a second Dispose skips teardown.
        var enc = _enc;
        _enc = nint.Zero;
        if (enc != nint.Zero) { try { _uninit(enc); } catch { } try { WelsDestroySVCEncoder(enc); } catch { } }
        if (_bsInfo != nint.Zero) { Marshal.FreeHGlobal(_bsInfo); _bsInfo = nint.Zero; }
    }

    private static unsafe void BgraToI420(byte[] bgra, int w, int h, byte[] i420)
    {
        // BT.601 limited-range, BGRA→I420, parallel over rows. Fixed-point (>>8) rounds
        // rather than truncates.
        int cw = w / 2, ch = h / 2, uBase = w * h, vBase = w * h + cw * ch;
        var hs = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        var hd = GCHandle.Alloc(i420, GCHandleType.Pinned);
        try
        {
            byte* src = (byte*)hs.AddrOfPinnedObject();
            byte* dst = (byte*)hd.AddrOfPinnedObject();

            // Luma: every pixel
            Parallel.For(0, h, yy =>
            {
                byte* srow = src + (long)yy * w * 4;
                byte* dY = dst + (long)yy * w;
                for (int xx = 0; xx < w; xx++)
                {
                    byte b = *srow++, g = *srow++, r = *srow++; srow++;
                    // Worked example: white (255,255,255) gives (220×255+128)>>8 = 219, plus 16 is
                    // 235. Black gives 16.
                    dY[xx] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                }
            });

            // Chroma: every second row/col (4:2:0 subsample)
            Parallel.For(0, ch, j =>
            {
                // Each chroma sample takes the top-left pixel of its 2×2 block, with no averaging.
                // The loop reads one pixel and then skips the next four bytes.
                byte* srow = src + (long)(j * 2) * w * 4;
                byte* dU = dst + uBase + (long)j * cw, dV = dst + vBase + (long)j * cw;
                for (int x2 = 0; x2 < w; x2 += 2)
                {
                    byte b = *srow++, g = *srow++, r = *srow++; srow++; srow += 4;
                    // Addition binds tighter than >>, so the +128 is included before the shift, as
                    // in the luma formula. Grey input gives 0 before the +128 offset, so U and V
                    // are 128.
                    dU[x2 >> 1] = (byte)((-38 * r - 74 * g + 112 * b + 128 >> 8) + 128);
                    dV[x2 >> 1] = (byte)((112 * r - 94 * g - 18 * b + 128 >> 8) + 128);
                }
            });
        }
        finally { hs.Free(); hd.Free(); }
    }
}
