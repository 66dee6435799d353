using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>Per-request signature for player-authenticated cloud calls: issuedAt/nonce/method/
/// path/query/body hash bound so an unchanged signature from one request can't be replayed against
/// another. Timestamp freshness (MaxClockSkew) and bounded-nonce replay rejection are both
/// enforced here; whether a verified player may *do* the thing it signed for is the caller's job.</summary>
public static class RequestSignature
{
    public const string KeyIdHeader = "X-Obsaria-Key-Id";
    public const string IssuedAtHeader = "X-Obsaria-Issued-At";
    public const string NonceHeader = "X-Obsaria-Nonce";
    public const string BodyHashHeader = "X-Obsaria-Body-Sha256";
    public const string SignatureHeader = "X-Obsaria-Signature";

    /// <summary>
    /// This is the hex SHA-256 of zero bytes, which is the header value for a request without a
    /// body.
    /// </summary>
    public static readonly string EmptyBodySha256 = Convert.ToHexStringLower(SHA256.HashData(ReadOnlySpan<byte>.Empty));

    public static byte[] SigningInput(string method, string path, string query, string issuedAt, string nonce, string bodySha256)
    {
        ArgumentNullException.ThrowIfNull(method);
        var payload = new JsonObject
        {
            ["method"] = method.ToUpperInvariant(),
            ["path"] = path,
            ["query"] = query,
            ["issued_at"] = issuedAt,
            ["nonce"] = nonce,
            ["body_sha256"] = bodySha256,
        };
        return Domain.Prefixed(Domain.Request, Jcs.CanonicalBytes(payload));
    }

    public sealed record Signed(string KeyId, string IssuedAt, string Nonce, string BodySha256, string Signature);

    /// <summary>Client side: sign an outbound request.</summary>
    public static Signed Sign(IKeySigner signer, string method, string path, string query, DateTimeOffset issuedAt, ReadOnlySpan<byte> body)
    {
        ArgumentNullException.ThrowIfNull(signer);
        var issuedAtText = Timestamps.Format(issuedAt);
        var nonce = Envelope.NewNonce();
        var bodyHash = Convert.ToHexStringLower(SHA256.HashData(body));
        var signature = Base64Url.Encode(signer.Sign(SigningInput(method, path, query, issuedAtText, nonce, bodyHash)));
        return new Signed(signer.KeyId, issuedAtText, nonce, bodyHash, signature);
    }

    /// <summary>Server side: verify a signed request (clock skew + replay + signature). Returns the
    /// authenticated key id; throws ProtocolException on any failure.</summary>
    public static string Verify(Signed presented, string method, string path, string query, ReadOnlySpan<byte> body,
        IKeyResolver keys, TimeProvider clock, IReplayCache replay)
    {
        ArgumentNullException.ThrowIfNull(presented);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(replay);

        // Only keys with a device prefix may sign requests. Other key ids are refused before any
        // lookup.
        if (!presented.KeyId.StartsWith("dev-", StringComparison.Ordinal))
        {
            throw new ProtocolException("request_requires_device_key");
        }
        // Revocation is checked before resolution, so a revoked key fails as key_revoked even
        // though it still resolves.
        if (keys.IsRevoked(presented.KeyId))
        {
            throw new ProtocolException("key_revoked");
        }
        var publicKey = keys.Resolve(presented.KeyId) ?? throw new ProtocolException("unknown_key");

        var issuedAt = Timestamps.Parse(presented.IssuedAt);
        // The skew window applies in both directions. A request stamped up to MaxClockSkew in the
        // future is accepted.
        if (Abs(clock.GetUtcNow() - issuedAt) > MessageLimits.MaxClockSkew)
        {
            throw new ProtocolException("request_clock_skew");
        }

        // With bootFloor set, this rejects requests issued before this process started. Their
        // nonces may have been registered in a cache that no longer exists.
        if (issuedAt < replay.NotBefore)
        {
            throw new ProtocolException("request_predates_boot");
        }

        // Check the nonce and body hash shapes, then hash the presented body and compare it
        // against the header, so a stale or mismatched header fails as the specific
        // request_body_hash_mismatch rather than later as request_signature_invalid.
        if (presented.Nonce.Length is < 22 or > 43)
        {
            throw new ProtocolException("request_nonce_malformed");
        }
        if (presented.BodySha256.Length is not 64)
        {
            throw new ProtocolException("request_body_hash_malformed");
        }
        var actualBodyHash = SHA256.HashData(body);
        byte[] presentedBodyHash;
        try { presentedBodyHash = Convert.FromHexString(presented.BodySha256); }
        catch (FormatException) { throw new ProtocolException("request_body_hash_malformed"); }
        // The two values are compared in fixed time, so how long the check takes does not show how
        // much of the hash matched.
        if (!CryptographicOperations.FixedTimeEquals(actualBodyHash, presentedBodyHash))
        {
            throw new ProtocolException("request_body_hash_mismatch");
        }

        // The presented header text is what gets signed, not a recomputed hash. That is safe only
        // because the header was proven equal to the body hash above.
        var signingInput = SigningInput(method, path, query, presented.IssuedAt, presented.Nonce, presented.BodySha256);
        if (!Ed25519Crypto.VerifyBase64Url(publicKey.PublicKeyBase64Url, signingInput, presented.Signature))
        {
            throw new ProtocolException("request_signature_invalid");
        }

        // The nonce is registered only after the signature verifies, so unsigned traffic cannot
        // use up a key's quota. The entry lasts until issuedAt plus MaxClockSkew, after which the
        // skew check alone rejects a replay.
        if (!replay.TryRegister(presented.KeyId, presented.Nonce, issuedAt + MessageLimits.MaxClockSkew))
        {
            throw new ProtocolException("replay_detected");
        }

        return presented.KeyId;
    }

    private static TimeSpan Abs(TimeSpan t) => t < TimeSpan.Zero ? -t : t;
}
