using System.Runtime.InteropServices;

namespace HostAgent.Webrtc;

/// ICodecAPI of an encoder MFT, bound by QueryInterface on the transform's IUnknown and called
/// through its COM vtable (IUnknown's three slots, then IsSupported … SetValue at slot 9).
internal sealed class CodecApi : IDisposable
{
    public static readonly Guid AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    private const ushort VT_UI4 = 19;

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct Variant
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public uint ulVal;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetValueFn(nint self, ref Guid api, ref Variant value);

    private nint _api;
    private readonly SetValueFn _setValue;

    private CodecApi(nint api)
    {
        _api = api;
        _setValue = Marshal.GetDelegateForFunctionPointer<SetValueFn>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(api), 9 * nint.Size));
    }

    /// Null when the transform does not expose ICodecAPI.
    public static CodecApi? TryBind(nint transform)
    {
        if (transform == nint.Zero || Marshal.QueryInterface(transform, ref IID_ICodecAPI, out nint api) != 0 || api == nint.Zero) return null;
        return new CodecApi(api);
    }

    /// True when the encoder accepted the value (S_OK).
    public bool SetUInt32(Guid api, uint value)
    {
        if (_api == nint.Zero) return false;
        var v = new Variant { vt = VT_UI4, ulVal = value };
        return _setValue(_api, ref api, ref v) == 0;
    }

    public void Dispose()
    {
        if (_api != nint.Zero) { Marshal.Release(_api); _api = nint.Zero; }
    }
}
