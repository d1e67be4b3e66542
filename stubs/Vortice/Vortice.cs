// Stand-in for Vortice.MediaFoundation, Vortice.Direct3D11, Vortice.DXGI, Vortice.Direct3D and
// SharpGen.Runtime (no net48 build of them is served). Media Foundation and Direct3D are parts of
// Windows: MFStartup and CreateDXGIFactory1 throw "not available on this machine", so the program
// takes its OpenH264 paths, as on a Windows box without them. Only the members that Hw.cs,
// HwH264Encoder.cs and H264EncoderFactory.cs call are here; none is reached past those two.
namespace SharpGen.Runtime
{
    /// <summary>
    /// Each native entry point throws PlatformNotSupportedException instead of calling into
    /// Windows, so no object here ever wraps a live COM interface. Result and SharpGenException
    /// still treat a negative HRESULT as failure, as SharpGen does.
    /// </summary>
    public readonly struct Result
    {
        public Result(int code) => Code = code;
        public int Code { get; }
        public bool Failure => Code < 0;
        public void CheckError() { if (Failure) throw new SharpGenException(this); }
    }

    public class SharpGenException : Exception
    {
        public SharpGenException(Result r) : base($"HRESULT 0x{r.Code:X8}") => ResultCode = r;
        public Result ResultCode { get; }
    }

    public class CppObject : IDisposable
    {
        internal static Exception Unavailable() => new PlatformNotSupportedException("Media Foundation / Direct3D is not available on this machine");
        /// <summary>
        /// This stub throws here, where SharpGen returns the native pointer that the object wraps.
        /// </summary>
        public nint NativePointer => throw Unavailable();
        /// <summary>
        /// Dispose does nothing in this stub, whereas SharpGen's CppObject releases the native
        /// object it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public class ComObject : CppObject
    {
        public T QueryInterface<T>() where T : ComObject => throw Unavailable();
    }
}

namespace Vortice.MediaFoundation
{
    using SharpGen.Runtime;

    public static class MediaFactory
    {
        public static Result MFStartup() => throw CppObject.Unavailable();
        public static Result MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType, out nint activates, out uint count) => throw CppObject.Unavailable();
        public static IMFMediaType MFCreateMediaType() => throw CppObject.Unavailable();
        public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw CppObject.Unavailable();
        public static IMFSample MFCreateSample() => throw CppObject.Unavailable();
    }

    public class RegisterTypeInfo
    {
        public Guid GuidMajorType;
        public Guid GuidSubtype;
    }

    public enum TMessageType { MessageCommandDrain, MessageSetD3DManager, MessageNotifyBeginStreaming, MessageNotifyEndOfStream, MessageNotifyStartOfStream }
    public enum ProcessOutputFlags { None }
    public enum MediaEventTypes { TransformNeedInput, TransformHaveOutput }

    public static class TransformAttributeKeys
    {
        public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    }

    public struct OutputDataBuffer
    {
        public int StreamID;
        public IMFSample? Sample;
    }

    public struct OutputStreamInfo
    {
        public int Flags;
        public int Size;
    }

    public class IMFActivate : ComObject
    {
        public IMFActivate(nint nativePointer) => throw Unavailable();
        public string GetString(Guid key) => throw Unavailable();
        public T ActivateObject<T>() where T : ComObject => throw Unavailable();
    }

    public class IMFAttributes : ComObject
    {
        public void Set(Guid key, bool value) => throw Unavailable();
        public void Set(Guid key, uint value) => throw Unavailable();
        public void Set(Guid key, ulong value) => throw Unavailable();
        public void Set(Guid key, Guid value) => throw Unavailable();
        public Guid GetGUID(Guid key) => throw Unavailable();
        public ulong GetUInt64(Guid key) => throw Unavailable();
    }

    public class IMFMediaType : IMFAttributes { }

    public class IMFMediaBuffer : ComObject
    {
        public int CurrentLength { get => throw Unavailable(); set => throw Unavailable(); }
        public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw Unavailable();
        public void Unlock() => throw Unavailable();
    }

    public class IMFSample : IMFAttributes
    {
        public long SampleTime { get => throw Unavailable(); set => throw Unavailable(); }
        public long SampleDuration { get => throw Unavailable(); set => throw Unavailable(); }
        public void AddBuffer(IMFMediaBuffer buffer) => throw Unavailable();
        public IMFMediaBuffer ConvertToContiguousBuffer() => throw Unavailable();
    }

    public class IMFTransform : ComObject
    {
        public IMFAttributes Attributes => throw Unavailable();
        public void SetInputType(int streamId, IMFMediaType type, int flags) => throw Unavailable();
        public void SetOutputType(int streamId, IMFMediaType type, int flags) => throw Unavailable();
        public IMFMediaType GetInputAvailableType(int streamId, int typeIndex) => throw Unavailable();
        public IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) => throw Unavailable();
        public OutputStreamInfo GetOutputStreamInfo(int streamId) => throw Unavailable();
        public void ProcessMessage(TMessageType message, nuint param) => throw Unavailable();
        public void ProcessInput(int streamId, IMFSample sample, int flags) => throw Unavailable();
        public Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffers, out int status) => throw Unavailable();
    }

    public class IMFMediaEvent : ComObject
    {
        public MediaEventTypes EventType => throw Unavailable();
    }

    public class IMFMediaEventGenerator : ComObject
    {
        public IMFMediaEvent GetEvent(int flags) => throw Unavailable();
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown }
    public enum FeatureLevel { Level_11_0, Level_11_1 }
}

namespace Vortice.DXGI
{
    using SharpGen.Runtime;

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : ComObject => throw CppObject.Unavailable();
    }

    public class IDXGIAdapter1 : ComObject { }

    public class IDXGIFactory1 : ComObject
    {
        public Result EnumAdapters1(int index, out IDXGIAdapter1 adapter) => throw Unavailable();
    }
}

namespace Vortice.Direct3D11
{
    using SharpGen.Runtime;
    using Vortice.Direct3D;
    using Vortice.DXGI;

    [Flags]
    public enum DeviceCreationFlags { BgraSupport = 0x20, VideoSupport = 0x800 }

    public class ID3D11Device : ComObject { }

    public class ID3D11Multithread : ComObject
    {
        public bool SetMultithreadProtected(bool protect) => throw Unavailable();
    }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter1 adapter, DriverType driverType, DeviceCreationFlags flags, FeatureLevel[] featureLevels, out ID3D11Device device) => throw CppObject.Unavailable();
    }
}
