using Vortice.MediaFoundation;

namespace HostAgent.Webrtc;

/// Picks the H.264 encoder: the GPU hardware MFT for validated vendors (or when forced), else
/// OpenH264, else the Windows software MFT.
internal static class H264EncoderFactory
{
    /// <summary>
    /// Only the exact value "1" enables either override. When both are set, forcing software wins
    /// in WillUseHardware.
    /// </summary>
    private static bool ForceSw => Environment.GetEnvironmentVariable("DALRIVIO_FORCE_SW_ENCODER") == "1";
    private static bool ForceHw => Environment.GetEnvironmentVariable("DALRIVIO_FORCE_HW") == "1";

    /// True when the named GPU encoder is to be used: never when software is forced, always when
    /// hardware is forced, otherwise only for NVIDIA and AMD.
    public static bool WillUseHardware(string? name) =>
        !ForceSw && !string.IsNullOrEmpty(name) &&
        (ForceHw || name.ToUpperInvariant().Contains("NVIDIA") || name.ToUpperInvariant().Contains("AMD"));

    /// Friendly name of the first hardware H.264 encoder MFT, or null when there is none. Only
    /// enumerates and reads the name; the MFT is not activated.
    public static string? HardwareEncoderName()
    {
        // Any failure, including Media Foundation startup, yields null, so Create goes straight to
        // software.
        try
        {
            Mfg.EnsureStarted();
            var info = new RegisterTypeInfo { GuidMajorType = Mfg.MajorVideo, GuidSubtype = Mfg.H264 };
            MediaFactory.MFTEnumEx(Mfg.VideoEncoderCategory,
                HwH264Encoder.MftEnumFlags,
                null, info, out var pActivate, out uint count);
            if (count == 0) return null;
            try
            {
                using var act = new IMFActivate(System.Runtime.InteropServices.Marshal.ReadIntPtr(pActivate));
                // "GPU" contains neither vendor name, so an unnamed encoder is used only when
                // hardware is forced.
                try { return act.GetString(Mfg.MFT_FRIENDLY_NAME); }
                catch { return "GPU"; }
            }
            finally
            {
                for (int i = 1; i < count; i++) System.Runtime.InteropServices.Marshal.Release(System.Runtime.InteropServices.Marshal.ReadIntPtr(pActivate, i * IntPtr.Size));
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pActivate);
            }
        }
        catch { return null; }
    }

    public static IVideoEncoder Create(int w, int h, int fps, int bitrate, Action<string> log)
    {
        // The MFTs are enumerated here and again inside the HwH264Encoder constructor. Both take
        // the first entry.
        string? vendor = HardwareEncoderName();
        bool useHw = WillUseHardware(vendor);
        if (useHw)
        {
            try
            {
                var hw = new HwH264Encoder(w, h, fps, bitrate);
                log($"[encoder] using GPU hardware encoder: {hw.Name}");
                return hw;
            }
            catch (Exception e) { log($"[encoder] hardware init failed ({e.Message}); using software"); }
        }
        else if (ForceSw)
        {
            log("[encoder] forced software (DALRIVIO_FORCE_SW_ENCODER=1)");
        }
        else if (!string.IsNullOrEmpty(vendor))
        {
            log($"[encoder] GPU encoder '{vendor}' not yet validated for hardware encode — using software (set DALRIVIO_FORCE_HW=1 to try it)");
        }

        // Reached on a hardware init failure, when hardware is forced off, or when the vendor is
        // not validated.
        try
        {
            var oh = new OpenH264Encoder(w, h, fps, bitrate);
            log($"[encoder] using {oh.Name}");
            return oh;
        }
        catch (Exception e) { log($"[encoder] OpenH264 unavailable ({e.Message}); falling back to Windows software MFT"); }
        // Last resort: exceptions from the Windows software MFT propagate to the caller.
        return new MfH264Encoder(w, h, fps, bitrate);
    }
}
