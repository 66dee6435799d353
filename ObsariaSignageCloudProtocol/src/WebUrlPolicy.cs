using System.Net;
using System.Net.Sockets;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// The client's pre-fetch gate for any cloud-supplied URL string, plus exact shape checks for
/// the supported framed video players.
/// </summary>
public static class WebUrlPolicy
{
    /// <summary>
    /// Host names that are always blocked, together with any subdomain of them
    /// (loopback and cloud metadata endpoints).
    /// </summary>
    private static readonly string[] BlockedNames =
    {
        "localhost", "metadata.google.internal", "metadata", "instance-data",
        "metadata.azure.com", "metadata.tencentyun.com",
    };

    /// <summary>
    /// Pre-fetch allow-check for a cloud-supplied URL string. Rejection order: length →
    /// parse → https-only → default port → userinfo → non-ASCII host → blocked host.
    /// </summary>
    public static bool IsAllowed(string url, out Uri? uri)
    {
        uri = null;
        // URLs longer than 2048 characters are rejected before parsing, which caps the work done
        // on cloud-supplied strings.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)) return false;
        if (!parsed.IsDefaultPort) return false;
        if (parsed.UserInfo.Length != 0) return false; // host-confusion guard
        foreach (var ch in parsed.Host) // non-ASCII hostnames rejected
            if (ch > 127) return false;
        // The ASCII host form is checked, so the blocked-name suffix matching is done on the form
        // the fetch would use.
        if (IsBlockedHost(parsed.IdnHost)) return false;
        uri = parsed;
        return true;
    }

    public static bool IsYouTubeEmbed(string url)
    {
        if (!IsAllowed(url, out var uri) || uri is null) return false;
        if (!string.Equals(uri.IdnHost, "www.youtube-nocookie.com", StringComparison.OrdinalIgnoreCase)) return false;
        if (uri.Fragment.Length != 0) return false;
        var path = uri.AbsolutePath;
        if (!path.StartsWith("/embed/", StringComparison.Ordinal)) return false;
        // Seven characters is the length of "/embed/"; the rest of the path must be exactly one of
        // the three shapes, so extra segments fail.
        var target = path[7..];
        // Three accepted shapes: a channel live stream, a playlist, or a single 11-char video id.
        if (target == "live_stream") return IsYouTubeChannelQuery(uri.Query);
        if (target == "videoseries") return IsYouTubePlaylistQuery(uri.Query);
        // A single video must not carry a query.
        return uri.Query.Length == 0 && target.Length == 11 && target.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
    }

    /// <summary>A playlist id: 12 to 42 characters starting with "PL", ASCII letters, digits,
    /// '-' and '_' only.</summary>
    public static bool IsYouTubePlaylistId(string? id)
    {
        return id is not null && id.Length is >= 12 and <= 42 && id.StartsWith("PL", StringComparison.Ordinal)
            && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
    }

