/*
 * Converts a JSON object's `iceServers` array into SIPSorcery ICE servers, returning the caller's
 * fallback list whenever nothing usable comes out.
 */
using SIPSorcery.Net;

namespace HostAgent.Webrtc;

/// Turns the web app's ICE payload (`{ iceServers: [{urls, username, credential}] }`) into
/// SIPSorcery `RTCIceServer`s, falling back to the given defaults.
internal static class IceUtil
{
    public static List<RTCIceServer> Parse(System.Text.Json.JsonElement payload, List<RTCIceServer> fallback)
    {
        // A non-object payload, a missing key or a non-array value returns the fallback instance
        // itself.
        if (payload.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !payload.TryGetProperty("iceServers", out var arr) ||
            arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            return fallback;

        var list = new List<RTCIceServer>();
        foreach (var s in arr.EnumerateArray())
        {
            // Entries without a string `urls` (for example an array of URLs) are skipped; username
            // and credential stay optional.
            if (s.TryGetProperty("urls", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var srv = new RTCIceServer { urls = u.GetString() };
                if (s.TryGetProperty("username", out var us) && us.ValueKind == System.Text.Json.JsonValueKind.String)
                    srv.username = us.GetString();
                if (s.TryGetProperty("credential", out var cr) && cr.ValueKind == System.Text.Json.JsonValueKind.String)
                    srv.credential = cr.GetString();
                list.Add(srv);
            }
        }
        // An empty array or one with only skipped entries, such as `[{urls: []}]`, yields the
        // fallback.
        return list.Count > 0 ? list : fallback;
    }
}
