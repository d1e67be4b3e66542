// net48 has no System.Runtime.InteropServices.NativeLibrary. This shim holds only what
// OpenH264Encoder calls. Mono never consults a DllImport resolver: it binds openh264-2.4.1-win64.dll
// through the <dllmap> in App.config, so the resolver registered here is kept but never asked.
namespace System.Runtime.InteropServices;

internal delegate nint DllImportResolver(string libraryName, Reflection.Assembly assembly, DllImportSearchPath? searchPath);

internal static class NativeLibrary
{
    public static void SetDllImportResolver(Reflection.Assembly assembly, DllImportResolver resolver) { }

    public static nint Load(string libraryPath) =>
        throw new DllNotFoundException("NativeLibrary.Load is not available on .NET Framework: " + libraryPath);
}
