namespace Obsaria.Signage.Cloud.ClientCore.Rendering;

/// <summary>The pure zone-media plan: which zones may spend a browser process on their
/// content -- largest area first, ties in layout order -- and which zone's unmuted video keeps
/// its audio. At most <see cref="ZoneMedia.MaxConcurrentBrowserZones"/> zones are given one by
/// default; the other zones that need a browser are listed as over the bound.</summary>
/// <param name="BrowserZones">The zones that may use a browser; membership is the allocation.</param>
/// <param name="OverCapZones">The zones needing a browser beyond the bound.</param>
/// <param name="AudioZoneId">The unmuted video owner when it is one of
/// <paramref name="BrowserZones"/>; null when the audio zone fell over the bound or no video
/// plays unmuted.</param>
public sealed record ZoneMediaPlan(
    ISet<string> BrowserZones,
    ISet<string> OverCapZones,
    string? AudioZoneId
)
{
    /// <summary>The plan when there is no browser content at all: nothing confined, no audio.</summary>
    public static readonly ZoneMediaPlan Empty = new(
        new HashSet<string>(),
        new HashSet<string>(),
        null
    );

    /// <summary>Whether a zone may spend a browser process on its content.
    /// Preconditions: none. Effects: none.</summary>
    public bool MayUseBrowser(string zoneId) => BrowserZones.Contains(zoneId);

    /// <summary>The mute flag a video wears on one zone: the playlist's own flag, forced on
    /// everywhere but the audio zone. Preconditions: none. Effects: none.</summary>
    public bool IsMuted(string zoneId, PlaylistVideo video) =>
        video.Muted || !string.Equals(zoneId, AudioZoneId, StringComparison.Ordinal);
}

/// <summary>Builds a <see cref="ZoneMediaPlan"/> from a frame's zones and entries. Stateless:
/// the plan is a pure value of frame content.</summary>
public static class ZoneMedia
{
    /// <summary>The default per-display bound on zones that may use a browser process.</summary>
    public const int MaxConcurrentBrowserZones = 4;

    /// <summary>Whether an entry needs a browser at all -- web or video content does; everything
    /// else does not. Preconditions: none. Effects: none.</summary>
    public static bool NeedsBrowser(PlaylistEntry entry) => entry.Web is not null || entry.Video is not null;

    /// <summary>Plan a frame's media placement. Preconditions: <paramref name="zones"/> in layout
    /// order; <paramref name="entries"/> the frame's content list, browser-needing entries
    /// attributed to their zone. Effects: none.</summary>
    public static ZoneMediaPlan Plan(
        IReadOnlyList<ZonePlan> zones,
        IReadOnlyList<PlaylistEntry> entries,
        int cap = MaxConcurrentBrowserZones
    )
    {
        ArgumentNullException.ThrowIfNull(zones);
        ArgumentNullException.ThrowIfNull(entries);
        // A cap of zero is allowed and puts every browser-needing zone over the bound with no
        // audio zone.
        if (cap < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cap));
        }

        // Only zones with at least one browser-needing entry attributed to them enter the ranking;
        // entries with no attribution are never counted.
        var order = zones
            .Select((z, i) => (Zone: z, Index: i))
            .Where(x => entries.Any(e => NeedsBrowser(e) && e.Attribution?.ZoneId == x.Zone.Id))
            .OrderByDescending(x => (long)Math.Max(0, x.Zone.WPx) * Math.Max(0, x.Zone.HPx))
            .ThenBy(x => x.Index)
            .Select(x => x.Zone.Id)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var browser = new HashSet<string>(order.Take(cap), StringComparer.Ordinal);
        var over = new HashSet<string>(order.Skip(cap), StringComparer.Ordinal);
        // Audio is only sought within the capped set, so with cap 4 an unmuted video on the
        // fifth-largest zone yields null rather than sound from a zone without a browser.
        var audioZone = order
            .Take(cap)
            .FirstOrDefault(id =>
                entries.Any(e => e.Video is { Muted: false } && e.Attribution?.ZoneId == id)
            );
        return new ZoneMediaPlan(browser, over, audioZone);
    }
}
