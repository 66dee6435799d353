namespace Obsaria.Signage.Cloud.ClientCore.Rendering;

/// <summary>What one browser-content failure obliges: advance the frame only while the zone
/// has more than one entry or the zone has just been disabled, and park the zone for the rest
/// of the session once its consecutive-failure threshold is reached (or creation already
/// failed). The threshold is <see cref="ZoneWebFailureGuard.MaxConsecutiveFailures"/>.</summary>
public readonly record struct ZoneFailureAction(bool AdvanceNow, bool BrowserDisabled);

/// <summary>Counts consecutive browser-content failures per zone, decides each failure's
/// action, and resets a zone's count on that zone's next clean resolution (not on any other
/// zone's success). Effects: none beyond its own counters.</summary>
public sealed class ZoneWebFailureGuard
{
    /// <summary>The consecutive-failure threshold that disables a zone's browser content.</summary>
    public const int MaxConsecutiveFailures = 3;

    private readonly Dictionary<string, int> _failures = new(StringComparer.Ordinal);
    private readonly HashSet<string> _disabled = new(StringComparer.Ordinal);

    /// <summary>Whether the zone's browser content is already parked this session.</summary>
    public bool IsDisabled(string zoneId) => _disabled.Contains(zoneId);

    /// <summary>The zone's consecutive-failure count.</summary>
    public int Failures(string zoneId) => _failures.GetValueOrDefault(zoneId);

    /// <summary>Count one browser-content failure and decide its action. A zone at or past the
    /// threshold answers as disabled. Preconditions: none. Effects: counter mutation; may disable
    /// the zone for the session when the threshold is reached or <paramref name="createFailed"/>
    /// is set.</summary>
    public ZoneFailureAction OnFailure(
        string zoneId,
        int zoneEntryCount,
        bool createFailed = false
    )
    {
        // Increments even for an already disabled zone, so Failures keeps climbing past the
        // threshold while the answer stays disabled.
        var count = _failures.GetValueOrDefault(zoneId) + 1;
        _failures[zoneId] = count;
        // With threshold 3, failures one and two leave the zone enabled and the third parks it; a
        // creation failure parks it on the first, and a parked zone stays parked whatever its count.
        var disable = createFailed || count >= MaxConsecutiveFailures || _disabled.Contains(zoneId);
        if (disable)
        {
            _disabled.Add(zoneId);
        }
        // A single-entry zone that is not yet disabled stays on its entry to retry, since
        // advancing would land on the same entry.
        return new ZoneFailureAction(AdvanceNow: zoneEntryCount > 1 || disable, disable);
    }

    /// <summary>A zone's clean resolution resets only its own count, leaving its siblings'
    /// counts and the disabled set untouched. Preconditions: none. Effects: counter mutation.</summary>
    public void OnCompleted(string zoneId) => _failures.Remove(zoneId);

    /// <summary>Clear every count and every disabled zone.</summary>
    public void Reset()
    {
        _failures.Clear();
        // The only path that re-enables a zone; counts and the disabled set clear together so no
        // zone restarts partway to the threshold.
        _disabled.Clear();
    }
}
