using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// Consent copy: the single source for the first-run terms / privacy screen. Keep every user-visible
/// string here so the front ends stay word-for-word identical. Strings are plain UI text (no markup).
/// </summary>
public static class TermsOfUse
{
    /// <summary>Current terms of use version. Recorded when the operator accepts; a bumped value forces a
    /// fresh accept. Date-based so a new version is self-evidently newer than an old one.</summary>
    public const string TermsVersion = "2026-10-13";

    /// <summary>Live Terms of Service page.</summary>
    public const string TermsUrl = "https://signs-vendor.example/terms";

    /// <summary>Live Privacy Policy page.</summary>
    public const string PrivacyUrl = "https://signs-vendor.example/privacy";

    /// <summary>Accepted-terms record persisted in the client data folder (see TermsAcceptanceStore).
    /// Stamps the terms version and accept time so re-runs skip the prompt.</summary>
    public const string FileName = "terms-acceptance.json";

    public const string Brand = "NORTHWIND DISPLAYS";
    public const string Heading = "Terms of use";

    public const string Body =
        "Before this screen connects to Northwind Displays, please read our Terms of Service and " +
        "Privacy Policy. Choosing I agree means you accept both. You're responsible for the content " +
        "shown on this screen.";

    public const string DeclineNote =
        "If you choose Decline, the client closes and nothing is sent to Northwind Displays. You " +
        "can open it again any time.";

    public const string TermsLinkLabel = "Read the Terms of Service";
    public const string PrivacyLinkLabel = "Read the Privacy Policy";
    public const string AgreeLabel = "I agree";
    public const string DeclineLabel = "Decline";

    /// <summary>Shown when the client can't persist the accepted-terms record: the operator agreed, but
    /// the screen will ask again on the next client restart.</summary>
    public const string SaveFailedMessage =
        "The client couldn't save your answer to its data folder, so it will ask again the next time it " +
        "starts. Check that this account can write to that folder.";

    /// <summary>Message shown when no web browser could be opened; it gives the page at
    /// <paramref name="url"/> so the operator can read it elsewhere.</summary>
    public static string BrowserFailedMessage(string url) =>
        "Couldn't open a web browser. You can read this page at " + url;
}

/// <summary>The terms-accepted record persisted as JSON in the client data folder. Property names
/// follow <see cref="JsonPropertyNameAttribute"/>.</summary>
public sealed record TermsAcceptanceRecord(
    [property: JsonPropertyName("terms_version")] string TermsVersion,
    [property: JsonPropertyName("accepted_at")] string AcceptedAt,
    [property: JsonPropertyName("app_version")] string AppVersion);

/// <summary>
/// Persists whether the operator has accepted the Terms of Service / Privacy Policy. The acceptance
/// file is <see cref="TermsOfUse.FileName"/> under the given state folder. A bumped
/// <see cref="TermsOfUse.TermsVersion"/> makes a stored record stale so the prompt reappears.
///
/// Concurrency contract: single writer per data folder; writes go to a temp file that is flushed to
/// disk and then moved over the record.
/// </summary>
public sealed class TermsAcceptanceStore
{
    public TermsAcceptanceStore(string stateRoot) =>
        FilePath = System.IO.Path.Combine(stateRoot, TermsOfUse.FileName);

    /// <summary>Absolute path of the acceptance file this store reads and writes.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Skip when a record exists whose terms_version matches <paramref name="currentVersion"/>;
    /// otherwise prompt. A torn or malformed file reads as absent and prompts (never fail open).
    /// </summary>
    public TermsDecision Decide(string currentVersion = TermsOfUse.TermsVersion)
    {
        var record = TryLoad();
        // The version comparison is exact and ordinal, so any different string forces the prompt,
        // whether it is older or newer.
        if (record is null || !string.Equals(record.TermsVersion, currentVersion, StringComparison.Ordinal))
        {
            return TermsDecision.MustShow;
        }
        return TermsDecision.Skip;
    }

    /// <summary>
    /// Reads the stored record, or null when the file is missing, torn, or malformed (such a file reads
    /// as absent and therefore prompts — never fail open).
    /// </summary>
    public TermsAcceptanceRecord? TryLoad()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            var record = JsonSerializer.Deserialize<TermsAcceptanceRecord>(File.ReadAllText(FilePath), JsonOptions);
            // A record with a blank version or an unparseable accepted_at counts as absent, so a
            // hand-edited or partial record prompts again.
            if (record is null || string.IsNullOrWhiteSpace(record.TermsVersion)
                || !DateTimeOffset.TryParse(
                    record.AcceptedAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out _))
            {
                return null;
            }
            return record;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the acceptance record atomically (same-folder temp file then move) so a crash during the
    /// write cannot leave a truncated record. <paramref name="nowUtc"/> is the accept time;
    /// <paramref name="appVersion"/> lets the next first run tell an upgrade from a fresh install.
    /// </summary>
    public TermsAcceptanceRecord RecordAcceptance(
        DateTimeOffset nowUtc,
        string appVersion,
        string termsVersion = TermsOfUse.TermsVersion)
    {
        var record = new TermsAcceptanceRecord(
            termsVersion,
            nowUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
            string.IsNullOrWhiteSpace(appVersion) ? "0.0.0" : appVersion);

        var dir = System.IO.Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(dir);
        // The temp name includes the process id, so two processes never share a temp file,
        // although the last move still wins.
        var temp = System.IO.Path.Combine(dir, $".{TermsOfUse.FileName}.{Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}.tmp");
        try
        {
            // The stream is disposed before the move, because the move cannot replace the record
            // while the temp file is still open.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, record, JsonOptions);
                // Flushing to disk before the move means the record is never replaced by content
                // that has not reached storage.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, FilePath, overwrite: true);
        }
        finally
        {
            // This only removes the temp file when the write or move failed, since after a
            // successful move it no longer exists; the exception still propagates.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
        return record;
    }

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
}

/// <summary>
/// The terms gate: shows the consent screen unless the store already holds an acceptance of the
/// current terms version, then records the acceptance.
/// </summary>
public static class TermsGate
{
    /// <summary>
    /// <paramref name="ask"/> shows the consent screen and returns true when the operator accepts,
    /// false when they decline. A decline leaves the store untouched so the screen appears again next run.
    /// </summary>
    public static async Task<TermsOutcome> EnsureAcceptedAsync(
        TermsAcceptanceStore store,
        Func<CancellationToken, Task<bool>> ask,
        Func<DateTimeOffset> utcNow,
        string appVersion,
        CancellationToken ct,
        string currentVersion = TermsOfUse.TermsVersion)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(ask);
        ArgumentNullException.ThrowIfNull(utcNow);

        if (store.Decide(currentVersion) == TermsDecision.Skip)
        {
            return TermsOutcome.AlreadyAccepted;
        }

        // Cancellation is left to ask; if it throws, the exception propagates and nothing is
        // recorded.
        if (!await ask(ct).ConfigureAwait(false))
        {
            return TermsOutcome.Declined;
        }

        try
        {
            // Any exception other than IO or access errors, such as ArgumentException, propagates
            // to the caller.
            store.RecordAcceptance(utcNow(), appVersion, currentVersion);
            return TermsOutcome.Accepted;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A write failure must not block playback: the operator agreed, so treat the gate as
            // cleared and let the next first run prompt again.
            return TermsOutcome.AcceptedNotSaved;
        }
    }
}

/// <summary>Signal for when the operator declines the terms. Not a protocol error.</summary>
public sealed class TermsDeclinedException : InvalidOperationException
{
    public TermsDeclinedException() : base("terms declined") { }
}
