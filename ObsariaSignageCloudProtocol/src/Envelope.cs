using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// The signed transport envelope every message but enrolment travels in:
/// <c>{"type","key_id","issued_at","expires_at","nonce","body","signature"}</c>, signed over the
/// envelope domain and the JCS form of the envelope without its signature.
/// </summary>
public static class Envelope
{
    /// <summary>A fresh nonce: 16 random bytes, 22 base64url characters.</summary>
    public static string NewNonce()
    {
        var bytes = new byte[16];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Base64Url.Encode(bytes);
    }

    public static byte[] SigningInput(JsonObject envelope)
    {
        var unsigned = (JsonObject)envelope.DeepClone();
        unsigned.Remove("signature");
        return Domain.Prefixed(Domain.Envelope, Jcs.CanonicalBytes(unsigned));
    }

    /// <summary>Wraps and signs <paramref name="body"/>; the lifetime is capped by
    /// <see cref="MessageLimits.MaxLifetime"/>.</summary>
    public static JsonObject Sign(string type, JsonObject body, IKeySigner signer, DateTimeOffset now, TimeSpan lifetime)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(signer);
        var cap = MessageLimits.MaxLifetime(type);
        var envelope = new JsonObject
        {
            ["type"] = type,
            ["key_id"] = signer.KeyId,
            ["issued_at"] = Timestamps.Format(now),
            ["expires_at"] = Timestamps.Format(now + (lifetime > cap ? cap : lifetime)),
            ["nonce"] = NewNonce(),
            ["body"] = body.DeepClone(),
        };
        envelope["signature"] = Base64Url.Encode(signer.Sign(SigningInput(envelope)));
        return envelope;
    }

    /// <summary>
    /// Verifies envelope bytes of <paramref name="expectedType"/> and returns its body. Strict
    /// parse within the type's limit, the type, a resolvable and unrevoked key, the signature, a
    /// lifetime within the type's cap, the clock within <see cref="MessageLimits.MaxClockSkew"/> of
    /// the window, then the body's schema. Throws <see cref="ProtocolException"/>.
    /// </summary>
    public static JsonObject Verify(ReadOnlySpan<byte> utf8, string expectedType, IKeyResolver keys, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var envelope = StrictJson.ParseObject(utf8, MessageLimits.EnvelopeLimit(expectedType));
        if (!string.Equals(TrustAnchor.Str(envelope, "type"), expectedType, StringComparison.Ordinal))
            throw new ProtocolException("envelope_wrong_type");
        string keyId = TrustAnchor.Str(envelope, "key_id");
        // Revocation first: a revoked key is refused even while it still resolves.
        if (keys.IsRevoked(keyId)) throw new ProtocolException("key_revoked");
        var key = keys.Resolve(keyId) ?? throw new ProtocolException("unknown_key");
        if (!Ed25519Crypto.VerifyBase64Url(key.PublicKeyBase64Url, SigningInput(envelope), TrustAnchor.Str(envelope, "signature")))
            throw new ProtocolException("envelope_signature_invalid");

        var issuedAt = Timestamps.Parse(TrustAnchor.Str(envelope, "issued_at"));
        var expiresAt = Timestamps.Parse(TrustAnchor.Str(envelope, "expires_at"));
        if (expiresAt < issuedAt || expiresAt - issuedAt > MessageLimits.MaxLifetime(expectedType))
            throw new ProtocolException("envelope_lifetime_exceeded");
        if (now < issuedAt - MessageLimits.MaxClockSkew) throw new ProtocolException("envelope_not_yet_valid");
        if (now > expiresAt + MessageLimits.MaxClockSkew) throw new ProtocolException("envelope_expired");
        string nonce = TrustAnchor.Str(envelope, "nonce");
        if (nonce.Length is < 22 or > 43) throw new ProtocolException("envelope_nonce_malformed");

        var body = envelope["body"] as JsonObject ?? throw new ProtocolException("missing_field:body");
        SchemaRegistry.Validate(MessageLimits.BodySchema(expectedType, body), body);
        return body;
    }
}
