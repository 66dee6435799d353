namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// A verified schedule as the form plays it: its etag and publish id, the render plans for the
/// outputs this machine has (after <see cref="ScheduleDocument.IntersectWithInventory"/>), and
/// its entries.
/// </summary>
public sealed class ScheduleSnapshot
{
    private readonly AssetCache _cache;

    public ScheduleSnapshot(string etag, string? publishId, IReadOnlyList<RenderPlan> renderPlans,
        IReadOnlyList<PlaylistEntry> entries, AssetCache cache)
    {
        Etag = etag;
        PublishId = publishId;
        RenderPlans = renderPlans;
        Entries = entries;
        _cache = cache;
    }

    public string Etag { get; }
    public string? PublishId { get; }
    public IReadOnlyList<RenderPlan> RenderPlans { get; }
    public IReadOnlyList<PlaylistEntry> Entries { get; }

    /// <summary>The entries that can play now: those needing no asset, and those whose asset is in
    /// the cache, with <see cref="PlaylistAsset.LocalPath"/> set to its file.</summary>
    public IReadOnlyList<PlaylistEntry> PlayableEntries() =>
        Entries.Where(e => e.Asset is null || IsCached(e.Asset.Sha256))
            .Select(e => e.Asset is null ? e : e with { Asset = e.Asset with { LocalPath = _cache.PathFor(e.Asset.Sha256) } })
            .ToList();

    private bool IsCached(string sha256)
    {
        try
        {
            return _cache.Has(sha256);
        }
        catch (AssetRefusedException)
        {
            // Not a sha256: it can name no cached file.
            return false;
        }
    }
}
