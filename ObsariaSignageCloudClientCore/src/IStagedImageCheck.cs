namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>The pre-swap seam: checks that a staged image is launchable before it replaces the
/// running one.</summary>
public interface IStagedImageCheck
{
    /// <summary>Single-file magic check of a staged file against its expected version. Null = launchable.</summary>
    string? RefusalFor(string filePath, string expectedVersion);

    /// <summary>Folder install gate for an extracted archive. Null = launchable.</summary>
    string? FolderRefusalFor(string extractedDir, ArchiveLayout layout, string expectedVersion);
}
