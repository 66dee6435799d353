using System.Globalization;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>Base64url without padding (RFC 4648 section 5), the text form of every key,
/// signature and nonce on the wire.</summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

    /// <summary>Strict decode: no padding, no foreign characters, and only the one canonical
    /// text for given bytes. Returns false instead of throwing.</summary>
    public static bool TryDecode(string? text, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrEmpty(text)) return false;
        foreach (char c in text!)
        {
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')) return false;
        }
        try
        {
            bytes = System.Buffers.Text.Base64Url.DecodeFromChars(text.AsSpan());
        }
        catch (FormatException)
        {
            return false;
        }
        // Non-zero trailing bits decode to the same bytes as the canonical text; refuse them.
        if (!string.Equals(Encode(bytes), text, StringComparison.Ordinal))
        {
            bytes = [];
            return false;
        }
        return true;
    }

    /// <summary>Decode or throw <see cref="ProtocolException"/> ("base64url_malformed").</summary>
    public static byte[] Decode(string text) =>
        TryDecode(text, out var bytes) ? bytes : throw new ProtocolException("base64url_malformed");
}

/// <summary>Ed25519 (RFC 8032) through BouncyCastle's managed implementation, which runs on every
/// processor the player ships for.</summary>
public static class Ed25519Crypto
{
    public const int SeedBytes = 32;

    /// <summary>A new random 32-byte private seed.</summary>
    public static byte[] NewSeed()
    {
        var seed = new byte[SeedBytes];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(seed);
        return seed;
    }

    /// <summary>The public key of a seed, base64url.</summary>
    public static string PublicKeyBase64Url(ReadOnlySpan<byte> seed) =>
        Base64Url.Encode(new Ed25519PrivateKeyParameters(seed.ToArray(), 0).GeneratePublicKey().GetEncoded());

    /// <summary>The 64-byte signature of <paramref name="message"/> by the seed's key.</summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed, byte[] message)
    {
        if (seed.Length != SeedBytes) throw new ArgumentException("an Ed25519 seed is 32 bytes", nameof(seed));
        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed.ToArray(), 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Whether <paramref name="signatureBase64Url"/> is a valid signature of the message by
    /// the key. A malformed key or signature verifies false; it never throws.</summary>
    public static bool VerifyBase64Url(string? publicKeyBase64Url, byte[] message, string? signatureBase64Url)
    {
        if (!Base64Url.TryDecode(publicKeyBase64Url, out var key) || key.Length != 32) return false;
        if (!Base64Url.TryDecode(signatureBase64Url, out var signature) || signature.Length != 64) return false;
        try
        {
            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }
}

/// <summary>An <see cref="IKeySigner"/> over an Ed25519 seed held in memory.</summary>
public sealed class Ed25519KeySigner : IKeySigner
{
    private readonly byte[] _seed;

    public Ed25519KeySigner(string keyId, byte[] seed)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentNullException.ThrowIfNull(seed);
        KeyId = keyId;
        _seed = (byte[])seed.Clone();
        PublicKeyBase64Url = Ed25519Crypto.PublicKeyBase64Url(_seed);
    }

    public string KeyId { get; }
    public string PublicKeyBase64Url { get; }
    public byte[] Sign(ReadOnlySpan<byte> message) => Ed25519Crypto.Sign(_seed, message.ToArray());
}

/// <summary>Protocol timestamps: RFC 3339 in UTC, whole seconds, with a <c>Z</c>.</summary>
public static class Timestamps
{
    private const string Pattern = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public static string Format(DateTimeOffset time) =>
        time.ToUniversalTime().ToString(Pattern, CultureInfo.InvariantCulture);

    /// <summary>Parses exactly the form <see cref="Format"/> writes; throws
    /// <see cref="ProtocolException"/> ("timestamp_malformed") on anything else.</summary>
    public static DateTimeOffset Parse(string? text)
    {
        if (text is null || !DateTimeOffset.TryParseExact(text, Pattern, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
        {
            throw new ProtocolException("timestamp_malformed");
        }
        return time;
    }
}
