using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>A notice that verified against the pinned signing key — the ONLY way a notice reaches the
/// store, so a hostile state file can't plant a forged refusal.</summary>
public sealed record VerifiedRevocation(
    Obsaria.Signage.Cloud.Protocol.RevocationNotice Notice,
    string Revocation,
    string Signature);

/// <summary>The client's revocation memory, best-wins on serial across SEPARATE locations
/// (never elect "the newest file"; one corrupt write must not silence the notice).</summary>
public sealed class RevocationStore
{
    public const string FileName = "revocation.json";

    private readonly string _key;
    private readonly IUpdateFileSystem _fs;
    private readonly string _writePath;
    private readonly string[] _readOnlyPaths;

    public RevocationStore(
        IUpdateFileSystem fs,
        string releasePublicKeyBase64Url,
        string writePath,
        params string[] readOnlyPaths)
    {
        _fs = fs;
        _writePath = writePath;
        _readOnlyPaths = readOnlyPaths;
        // A null key becomes an empty string rather than throwing; whether anything verifies then
        // depends on TryVerify.
        _key = (releasePublicKeyBase64Url ?? "").Trim();
    }

    /// <summary>The best (highest-serial) VERIFIED notice across all locations, or null.</summary>
    public VerifiedRevocation? Best()
    {
        // The write path is read first, so when serials are equal it wins over any read-only copy,
        // because only a strictly higher serial replaces best.
        VerifiedRevocation? best = Read(_writePath);
        foreach (var p in _readOnlyPaths)
        {
            var n = Read(p);
            // Each location is verified on its own, so one corrupt or forged file drops out
            // without hiding a valid notice found elsewhere.
            if (n is not null && (best is null || n.Notice.Serial > best.Notice.Serial))
            {
                best = n;
            }
        }
        return best;
    }

    /// <summary>Verifies an offered notice ("evidence, not authority") and stores it best-wins. Returns
    /// the now-best notice, or null if the offer didn't verify. An unverifiable (hostile or corrupt)
    /// record is simply never stored.</summary>
    public VerifiedRevocation? Offer(string? revocation, string? signature)
    {
        if (!Obsaria.Signage.Cloud.Protocol.RevocationNotice.TryVerify(_key, revocation, signature, out var notice) || notice is null)
        {
            return null;
        }
        var candidate = new VerifiedRevocation(notice, revocation!, signature!);

        // Comparing against Best across all locations means a serial already held in a read-only
        // path is never rewritten to the write path.
        VerifiedRevocation? current = Best();
        if (current is not null && current.Notice.Serial >= notice.Serial)
        {
            return current; // already known (an equal serial is tolerated)
        }

        try
        {
            _fs.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_writePath))!);
            var doc = new JsonObject
            {
                ["revocation"] = revocation,
                ["revocation_signature"] = signature,
            };
            // Only the raw signed strings are persisted, not the parsed notice, so every Read
            // verifies them again.
            _fs.WriteAllTextAtomic(_writePath, doc.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Storage full/unwritable: the candidate is still returned, but the offer isn't remembered
            // across restarts. Never crash the check over it.
        }
        return candidate;
    }

    /// <summary>Operator-facing reason when the client's OWN version is on the kill list, else null.</summary>
    public string? RefusalFor(string version) => Best()?.Notice.Revokes(version) == true ? "release_revoked" : null;

    private VerifiedRevocation? Read(string path)
    {
        try
        {
            // A null read is treated as an empty string, which fails to parse, throws a
            // JsonException and is caught below as null.
            if (JsonNode.Parse(_fs.ReadAllText(path) ?? "") is not JsonObject o)
            {
                return null;
            }
            // Hostile-file safety: a non-string here (object/array) throws inside GetValue, so the
            // member has to be checked as a JsonValue with a proper type BEFORE conversion.
            string? revocation = o["revocation"] is JsonValue rv && rv.TryGetValue<string>(out var r) ? r : null;
            string? signature = o["revocation_signature"] is JsonValue sv && sv.TryGetValue<string>(out var s) ? s : null;
            return Obsaria.Signage.Cloud.Protocol.RevocationNotice.TryVerify(_key, revocation, signature, out var notice) && notice is not null
                ? new VerifiedRevocation(notice, revocation!, signature!)
                : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}
