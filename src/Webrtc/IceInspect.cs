using System.Reflection;

namespace HostAgent.Webrtc;

/// Inspects a SIPSorcery RTCPeerConnection's nominated ICE pair by reflection and tells whether
/// the peer is connected directly (host candidates) or through a relay. This is the single place
/// that knows the candidate type names (`host`, `srflx`, `relay`, `prflx`).
///
/// Each side yields the candidate's `.type` string, or null if anything along the way is missing.
internal static class IceInspect
{
    /// <summary>
    /// Only _rtpIceChannel is looked up as a non-public instance field. The later lookups use the
    /// default public binding.
    /// </summary>
    private const BindingFlags NP = BindingFlags.Instance | BindingFlags.NonPublic;

    /// True when the nominated pair involves a relay candidate on either side.
    public static bool IsRelay(object? pc)
    {
        // An unknown pair counts as not relayed.
        var (local, remote) = Pair(pc);
        return local == "relay" || remote == "relay";
    }

    /// "Direct (LAN)" | "Direct" | "Relayed" | "—". Only connected pairs are interesting, so a failed/in-flight negotiation reads as
    /// "—" rather than a guess.
    public static string ConnType(object? pc)
    {
        var (local, remote) = Pair(pc);
        // Only both sides unknown gives "—". A pair with one unknown side and no relay reads as
        // "Direct".
        if (local is null && remote is null) return "—";
        if (local == "relay" || remote == "relay") return "Relayed";
        // srflx and prflx pairs fall through to plain "Direct".
        if (local == "host" && remote == "host") return "Direct (LAN)";
        return "Direct";
    }

    private static (string? Local, string? Remote) Pair(object? pc)
    {
        try
        {
            if (pc is null) return (null, null);

            // PC → _rtpIceChannel (field holding the nominated candidate info)
            var ch = pc.GetType().GetField("_rtpIceChannel", NP);
            if (ch is null) { WarnOnce("_rtpIceChannel"); return (null, null); }
            var channel = ch.GetValue(pc);
            // A missing channel or nominated entry is a normal pre-connection state, so it returns
            // nulls without a warning.
            if (channel is null) return (null, null);

            // channel.NominatedEntry → LocalCandidate + RemoteCandidate
            var pr = channel.GetType().GetProperty("NominatedEntry");
            if (pr is null) { WarnOnce("NominatedEntry"); return (null, null); }
            var entry = pr.GetValue(channel);
            if (entry is null) return (null, null);

            var lf = entry.GetType().GetField("LocalCandidate");
            var rf = entry.GetType().GetField("RemoteCandidate");
            if (lf is null || rf is null) { WarnOnce("Local/RemoteCandidate"); return (null, null); }

            return (CandType(lf.GetValue(entry)), CandType(rf.GetValue(entry)));
        }
        catch
        {
            // Reflection exceptions degrade to an unknown pair instead of reaching the caller.
            return (null, null);
        }
    }

    /// Once-only warning in the host log if the assumed shape is gone (e.g. after a SIPSorcery
    /// upgrade renamed a field).
    private static bool _warned;
    /// <summary>
    /// Warns at most once per process, so only the first missing member is recorded.
    /// </summary>
    private static void WarnOnce(string missing)
    {
        if (_warned) return;
        _warned = true;
        try
        {
            System.IO.Directory.CreateDirectory(@"C:\ProgramData\DALRIVIO");
            System.IO.File.AppendAllText(@"C:\ProgramData\DALRIVIO\host.log",
                $"{DateTime.Now:HH:mm:ss.fff} [ice] WARN: nominated-pair reflection broke — '{missing}' missing " +
                "(SIPSorcery upgrade?). ConnType and the relay fps cap are degraded until fixed." + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// ToString renders the type value by name. A null at any step yields null.
    /// </summary>
    internal static string? CandType(object? cand)
        => cand?.GetType().GetProperty("type")?.GetValue(cand)?.ToString();
}
