using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>A release manifest is the single authority for "is there an update and what is it".
/// The version is the manifest's; the download URL and the binary hash it names are both inside
/// the signed bytes, so whichever of the three a device applies was necessarily signed together
/// with the other two.</summary>
public static class ReleaseManifest
{
    // Bounded field widths keep every part well inside integer range and the canonical
    // form free of leading zeros (no maximum-safe-integer concern in any language).
    public static readonly Regex VersionPattern = new(
        @"^(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,4})$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Null or any text outside the pattern is rejected, so a missing version never counts as
    /// valid. Example: "1.2.3" passes, while "01.2.3", "1.2" and "1.2.3-beta" fail.
    /// </summary>
    public static bool IsValidVersion(string? version) =>
        version is not null && VersionPattern.IsMatch(version);

    /// <summary>The exact bytes the signing key signs: a domain prefix and the JCS canonical JSON
    /// of the product, version, download URL and hash, so a signature can't be used to swap URLs or hashes.</summary>
    public static byte[] SigningInput(string version, string downloadUrl, string sha256)
    {
        // Blank fields throw here rather than producing a signature over empty values.
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        var payload = new JsonObject
        {
            ["product"] = RevocationNotice.ProductName,
            ["version"] = version,
            ["download_url"] = downloadUrl,
            ["sha256"] = sha256,
        };
        // The domain prefix keeps a release signature from verifying as a request or revocation
        // signature over the same JSON.
        return Domain.Prefixed(Domain.Release, Jcs.CanonicalBytes(payload));
    }

    /// <summary>
    /// Only the public key argument throws when blank. A blank signature or field returns false, so
    /// callers can treat malformed announcements as simply unverified.
    /// </summary>
    public static bool Verify(string releasePublicKeyBase64Url, string version, string downloadUrl, string sha256, string signatureBase64Url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releasePublicKeyBase64Url);
        if (string.IsNullOrWhiteSpace(signatureBase64Url))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(downloadUrl) || string.IsNullOrWhiteSpace(sha256))
        {
            return false;
        }
        return Ed25519Crypto.VerifyBase64Url(releasePublicKeyBase64Url, SigningInput(version, downloadUrl, sha256), signatureBase64Url);
    }
}
