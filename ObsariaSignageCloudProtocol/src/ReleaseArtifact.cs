namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Release download URL extensions under the protocol column: <c>.zip</c> archive and
/// <c>.apk</c> installer. Clients select by release platform string and this suffix.
/// Case-insensitive suffix match; http(s) URIs use <see cref="Uri.AbsolutePath"/>, other
/// values use characters before <c>?</c> or <c>#</c>.
/// </summary>
public static class ReleaseArtifact
{
    /// <summary>Minimum client semver that may perform a zip apply under the protocol column.</summary>
    public const string MinWindowsArchiveClientVersion = "1.0.6";

    /// <summary>True when the download path ends in <c>.zip</c> (archive apply).</summary>
    public static bool IsArchive(string? downloadUrl) =>
        PathEndsWith(downloadUrl, ".zip");

    /// <summary>True when the download path ends in <c>.apk</c> (Android installer apply).</summary>
    public static bool IsApk(string? downloadUrl) =>
        PathEndsWith(downloadUrl, ".apk");

    /// <summary>True when the release platform is the Android installer platform string.</summary>
    public static bool IsAndroidPlatform(string? platform)
    {
        // The platform match is ordinal and case-sensitive, unlike the suffix match; "Android"
        // does not match.
        return string.Equals(platform, "android", StringComparison.Ordinal);
    }

    private static bool PathEndsWith(string? downloadUrl, string suffix)
    {
        // A null, empty or blank URL never matches either format.
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            return false;
        }

        string path = downloadUrl.Trim();
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http")
        {
            path = uri.AbsolutePath;
        }
        else
        {
            // For relative or other-scheme values, everything from the first '?' or '#' onward is
            // cut before matching.
            int q = path.IndexOfAny(['?', '#']);
            if (q >= 0)
            {
                path = path[..q];
            }
        }

        return path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the release platform is a Windows desktop platform
    /// (<c>windows-*</c>).</summary>
    public static bool IsWindowsPlatform(string? platform)
    {
        // "windows-" must be matched in full, including the dash; plain "windows" is not a Windows
        // platform here.
        return platform is not null
               && platform.StartsWith("windows-", StringComparison.Ordinal);
    }
}
