using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>A key id with its Ed25519 public key (base64url).</summary>
public sealed record PublicKeyEntry(string KeyId, string PublicKeyBase64Url);

/// <summary>
/// The channel trust anchor the player ships with (<c>{"key_id","public_key"}</c>): the one key
/// every keyset chain must start from.
/// </summary>
public sealed record TrustAnchor(string KeyId, string PublicKeyBase64Url)
{
    /// <summary>Reads an anchor file; throws <see cref="ProtocolException"/> when it is not one.</summary>
    public static TrustAnchor Load(string path)
    {
        var obj = StrictJson.ParseObject(File.ReadAllBytes(path), 4096);
        return new TrustAnchor(Str(obj, "key_id"), Str(obj, "public_key"));
    }

    /// <summary>The anchor as the JSON a file holds.</summary>
    public JsonObject ToJson() => new() { ["key_id"] = KeyId, ["public_key"] = PublicKeyBase64Url };

    /// <summary>A required string member, or <c>ProtocolException("missing_field:" + name)</c>.</summary>
    public static string Str(JsonObject obj, string name)
    {
        ArgumentNullException.ThrowIfNull(obj);
        return obj[name] is JsonValue v && v.TryGetValue<string>(out var s) && s is not null
            ? s
            : throw new ProtocolException("missing_field:" + name);
    }
}

/// <summary>
/// One verified keyset entry: the cloud's server keys at a serial, and the key ids it revokes.
/// Only <see cref="VerifyChain"/> makes one from wire data, so holding a Keyset means its chain
/// verified back to the anchor. It resolves cloud keys for envelope verification.
/// </summary>
public sealed class Keyset : IKeyResolver
{
    private readonly HashSet<string> _revoked;

    private Keyset(long serial, IReadOnlyList<PublicKeyEntry> serverKeys, IEnumerable<string> revoked)
    {
        Serial = serial;
        ServerKeys = serverKeys;
        _revoked = new HashSet<string>(revoked, StringComparer.Ordinal);
    }

    public long Serial { get; }
    public IReadOnlyList<PublicKeyEntry> ServerKeys { get; }
    public IReadOnlyCollection<string> Revoked => _revoked;

    public bool IsRevoked(string keyId) => _revoked.Contains(keyId);

    public PublicKeyEntry Resolve(string keyId) =>
        ServerKeys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal))
        ?? throw new ProtocolException("unknown_key");

    /// <summary>The bytes a keyset entry's signature covers: the keyset domain and the JCS form
    /// of the entry without its signature.</summary>
    public static byte[] SigningInput(JsonObject entry)
    {
        var unsigned = (JsonObject)entry.DeepClone();
        unsigned.Remove("signature");
        return Domain.Prefixed(Domain.Keyset, Jcs.CanonicalBytes(unsigned));
    }

    /// <summary>Builds and signs one keyset entry (the cloud side of the chain).</summary>
    public static JsonObject SignEntry(long serial, IEnumerable<PublicKeyEntry> serverKeys,
        IEnumerable<string> revoked, IKeySigner signer)
    {
        var keys = new JsonArray();
        foreach (var k in serverKeys) keys.Add(new JsonObject { ["key_id"] = k.KeyId, ["public_key"] = k.PublicKeyBase64Url });
        var revokedArray = new JsonArray();
        foreach (var id in revoked) revokedArray.Add(id);
        var entry = new JsonObject
        {
            ["serial"] = serial,
            ["server_keys"] = keys,
            ["revoked"] = revokedArray,
            ["signed_by"] = signer.KeyId,
        };
        entry["signature"] = Base64Url.Encode(signer.Sign(SigningInput(entry)));
        return entry;
    }

    /// <summary>
    /// Verifies a keyset chain: entry 0 is signed by the anchor key, each later entry by a server
    /// key of the entry before it that the entry before it does not revoke, and serials strictly
    /// increase. Returns the last entry; throws <see cref="ProtocolException"/> otherwise.
    /// </summary>
    public static Keyset VerifyChain(JsonArray chain, TrustAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(anchor);
        if (chain.Count == 0) throw new ProtocolException("keyset_chain_empty");
        Keyset? previous = null;
        foreach (var node in chain)
        {
            var entry = node as JsonObject ?? throw new ProtocolException("keyset_entry_malformed");
            string signedBy = TrustAnchor.Str(entry, "signed_by");
            string signerKey;
            if (previous is null)
            {
                if (!string.Equals(signedBy, anchor.KeyId, StringComparison.Ordinal))
                    throw new ProtocolException("keyset_not_signed_by_anchor");
                signerKey = anchor.PublicKeyBase64Url;
            }
            else
            {
                if (previous.IsRevoked(signedBy)) throw new ProtocolException("keyset_signer_revoked");
                signerKey = previous.ServerKeys.FirstOrDefault(k => string.Equals(k.KeyId, signedBy, StringComparison.Ordinal))
                    ?.PublicKeyBase64Url ?? throw new ProtocolException("keyset_signer_unknown");
            }
            if (!Ed25519Crypto.VerifyBase64Url(signerKey, SigningInput(entry), TrustAnchor.Str(entry, "signature")))
                throw new ProtocolException("keyset_signature_invalid");

            long serial = StrictJson.Int64(entry, "serial");
            if (previous is not null && serial <= previous.Serial) throw new ProtocolException("keyset_serial_not_increasing");
            var keys = (entry["server_keys"] as JsonArray ?? throw new ProtocolException("missing_field:server_keys"))
                .Select(k => k as JsonObject ?? throw new ProtocolException("keyset_entry_malformed"))
                .Select(k => new PublicKeyEntry(TrustAnchor.Str(k, "key_id"), TrustAnchor.Str(k, "public_key")))
                .ToList();
            var revoked = (entry["revoked"] as JsonArray ?? new JsonArray())
                .Select(r => r is JsonValue v && v.TryGetValue<string>(out var s) ? s : throw new ProtocolException("keyset_entry_malformed"));
            previous = new Keyset(serial, keys, revoked);
        }
        return previous!;
    }
}
