namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>Why the asset cache refused a download.</summary>
public enum AssetRefusalReason
{
    SizeMismatch,
    Oversize,
    MimeNotAllowed,
    HashMismatch,
}

/// <summary>An asset the cache would not store; the message is the asset's hash (or "bad-hash").</summary>
public sealed class AssetRefusedException : Exception
{
    public AssetRefusedException(AssetRefusalReason reason, string hash)
        : base(reason + ": " + hash)
    {
        Reason = reason;
        Hash = hash;
    }

    public AssetRefusalReason Reason { get; }
    public string Hash { get; }
}
