namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// What the engine is built with. Intervals are in seconds; a null
/// <see cref="HttpHandler"/> is the default handler, a null <see cref="Clock"/> the system clock,
/// and null <see cref="AllowedScheduleMinors"/> allows schedule bodies 1.0 and 1.1.
/// </summary>
public sealed record ClientEngineOptions(
    string ServerUrl, string StateDir, string TrustAnchorPath, string CacheDir, string ClientVersion,
    int ScheduleRefreshSeconds, int HeartbeatSeconds, IOutputInventory Inventory,
    IOutputStateSource OutputStates, bool CanTransformCanvas, HttpMessageHandler? HttpHandler,
    IUpdateReporting UpdateReporting, int EnrollPollSeconds, string TimeZone,
    int ProofOfPlayFlushSeconds, int MaxBackoffSeconds, TimeProvider? Clock,
    Func<CancellationToken, Task<bool>> TermsPrompt, Action<string> Warn,
    ISet<string>? AllowedScheduleMinors);

/// <summary>The time zone the heartbeat reports.</summary>
public static class DeviceTimeZone
{
    /// <summary>The file in the state folder that keeps a configured time zone.</summary>
    public const string FileName = "time-zone.txt";

    /// <summary>
    /// The configured zone when one is given (kept in the state folder, so later starts without
    /// one still report it), else the kept one, else the machine's.
    /// </summary>
    public static string Resolve(string? configured, string stateDir)
    {
        string path = Path.Combine(stateDir, FileName);
        try
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                new PhysicalUpdateFileSystem().WriteAllTextAtomic(path, configured!.Trim());
                return configured.Trim();
            }
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } kept) return kept;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable or unwritable state folder only costs the kept value.
            if (!string.IsNullOrWhiteSpace(configured)) return configured!.Trim();
        }
        return TimeZoneInfo.Local.Id;
    }
}

/// <summary>The outputs' playback states, read for each heartbeat.</summary>
public interface IOutputStateSource
{
    IReadOnlyList<OutputStateReport> Snapshot();
}

/// <summary>One finished play of a schedule entry on an output, as proof of play reports it.</summary>
public sealed record OutputPlay(string OutputKey, string CampaignId, string EntryId, string ZoneId,
    DateTimeOffset StartedAt, int DurationMs);

/// <summary>Takes the plays the output windows report.</summary>
public interface IOutputProofOfPlaySink
{
    void RecordPlay(OutputPlay play);
}

/// <summary>A verified cloud command handed to the form; its result goes back through
/// <see cref="ClientEngine.CompleteCommand"/>.</summary>
public sealed record EngineCommand(string CommandId, string Name, System.Text.Json.Nodes.JsonObject Args);
