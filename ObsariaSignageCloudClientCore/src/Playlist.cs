using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.ClientCore.Weather;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>The source of the outputs this machine reports.</summary>
public interface IOutputInventory
{
    IReadOnlyList<OutputInfo> Enumerate();
}

/// <summary>Which zone and campaign an entry plays for: proof of play reports it back.</summary>
public sealed record PlaylistAttribution(string ZoneId, string CampaignId);

/// <summary>A cached asset an entry plays: its hash, size and MIME, and its cache file once the
/// asset is stored (null before).</summary>
public sealed record PlaylistAsset(string Sha256, long Size, string Mime, string? LocalPath = null);

/// <summary>Video playback details.</summary>
public sealed record PlaylistVideo(bool Muted);

/// <summary>A web page or bundled widget, by its URL.</summary>
public sealed record PlaylistWeb(string Url);

/// <summary>A weather zone: where, in which units, drawn in which style, named how.</summary>
public sealed record PlaylistWeather(int LatE6, int LonE6, WeatherUnits Units, WeatherStyle Style, string Place);

/// <summary>
/// One schedule entry (the 1.1 body's <c>entries</c>): the content one zone plays in turn for
/// <see cref="DurationMs"/>. Exactly one of the content parts is set for its kind (an image has
/// only its asset; a video has its asset and <see cref="Video"/>).
/// </summary>
public sealed record PlaylistEntry(
    string Id,
    string Kind,
    int DurationMs,
    PlaylistAttribution? Attribution,
    PlaylistAsset? Asset = null,
    PlaylistVideo? Video = null,
    PlaylistWeb? Web = null,
    PlaylistWeather? Weather = null)
{
    /// <summary>The entries of a schedule body; a body without <c>entries</c> has none. An entry
    /// whose kind lacks its content throws <see cref="ProtocolException"/>.</summary>
    public static IReadOnlyList<PlaylistEntry> ParseAll(JsonObject body)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (body["entries"] is not JsonArray entries) return Array.Empty<PlaylistEntry>();
        var list = new List<PlaylistEntry>();
        foreach (var node in entries)
        {
            var e = node as JsonObject ?? throw new ProtocolException("entry_malformed");
            string kind = TrustAnchor.Str(e, "kind");
            PlaylistAsset? asset = e["asset"] is JsonObject a
                ? new PlaylistAsset(TrustAnchor.Str(a, "sha256"), StrictJson.Int64(a, "size"), TrustAnchor.Str(a, "mime"))
                : null;
            var entry = new PlaylistEntry(TrustAnchor.Str(e, "id"), kind, (int)StrictJson.Int64(e, "duration_ms"),
                new PlaylistAttribution(TrustAnchor.Str(e, "zone_id"), TrustAnchor.Str(e, "campaign_id")));
            list.Add(kind switch
            {
                "image" => entry with { Asset = asset ?? throw new ProtocolException("missing_field:asset") },
                "video" => entry with
                {
                    Asset = asset ?? throw new ProtocolException("missing_field:asset"),
                    Video = new PlaylistVideo(e["muted"] is JsonValue m && m.TryGetValue<bool>(out var muted) && muted),
                },
                "web" => entry with { Web = new PlaylistWeb(TrustAnchor.Str(e, "url")) },
                "weather" => entry with { Weather = ReadWeather(e["weather"] as JsonObject ?? throw new ProtocolException("missing_field:weather")) },
                _ => throw new ProtocolException("entry_kind_unknown"),
            });
        }
        return list;
    }

    private static PlaylistWeather ReadWeather(JsonObject w) => new(
        (int)StrictJson.Int64(w, "lat_e6"), (int)StrictJson.Int64(w, "lon_e6"),
        TrustAnchor.Str(w, "units") == "imperial" ? WeatherUnits.Imperial : WeatherUnits.Metric,
        TrustAnchor.Str(w, "style") switch
        {
            "current" => WeatherStyle.Current,
            "hourly" => WeatherStyle.Hourly,
            _ => WeatherStyle.Daily,
        },
        TrustAnchor.Str(w, "place"));
}