    /// <summary>
    /// The exact playlist query IsYouTubeEmbed accepts: a valid <c>list</c> id plus, optionally,
    /// single-digit player parameters from a fixed set; no duplicate or other keys.
    /// </summary>
    private static bool IsYouTubePlaylistQuery(string query)
    {
        // Only the keys listed here, plus list, are accepted; each value other than list's must be
        // exactly one ASCII digit.
        string[] playerParameters = { "autoplay", "loop", "mute", "controls", "rel", "playsinline", "modestbranding" };
        var raw = query.TrimStart('?');
        if (raw.Length == 0) return false;
        string? list = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in raw.Split('&'))
        {
            var eq = pair.IndexOf('=');
            // Each pair needs a non-empty key and a non-empty value, so "a", "=1" and "a=" all
            // fail; an empty pair from "&&" fails the same way.
            if (eq <= 0 || eq == pair.Length - 1) return false;
            var key = pair[..eq];
            var value = pair[(eq + 1)..];
            if (!seen.Add(key)) return false;
            if (key == "list") list = value;
            else if (Array.IndexOf(playerParameters, key) < 0 || value.Length > 1 || !char.IsAsciiDigit(value[0])) return false;
        }
        // list must be present; a query made only of player parameters fails here.
        return IsYouTubePlaylistId(list);
    }

    /// <summary>
    /// The exact Vimeo player shape: an allowed URL on the player.vimeo.com host with no
    /// fragment, path == /video/{numeric id}, and a query that is empty or made only of the
    /// standard embed parameters (single digits) and an optional alphanumeric <c>h</c> hash —
    /// no duplicate keys, no other keys.
    /// </summary>
    public static bool IsVimeoPlayer(string url)
    {
        if (!IsAllowed(url, out var uri) || uri is null) return false;
        if (!string.Equals(uri.IdnHost, "player.vimeo.com", StringComparison.OrdinalIgnoreCase)) return false;
        if (uri.Fragment.Length != 0) return false;
        var segments = uri.AbsolutePath.Split('/');
        // "" + "video" + one numeric id of at most 12 digits.
        if (segments.Length != 3 || segments[0].Length != 0 || segments[1] != "video"
            || segments[2].Length is 0 or > 12 || !segments[2].All(char.IsAsciiDigit)) return false;
        string[] playerParameters = { "autoplay", "loop", "muted", "background", "controls", "title", "byline", "portrait", "dnt" };
        var raw = uri.Query.TrimStart('?');
        // With no query string, the player URL passes on path alone; the parameter checks below
        // apply only when a query is present.
        if (raw.Length == 0) return true; // the bare player URL
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in raw.Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0 || eq == pair.Length - 1) return false;
            var key = pair[..eq];
            var value = pair[(eq + 1)..];
            if (!seen.Add(key)) return false; // strict duplicate-key rejection
            if (key == "h")
            {
                // The h value must be 6 to 20 ASCII letters or digits.
                if (value.Length is < 6 or > 20 || !value.All(char.IsAsciiLetterOrDigit)) return false;
            }
            else if (Array.IndexOf(playerParameters, key) < 0 || value.Length > 1 || !char.IsAsciiDigit(value[0]))
                return false;
        }
        return true;
    }

    /// <summary>Either supported player shape (YouTube embed or Vimeo player).</summary>
    public static bool IsFramedEmbed(string url) => IsYouTubeEmbed(url) || IsVimeoPlayer(url);

    /// <summary>
    /// A channel id: exactly 24 characters starting with "UC", ASCII letters, digits, '-' and
    /// '_' only.
    /// </summary>
    public static bool IsYouTubeChannelId(string? id)
    {
        return id is not null && id.Length == 24 && id.StartsWith("UC", StringComparison.Ordinal)
            && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
    }

    /// <summary>
    /// The exact live-stream query IsYouTubeEmbed accepts: a valid <c>channel</c> id plus,
    /// optionally, single-digit player parameters from a fixed set; no duplicate or other keys.
    /// </summary>
    private static bool IsYouTubeChannelQuery(string query)
    {
        string[] iframeApi = { "channel", "autoplay", "mute", "controls", "modestbranding", "rel",
            "playsinline", "iv_load_policy", "disablekb", "fs" };
        var raw = query.TrimStart('?');
        if (raw.Length == 0) return false;
        string? channel = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in raw.Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq <= 0 || eq == pair.Length - 1) return false;
            var key = pair[..eq];
            var value = pair[(eq + 1)..];
            // Here channel sits in the same allow-list as the player parameters, unlike the
            // playlist check, which handles list apart from the others.
            if (Array.IndexOf(iframeApi, key) < 0 || !seen.Add(key)) return false;
            if (key == "channel") channel = value;
            else if (value.Length > 1 || !char.IsAsciiDigit(value[0])) return false;
        }
        return IsYouTubeChannelId(channel);
    }

    public static string OriginOf(Uri uri) => (uri.Scheme + "://" + uri.Authority).ToLowerInvariant();

    /// <summary>Syntactic block of loopback, private, link-local, metadata and other special-use
    /// hosts. Normalises the host first (trim, strip IPv6 brackets, drop trailing dots,
    /// lowercase, strip an IPv6 zone id, map IPv4-mapped IPv6 to IPv4). A hostname outside the
    /// blocked names returns false here — no DNS resolution is done.</summary>
    public static bool IsBlockedHost(string host)
    {
        // Empty or whitespace-only hosts count as blocked.
        if (string.IsNullOrWhiteSpace(host)) return true;
        // Brackets and trailing dots are removed so that "[::1]" and "localhost." match the same
        // rules as their bare forms.
        var h = host.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        if (h.Length == 0) return true;
        foreach (var blocked in BlockedNames)
            if (h == blocked || h.EndsWith("." + blocked, StringComparison.Ordinal))
                return true;
        if (h.EndsWith(".localhost", StringComparison.Ordinal)
            || h.EndsWith(".internal", StringComparison.Ordinal)
            || h.EndsWith(".local", StringComparison.Ordinal))
            return true;
        // The zone id is removed only after the name checks, so "fe80::1%eth0" parses as an
        // address below.
        var pct = h.IndexOf('%', StringComparison.Ordinal);
        if (pct >= 0) h = h[..pct];
        if (!IPAddress.TryParse(h, out var ip)) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
            return true;
        var bytes = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            if (bytes[0] == 0 || bytes[0] == 10 || bytes[0] >= 224) return true;                    // 0/8, 10/8, 224+
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) return true;                  // 100.64/10 CGNAT
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;                   // 172.16/12
            if (bytes[0] == 192 && bytes[1] == 168) return true;                                    // 192.168/16
            if (bytes[0] == 169 && bytes[1] == 254) return true;                                    // link-local/IMDS
            if (bytes[0] == 198 && bytes[1] is 18 or 19) return true;                               // 198.18/15 benchmarking
            if (bytes[0] == 192 && bytes[1] == 0 && bytes[2] == 0) return true;                     // 192.0.0/24 IANA
            return false;
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return true;
            if (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80) return true;                         // link-local fe80::/10
            if ((bytes[0] & 0xfe) == 0xfc) return true;                                             // unique-local fc00::/7
            if (bytes[0] == 0x20 && bytes[1] == 0x02) return true;                                  // 2002::/16 6to4
            if (bytes[0] == 0 && bytes[1] == 0x64 && bytes[2] == 0xff && bytes[3] == 0x9b) return true; // 64:ff9b::/96 NAT64
            var ipv4Compatible = true;
            // An address with its first 12 bytes all zero, an IPv4-compatible form such as
            // ::a00:1, is blocked outright instead of having its embedded IPv4 part checked.
            for (var i = 0; i < 12; i++) if (bytes[i] != 0) { ipv4Compatible = false; break; }
            return ipv4Compatible;
        }
        return false;
    }
}
