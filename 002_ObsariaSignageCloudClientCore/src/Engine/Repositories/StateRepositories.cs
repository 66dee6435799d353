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
