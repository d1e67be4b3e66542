// net48 lacks the .NET 5+ members that the sources call; these extension members give them the
// same meaning, so the calling lines stay as written. ProcessPath has no value on .NET Framework:
// callers fall back to Application.ExecutablePath.
using System.IO;

namespace HostAgent;

internal static class Compat
{
    extension(Environment)
    {
        public static string? ProcessPath => null;
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;
    }

    extension(nint)
    {
        public static nint Zero => 0;
        public static int Size => IntPtr.Size;
    }

    extension(nint p)
    {
        public long ToInt64() => (long)p;
    }

    extension(Stream s)
    {
        public void ReadExactly(byte[] buffer)
        {
            for (int n = 0; n < buffer.Length;)
            {
                int r = s.Read(buffer, n, buffer.Length - n);
                if (r <= 0) throw new EndOfStreamException();
                n += r;
            }
        }
    }
}
