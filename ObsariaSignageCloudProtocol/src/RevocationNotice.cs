/*
 * Builds, signs, verifies and parses revocation notices, and decides whether a version may be
 * launched. To sign, CanonicalBytes checks IsWellFormed and emits the JCS form, SigningInput adds
 * the revocation domain prefix, and Sign signs that with Ed25519. To verify, TryVerify strictly
 * decodes the base64url text under a size cap, checks the signature over the prefixed bytes, and
 * only then hands the bytes to TryParseCanonical, which rebuilds the notice. Revokes then uses
 * Compare to check a version against MinVersion and the withdrawn list.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>The signed answer to "is this version safe": a minimum version and a list of
/// withdrawn versions, signed with the release key.</summary>
public sealed record RevocationNotice(int Serial, string MinVersion, IReadOnlyList<string> Withdrawn)
{
    public const int MaxWithdrawn = 64;
    public const int MaxCanonicalBytes = 4 * 1024;
    public const int MaxSerial = 1_000_000_000;
    /// <summary>
    /// The same product string is also placed in ReleaseManifest's signed payload.
    /// </summary>
    public const string ProductName = "obsaria-signage-player";
    public const string ArgRevocation = "revocation";
    public const string ArgSignature = "revocation_signature";

    public bool IsWellFormed()
    {
        // Withdrawn must be strictly ascending in ordinal string order, which also rules out
        // duplicates; an empty list passes. Ordinal is not numeric: ["1.10.0","1.2.0"] is accepted
        // because '1' sorts before '2', while ["1.2.0","1.10.0"] is rejected.
        return Serial is >= 1 and <= MaxSerial
            && ReleaseManifest.IsValidVersion(MinVersion)
            && Withdrawn.Count <= MaxWithdrawn
            && Withdrawn.All(ReleaseManifest.IsValidVersion)
            && Withdrawn.Zip(Withdrawn.Skip(1)).All(p => string.CompareOrdinal(p.First, p.Second) < 0);
    }

    public byte[] CanonicalBytes()
    {
        // Throwing here means Sign never signs a malformed notice.
        if (!IsWellFormed())
        {
            throw new ProtocolException("revocation notice is not well formed");
        }
        var array = new JsonArray();
        foreach (var version in Withdrawn)
        {
            array.Add(version);
        }
        var payload = new JsonObject
        {
            ["product"] = ProductName,
            ["serial"] = Serial,
            ["min_version"] = MinVersion,
            ["withdrawn"] = array,
        };
        return Jcs.CanonicalBytes(payload);
    }

    public static byte[] SigningInput(ReadOnlySpan<byte> canonical) => Domain.Prefixed(Domain.Revocation, canonical);

    /// <summary>Whether <paramref name="version" /> must not be launched. Accepts and ignores a
    /// prerelease suffix (`X.Y.Z-...`); anything that still isn't ordinal MAJOR.MINOR.PATCH is
    /// treated as revoked — unreadable must mean unsafe.</summary>
    public bool Revokes(string? version)
    {
        if (version is null)
        {
            return true;
        }
        // Only the text before the first hyphen is kept, so "1.4.2-beta.1" is checked as "1.4.2".
        var core = version.Split('-', 2)[0];
        if (!ReleaseManifest.IsValidVersion(core))
        {
            return true;
        }
        // Withdrawn entries need an exact ordinal match. With MinVersion "1.4.0", "1.3.9" is
        // revoked because Compare returns -1 at the second part (3 < 4).
        return Withdrawn.Contains(core, StringComparer.Ordinal) || Compare(core, MinVersion) < 0;
    }

    /// <summary>Signs the canonical notice and returns the notice and its signature, both base64url.</summary>
    public (string Notice, string Signature) Sign(ReadOnlySpan<byte> privateKeySeed)
    {
        var canonical = CanonicalBytes();
        var signature = Ed25519Crypto.Sign(privateKeySeed, SigningInput(canonical));
        return (Base64Url.Encode(canonical), Base64Url.Encode(signature));
    }

    /// <summary>Decodes, verifies and parses a signed notice; returns false on any failure.</summary>
    public static bool TryVerify(string releasePublicKeyBase64Url, string revocationBase64Url, string signatureBase64Url, out RevocationNotice? notice)
    {
        notice = null;
        if (string.IsNullOrWhiteSpace(releasePublicKeyBase64Url) || string.IsNullOrWhiteSpace(signatureBase64Url))
        {
            return false;
        }
        if (!TryDecodeBase64Url(revocationBase64Url, MaxCanonicalBytes, out var canonical))
        {
            return false;
        }
        // The signature is checked before any parsing, so unsigned bytes never reach the JSON
        // parser.
        if (!Ed25519Crypto.VerifyBase64Url(releasePublicKeyBase64Url, SigningInput(canonical), signatureBase64Url))
        {
            return false;
        }
        return TryParseCanonical(canonical, out notice);
    }

    public static bool TryParseCanonical(byte[] canonical, out RevocationNotice? notice)
    {
        notice = null;
        // The size limit is checked again here because this method is public and can be called
        // without TryDecodeBase64Url.
        if (canonical.Length > MaxCanonicalBytes || canonical.Length == 0)
        {
            return false;
        }
        try
        {
            // Requiring exactly four members rejects any notice that carries an extra field.
            if (JsonNode.Parse(canonical) is not JsonObject obj || obj.Count != 4)
            {
                return false;
            }
            if (obj["product"] is not JsonValue product || !product.TryGetValue<string>(out var productText) || productText != ProductName)
            {
                return false;
            }
            // The serial only has to read as an int here; its range is enforced later by
            // IsWellFormed.
            if (obj["serial"] is not JsonValue serialValue || !serialValue.TryGetValue<int>(out var serial))
            {
                return false;
            }
            if (obj["min_version"] is not JsonValue minVersionValue || !minVersionValue.TryGetValue<string>(out var minVersion) || minVersion is null)
            {
                return false;
            }
            if (obj["withdrawn"] is not JsonArray withdrawnArray || withdrawnArray.Count > MaxWithdrawn)
            {
                return false;
            }
            var withdrawn = new List<string>();
            foreach (var node in withdrawnArray)
            {
                if (node is not JsonValue val || !val.TryGetValue<string>(out var version) || version is null)
                {
                    return false;
                }
                withdrawn.Add(version);
            }
            var candidate = new RevocationNotice(serial, minVersion, withdrawn);
            if (!candidate.IsWellFormed())
            {
                return false;
            }
            // Re-serializing and comparing byte for byte rejects any other encoding of the same
            // content, such as added whitespace or a different key order. Each notice therefore
            // has only one accepted byte form.
            if (!candidate.CanonicalBytes().AsSpan().SequenceEqual(canonical))
            {
                return false;
            }
            notice = candidate;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares numerically part by part, unlike the ordinal order used in IsWellFormed, so
    /// "1.10.0" ranks above "1.9.0" (10 &gt; 9). Both inputs are expected to have three digit-only
    /// parts, the shape VersionPattern accepts.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < 3; i++)
        {
            var cmp = x[i].CompareTo(y[i]);
            if (cmp != 0)
            {
                return cmp;
            }
        }
        return 0;
    }

    private static int[] Parts(string v) =>
        v.Split('.').Select(x => int.Parse(x, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();

    // Strict base64url decoder: rejects padding, foreign characters, oversized input and
    // any encoding that does not round-trip to the same text.
    private static bool TryDecodeBase64Url(string s, int maxBytes, out byte[] bytes)
    {
        bytes = [];
        // A cheap length limit applied before decoding; the exact byte limit is checked after
        // decoding. At the default of 4096 bytes, valid input needs about 5,462 characters, well
        // under the 8,192 allowed.
        if (string.IsNullOrEmpty(s) || s.Length > maxBytes * 2)
        {
            return false;
        }
        foreach (var c in s)
        {
            if (!(c is >= 'A' and <= 'Z' || c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '-' || c == '_'))
            {
                return false;
            }
        }
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url omits: a length of 10 gets (4 - 2) % 4 = 2 '='
        // characters, and a length of 8 gets none.
        b64 += new string('=', (4 - (b64.Length % 4)) % 4);
        try
        {
            bytes = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return false;
        }
        // Re-encoding the bytes and requiring the same text rejects encodings with nonzero unused
        // trailing bits, so each byte sequence has a single accepted text.
        if (bytes.Length > maxBytes || !string.Equals(Base64Url.Encode(bytes), s, StringComparison.Ordinal))
        {
            bytes = [];
            return false;
        }
        return true;
    }
}
