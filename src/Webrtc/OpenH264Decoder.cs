/*
 * Turns H.264 byte chunks into BGR24 frames with libopenh264's decoder object, which is reached by
 * reading function pointers from its vtable instead of through exported functions. The constructor
 * runs the encoder type's static constructor so the embedded-library resolver is registered before
 * the first native call. It then creates and initializes the decoder and allocates two unmanaged
 * scratch blocks that every Decode call reuses. Decode hands the pinned input to the no-delay
 * decode slot, reads the picture layout from the buffer-info block at fixed x64 offsets, and
 * converts the I420 planes to packed BGR.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace HostAgent.Webrtc;

/// <summary>
/// Minimal libopenh264 software decoder: Annex-B H.264 in, BGR24 top-down pictures out.
/// </summary>
internal sealed class OpenH264Decoder : IVideoDecoder
{
    // native DLL — NativeLibrary resolver loads the embedded copy (same as OpenH264Encoder)
    private const string Dll = "openh264-2.4.1-win64.dll";
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int WelsCreateDecoder(out nint ppDecoder);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void WelsDestroyDecoder(nint pDecoder);

    // ISVCDecoder vtable: slot 0 Initialize, 1 Uninitialize, 3 DecodeFrameNoDelay
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitFn(nint self, nint param);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int UninitFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DecodeNoDelayFn(nint self, nint src, int srcLen, nint ppDst, nint bufInfo);

    /// <summary>
    /// Native decoder instance. It is zero after a failed Initialize or after Dispose, and Decode
    /// then returns an empty list.
    /// </summary>
    private nint _dec;
    private readonly UninitFn _uninit;
    private readonly DecodeNoDelayFn _decode;
    private nint _ppDst;   // 3 * IntPtr out: dst[3] channel pointers
    private nint _bufInfo; // SBufferInfo
    /// <summary>
    /// Output buffer shared by all calls and only ever grown. The returned array can be longer than
    /// w*h*3, and the next decoded frame overwrites it.
    /// </summary>
    private byte[] _bgr = Array.Empty<byte>();

    /// <summary>
    /// Throws when the library cannot load or the decoder cannot be created or initialized;
    /// H264DecoderFactory catches this and falls back to the Media Foundation decoder.
    /// </summary>
    public OpenH264Decoder()
    {
        // run the encoder type's static ctor so the import resolver + embedded DLL are set up
        RuntimeHelpers.RunClassConstructor(typeof(OpenH264Encoder).TypeHandle);
        if (WelsCreateDecoder(out _dec) != 0 || _dec == nint.Zero)
            throw new InvalidOperationException("WelsCreateDecoder failed");
        // The object's first pointer-sized word is its vtable, and slot n is read at n × pointer
        // size, so slot 3 is at byte 24 on x64.
        var vtbl = Marshal.ReadIntPtr(_dec);
        var init = Marshal.GetDelegateForFunctionPointer<InitFn>(Marshal.ReadIntPtr(vtbl, 0 * nint.Size));
        _uninit = Marshal.GetDelegateForFunctionPointer<UninitFn>(Marshal.ReadIntPtr(vtbl, 1 * nint.Size));
        _decode = Marshal.GetDelegateForFunctionPointer<DecodeNoDelayFn>(Marshal.ReadIntPtr(vtbl, 3 * nint.Size));

        // The parameter block is only needed during Initialize, so it is zeroed in 8-byte steps,
        // given its one non-zero byte, and freed right after the call.
        var param = Marshal.AllocHGlobal(32);
        try
        {
            for (int i = 0; i < 32; i += 8) Marshal.WriteInt64(param, i, 0);
            Marshal.WriteByte(param, 12, 255);
            int rc = init(_dec, param);
            if (rc != 0)
            {
                try { WelsDestroyDecoder(_dec); } catch { }
                // Zeroing the handle here keeps Dispose from calling Uninitialize or destroy on an
                // instance that is already gone.
                _dec = nint.Zero;
                throw new InvalidOperationException("OpenH264 decoder Initialize rc=" + rc);
            }
        }
        finally { Marshal.FreeHGlobal(param); }

        _ppDst = Marshal.AllocHGlobal(3 * nint.Size);
        _bufInfo = Marshal.AllocHGlobal(72); // sizeof(SBufferInfo) on x64
    }

    public List<(int w, int h, byte[] bgr)> Decode(byte[] h264)
    {
        var output = new List<(int, int, byte[])>();
        if (h264 == null || h264.Length == 0 || _dec == nint.Zero) return output;

        var pin = GCHandle.Alloc(h264, GCHandleType.Pinned);
        try
        {
            // Clearing the status before decoding keeps a status from the previous call from being
            // read as a new frame.
            for (int i = 0; i < 24; i++) Marshal.WriteByte(_bufInfo, i, 0); // iBufferStatus at offset 0
            Marshal.WriteInt32(_bufInfo, 0, 0);
            if (_decode(_dec, pin.AddrOfPinnedObject(), h264.Length, _ppDst, _bufInfo) != 0) return output;
            if (Marshal.ReadInt32(_bufInfo, 0) != 1) return output; // no complete frame yet
            // SBufferInfo: int iWidth@24, iHeight@28, iStride[2]@36,40, pDst[3] nint@48,56,64.
            int w = Marshal.ReadInt32(_bufInfo, 24), h = Marshal.ReadInt32(_bufInfo, 28);
            int sy = Marshal.ReadInt32(_bufInfo, 36), suv = Marshal.ReadInt32(_bufInfo, 40);
            nint pY = Marshal.ReadIntPtr(_bufInfo, 48), pU = Marshal.ReadIntPtr(_bufInfo, 56), pV = Marshal.ReadIntPtr(_bufInfo, 64);
            if (w <= 0 || h <= 0 || pY == 0 || pU == 0 || pV == 0) return output;
            // For example, 1920×1080 needs 6,220,800 bytes, three per pixel with no row padding.
            int need = w * h * 3;
            if (_bgr.Length < need) _bgr = new byte[need];
            I420ToBgr(pY, pU, pV, sy, suv, w, h, _bgr);
            output.Add((w, h, _bgr));
            return output; // NoDelay: one output per Decode call
        }
        finally { pin.Free(); }
    }

    private static unsafe void I420ToBgr(nint pY, nint pU, nint pV, int sy, int suv, int w, int h, byte[] bgr)
    {
        byte* Y = (byte*)pY, U = (byte*)pU, V = (byte*)pV;
        var hd = GCHandle.Alloc(bgr, GCHandleType.Pinned);
        try
        {
            byte* dst = (byte*)hd.AddrOfPinnedObject();
            // BT.601 limited-range, matching the encoder's BGRA→I420 conversion.
            // Parallel over rows.
            Parallel.For(0, h, yy =>
            {
                // I420 chroma has half the rows and half the columns, so rows 4 and 5 both read
                // chroma row 2, and columns 6 and 7 share chroma sample 3.
                byte* ySrc = Y + (long)yy * sy;
                byte* uRow = U + (long)(yy >> 1) * suv;
                byte* vRow = V + (long)(yy >> 1) * suv;
                byte* dstRow = dst + (long)yy * w * 3;
                for (int xx = 0; xx < w; xx++)
                {
                    int c = ySrc[xx] - 16;
                    int cx = xx >> 1;
                    int d = uRow[cx] - 128, e = vRow[cx] - 128;
                    // Worked example: Y=235 and U=V=128 give c=219 and d=e=0, so each channel is
                    // (298×219+128)>>8 = 255, which is white. Y=16 gives 0 on all channels, which
                    // is black.
                    int b = (298 * c + 516 * d + 128) >> 8;
                    int g = (298 * c - 100 * d - 208 * e + 128) >> 8;
                    int r = (298 * c + 409 * e + 128) >> 8;
                    dstRow[0] = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
                    dstRow[1] = (byte)(g < 0 ? 0 : g > 255 ? 255 : g);
                    dstRow[2] = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
                    dstRow += 3;
                }
            });
        }
        finally { hd.Free(); }
    }

    public void Dispose()
    {
        // Uninitialize runs before destroy. Each is wrapped separately so a failure in one still
        // lets the other run and the buffers get freed.
        try { if (_dec != nint.Zero) _uninit(_dec); } catch { }
        try { if (_dec != nint.Zero) WelsDestroyDecoder(_dec); } catch { }
        _dec = nint.Zero;
        if (_ppDst != nint.Zero) { Marshal.FreeHGlobal(_ppDst); _ppDst = nint.Zero; }
        if (_bufInfo != nint.Zero) { Marshal.FreeHGlobal(_bufInfo); _bufInfo = nint.Zero; }
    }
}
