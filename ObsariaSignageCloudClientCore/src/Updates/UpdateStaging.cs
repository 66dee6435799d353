using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>Fetches a release payload to a file, never more than the given bytes.</summary>
public sealed class HttpUpdateDownloader
{
    private readonly HttpClient _http;
    private readonly long _maxBytes;

    public HttpUpdateDownloader(HttpClient http, long maxBytes)
    {
        _http = http;
        _maxBytes = maxBytes;
    }

    /// <summary>Writes the download to <paramref name="path"/> and returns its sha256 (lowercase hex);
    /// refuses it (<c>download_too_large</c>) as soon as it declares or outgrows the limit.</summary>
    public async Task<string> DownloadAsync(string url, string path, CancellationToken ct)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > _maxBytes)
        {
            throw new UpdateRefusedException("download_too_large");
        }
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var file = File.Create(path);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > _maxBytes)
            {
                throw new UpdateRefusedException("download_too_large");
            }
            sha.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }
}

/// <summary>
/// Turns an <c>update</c> command's args (<c>version</c>, <c>download_url</c>, <c>sha256</c>,
/// <c>signature</c>, optionally <c>revocation</c> and <c>revocation_signature</c>) into an update
/// staged for the applier: the release signature, the revocation records, the size, the hash and
/// the image must all pass first. A refusal is an <see cref="UpdateRefusedException"/>.
/// </summary>
public sealed class UpdateStaging
{
    private readonly HttpUpdateDownloader _downloader;
    private readonly string _releaseKey;
    private readonly UpdateApplier _applier;
    private readonly IUpdateFileSystem _fs;
    private readonly RevocationStore _revocations;

    public UpdateStaging(HttpUpdateDownloader downloader, string releaseKey, UpdateApplier applier,
        IUpdateFileSystem fs, RevocationStore revocations)
    {
        _downloader = downloader;
        _releaseKey = (releaseKey ?? "").Trim();
        _applier = applier;
        _fs = fs;
        _revocations = revocations;
    }

    public async Task<StagedUpdate> StageAsync(JsonObject args, CancellationToken ct)
    {
        string version = TrustAnchor.Str(args, "version");
        string url = TrustAnchor.Str(args, "download_url");
        string sha256 = TrustAnchor.Str(args, "sha256");
        string signature = TrustAnchor.Str(args, "signature");
        // A carried notice is evidence only: the store keeps it if it verifies, even when this
        // update is refused below.
        string? revocation = UpdateFiles.Str(args, RevocationNotice.ArgRevocation);
        if (revocation is not null)
        {
            _revocations.Offer(revocation, UpdateFiles.Str(args, RevocationNotice.ArgSignature));
        }
        if (_releaseKey.Length == 0)
        {
            throw new UpdateRefusedException("release_key_not_configured");
        }
        if (!ReleaseManifest.IsValidVersion(version))
        {
            throw new UpdateRefusedException("version_invalid");
        }
        if (!ReleaseManifest.Verify(_releaseKey, version, url, sha256, signature))
        {
            throw new UpdateRefusedException("signature_invalid");
        }
        if (_revocations.RefusalFor(version) is { } revoked)
        {
            throw new UpdateRefusedException(revoked);
        }

        _fs.CreateDirectory(_applier.StagingDir);
        string dir = Path.Combine(_applier.StagingDir, version);
        string download = dir + ".download";
        try
        {
            string actual = await _downloader.DownloadAsync(url, download, ct).ConfigureAwait(false);
            if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateRefusedException("sha256_mismatch");
            }
            UpdateFiles.TryDeleteDirectory(dir);
            Directory.CreateDirectory(dir);
            // An archive holds the whole install; any other payload is the player executable itself.
            if (ReleaseArtifact.IsArchive(url))
            {
                ZipFile.ExtractToDirectory(download, dir);
            }
            else
            {
                File.Move(download, Path.Combine(dir, ArchiveLayout.Player.MainExe));
            }
            if (_applier.CheckImage(dir, version) is { } refusal)
            {
                throw new UpdateRefusedException(refusal);
            }
        }
        catch
        {
            UpdateFiles.TryDeleteDirectory(dir);
            throw;
        }
        finally
        {
            if (File.Exists(download)) File.Delete(download);
        }
        var staged = new StagedUpdate(version, dir, sha256, url, signature);
        _applier.Stage(staged);
        return staged;
    }
}
