using System.Collections.Frozen;
using System.Security.Cryptography;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// The SHA keyed asset store. Every asset the client displays passes through
/// <see cref="StoreAsync"/>, which enforces a size cap and a MIME allowlist and verifies the
/// content hash as it downloads.
/// </summary>
public sealed class AssetCache
{
    private readonly string _dir;

    public AssetCache(string dir)
    {
        // A blank directory is refused before anything is created on disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(dir);
        _dir = dir;
        // This does nothing when the directory already exists, so reopening an existing cache
        // keeps its files.
        Directory.CreateDirectory(dir);
    }

    /// <summary>The MIME types the cache accepts.</summary>
    public static readonly ISet<string> AllowedMimes = new HashSet<string>(StringComparer.Ordinal)
    {
        "image/png", "image/jpeg", "image/webp", "video/mp4", "video/webm",
    };

    /// <summary>The video MIME types.</summary>
    public static readonly ISet<string> VideoMimes = new HashSet<string>(StringComparer.Ordinal)
    {
        "video/mp4", "video/webm",
    };

    /// <summary>
    /// A null MIME returns false instead of throwing.
    /// </summary>
    public static bool IsVideo(string mime) => mime is not null && VideoMimes.Contains(mime);

    /// <summary>The largest asset the cache will store (200 MiB).</summary>
    public const long MaxAssetBytes = 200L * 1024 * 1024;

    /// <summary>A sha256 as 64 lowercase hex characters; anything else cannot name a valid blob.</summary>
    private static bool IsHex64(string h)
    {
        if (h.Length != 64) return false;
        foreach (var c in h)
        {
            // Only lowercase hex passes, so an uppercase hash is refused here.
            bool hex = c is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!hex) return false;
        }

        return true;
    }

    public string PathFor(string hash)
    {
        // The hash names a file on disk, and a manifest is the portal's to send — a hash holding ../
        // segments would otherwise walk out of the cache directory.
        if (!IsHex64(hash)) throw new AssetRefusedException(AssetRefusalReason.SizeMismatch, "bad-hash");
        return Path.Combine(_dir, hash);
    }

    public bool Has(string hash) => File.Exists(PathFor(hash));

    /// <summary>
    /// Copies <paramref name="source"/> into the cache under <paramref name="hash"/>, atomically: the
    /// bytes land in a temp file and are renamed into place only once the stream ends, so a half
    /// downloaded asset is never visible under its real name. The declared size and MIME are enforced
    /// as the bytes pass through — a download is refused the moment it outgrows its manifest entry.
    /// When the whole stream has been read, the content is hashed and compared to
    /// <paramref name="hash"/>. A mismatch is refused and the temp file removed.
    /// </summary>
    public async Task<string> StoreAsync(string hash, long expectedSize, string mime, Stream source, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hash);
        ArgumentNullException.ThrowIfNull(source);
        if (!AllowedMimes.Contains(mime)) throw new AssetRefusedException(AssetRefusalReason.MimeNotAllowed, hash);

        // The hash is a manifest value, not a proven sha256, so check its shape before it names
        // a file: non-hex or shorter than 64 would let PathFor resolve outside the cache directory.
        if (!IsHex64(hash)) throw new AssetRefusedException(AssetRefusalReason.SizeMismatch, "bad-hash");

        // The cap is 209,715,200 bytes (200 × 1024 × 1024). A declared size of zero is allowed and
        // then needs an empty stream.
        if (expectedSize > MaxAssetBytes) throw new AssetRefusedException(AssetRefusalReason.SizeMismatch, hash);
        if (expectedSize < 0)             throw new AssetRefusedException(AssetRefusalReason.SizeMismatch, hash);

        var final = PathFor(hash);
        // The GUID suffix gives two concurrent downloads of the same hash separate temp files, so
        // neither truncates the other's.
        var tmp = Path.Combine(_dir, hash + ".tmp-" + Guid.NewGuid().ToString("N"));

        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;

            using (var outFile = File.Create(tmp))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // This check runs before the chunk is hashed or written, so the temp file
                    // never holds more than expectedSize bytes.
                    if (total > expectedSize) throw new AssetRefusedException(AssetRefusalReason.Oversize, hash);

                    sha.AppendData(buffer, 0, read);
                    await outFile.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }

            // A stream that ends early is refused here, before hashing, even if its bytes so far
            // were correct.
            if (total != expectedSize) throw new AssetRefusedException(AssetRefusalReason.SizeMismatch, hash);

            // The digest covers exactly the bytes that were written to the temp file.
            var actual = Convert.ToHexStringLower(sha.GetHashAndReset());
            if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                throw new AssetRefusedException(AssetRefusalReason.HashMismatch, hash);

            // Overwrite lets a second download of an already cached hash replace the file instead
            // of failing.
            File.Move(tmp, final, overwrite: true);
            return final;
        }
        catch
        {
            // This also runs on cancellation and on write errors, so no exit path leaves a temp
            // file behind.
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>
    /// Removes files no longer named by <paramref name="referencedHashes"/> and any stray temp file
    /// left behind by a crash. Returns the number of files removed.
    /// </summary>
    public int Prune(ISet<string> referencedHashes)
    {
        ArgumentNullException.ThrowIfNull(referencedHashes);

        int removed = 0;
        foreach (var path in Directory.EnumerateFiles(_dir))
        {
            var name = Path.GetFileName(path);
            bool temp = name.Contains(".tmp-", StringComparison.Ordinal);
            // A temp file's name starts with its hash, so the hash is the part before ".tmp-".
            var hash = temp ? name[..name.IndexOf(".tmp-", StringComparison.Ordinal)] : name;

            // A *.tmp-* file is only ever a download that died before the rename, so it is removed
            // even when its hash is still referenced.
            if (referencedHashes.Contains(hash) && !temp)
                continue;

            // Only successful deletions are counted. A file that is still locked stays and is
            // tried again on the next call.
            if (TryDelete(path)) removed++;
        }

        return removed;
    }

    private static bool TryDelete(string path)
    {
        try
        {
            // A file that is already gone counts as removed.
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            // Still in use — the next prune will try again; removal is best effort.
            return false;
        }
    }
}
