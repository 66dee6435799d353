namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// Result of applying an update.
/// </summary>
public sealed record ApplyResult(bool Applied, string? Version, string? Reason);

/// <summary>
/// A staged update: the extracted update sits at <c>Path</c> awaiting apply.
/// </summary>
public sealed record StagedUpdate(string Version, string Path, string Sha256, string? DownloadUrl, string? Signature);
