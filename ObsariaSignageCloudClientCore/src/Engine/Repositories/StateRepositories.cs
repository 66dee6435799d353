using System.Text;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore.Repositories;

/// <summary>JSON files in the state folder: written whole or not at all, and a missing or
/// malformed file reads as absent.</summary>
internal static class StateFile
{
    private static readonly PhysicalUpdateFileSystem Disk = new();

    public static JsonObject? Read(string path)
    {
        try
        {
            return File.Exists(path) ? StrictJson.ParseObject(File.ReadAllBytes(path), 64 * 1024 * 1024) : null;
        }
        catch (ProtocolException)
        {
            return null;
        }
    }

    public static void Write(string path, JsonNode value) => Disk.WriteAllTextAtomic(path, value.ToJsonString());
}

/// <summary>
/// The device key: an Ed25519 seed made once and kept in the state folder. Its public key is sent
/// at enrolment; once claimed it signs as the claimed <c>device_key_id</c>.
/// </summary>
public sealed class DeviceKeyRepository
{
    public const string FileName = "device-key.json";
    private readonly string _path;

    public DeviceKeyRepository(string stateDir) => _path = Path.Combine(stateDir, FileName);

    /// <summary>The kept seed, or a new one kept first. A damaged key file is an error, never
    /// silently replaced: a new key would orphan the claimed identity.</summary>
    public byte[] LoadOrCreate()
    {
        if (File.Exists(_path))
        {
            var kept = StateFile.Read(_path) ?? throw new ProtocolException("device_key_malformed");
            var seed = Base64Url.Decode(TrustAnchor.Str(kept, "seed"));
            return seed.Length == Ed25519Crypto.SeedBytes ? seed : throw new ProtocolException("device_key_malformed");
        }
        var fresh = Ed25519Crypto.NewSeed();
        StateFile.Write(_path, new JsonObject { ["seed"] = Base64Url.Encode(fresh) });
        return fresh;
    }

    /// <summary>The signer for authenticated calls and envelopes, under the claimed key id.</summary>
    public static IKeySigner Signer(string deviceKeyId, byte[] seed) => new Ed25519KeySigner(deviceKeyId, seed);
}

/// <summary>The claimed enrolment record and the <c>enroll_nonce</c> it was verified with, so it
/// can be verified again at each start.</summary>
public sealed record KeptIdentity(JsonObject Claimed, string EnrollNonce);

/// <summary>Keeps the claimed identity record in the state folder.</summary>
public sealed class IdentityRepository
{
    public const string FileName = "identity.json";
    private readonly string _path;

    public IdentityRepository(string stateDir) => _path = Path.Combine(stateDir, FileName);

    public KeptIdentity? Load()
    {
        var kept = StateFile.Read(_path);
        return kept?["claimed"] is JsonObject claimed && kept["enroll_nonce"] is JsonValue v && v.TryGetValue<string>(out var nonce)
            ? new KeptIdentity((JsonObject)claimed.DeepClone(), nonce)
            : null;
    }

    /// <summary>Keep a record only once it verified.</summary>
    public void Save(JsonObject claimed, string enrollNonce) =>
        StateFile.Write(_path, new JsonObject { ["enroll_nonce"] = enrollNonce, ["claimed"] = claimed.DeepClone() });
}

/// <summary>The last verified schedule envelope, its etag and when it verified.</summary>
public sealed record KeptSchedule(string Etag, DateTimeOffset VerifiedAt, byte[] Envelope);

/// <summary>Keeps the last verified schedule envelope, so the next start plays it at once, before
/// (or without) the cloud.</summary>
public sealed class ScheduleRepository
{
    public const string FileName = "schedule.json";
    private readonly string _path;

    public ScheduleRepository(string stateDir) => _path = Path.Combine(stateDir, FileName);

    public KeptSchedule? Load()
    {
        if (StateFile.Read(_path) is not { } kept) return null;
        try
        {
            return new KeptSchedule(TrustAnchor.Str(kept, "etag"), Timestamps.Parse(TrustAnchor.Str(kept, "verified_at")),
                Encoding.UTF8.GetBytes(TrustAnchor.Str(kept, "envelope")));
        }
        catch (ProtocolException)
        {
            return null;
        }
    }

    /// <summary>The envelope is kept as the exact text received.</summary>
    public void Save(KeptSchedule schedule) => StateFile.Write(_path, new JsonObject
    {
        ["etag"] = schedule.Etag,
        ["verified_at"] = Timestamps.Format(schedule.VerifiedAt),
        ["envelope"] = Encoding.UTF8.GetString(schedule.Envelope),
    });
}

/// <summary>
/// The plays not yet accepted by the cloud, one JSON line each in the wire form of a
/// proof_of_play_batch play: a play is appended as it is recorded, and the file is rewritten
/// with what is left once a batch was accepted.
/// </summary>
public sealed class PlayRepository
{
    public const string FileName = "pending-plays.jsonl";
    private readonly string _dir;
    private readonly string _path;

    public PlayRepository(string stateDir)
    {
        _dir = stateDir;
        _path = Path.Combine(stateDir, FileName);
    }

    /// <summary>The kept plays; a torn line (a write cut short) is skipped.</summary>
    public List<OutputPlay> Load()
    {
        var plays = new List<OutputPlay>();
        if (!File.Exists(_path)) return plays;
        foreach (var line in File.ReadAllLines(_path))
        {
            try
            {
                var o = StrictJson.ParseObject(Encoding.UTF8.GetBytes(line), 64 * 1024);
                plays.Add(new OutputPlay(TrustAnchor.Str(o, "output_key"), TrustAnchor.Str(o, "campaign_id"),
                    TrustAnchor.Str(o, "entry_id"), TrustAnchor.Str(o, "zone_id"),
                    Timestamps.Parse(TrustAnchor.Str(o, "started_at")), (int)StrictJson.Int64(o, "duration_ms")));
            }
            catch (ProtocolException)
            {
            }
        }
        return plays;
    }

    public void Append(OutputPlay play)
    {
        Directory.CreateDirectory(_dir);
        File.AppendAllText(_path, ToJson(play).ToJsonString() + "\n");
    }

    public void Replace(IReadOnlyList<OutputPlay> plays)
    {
        if (plays.Count == 0)
        {
            File.Delete(_path);
            return;
        }
        new PhysicalUpdateFileSystem().WriteAllTextAtomic(_path,
            string.Concat(plays.Select(p => ToJson(p).ToJsonString() + "\n")));
    }

    /// <summary>A play in the wire form of proof_of_play_batch.</summary>
    public static JsonObject ToJson(OutputPlay play) => new()
    {
        ["output_key"] = play.OutputKey,
        ["campaign_id"] = play.CampaignId,
        ["entry_id"] = play.EntryId,
        ["zone_id"] = play.ZoneId,
        ["started_at"] = Timestamps.Format(play.StartedAt),
        ["duration_ms"] = play.DurationMs,
    };
}
