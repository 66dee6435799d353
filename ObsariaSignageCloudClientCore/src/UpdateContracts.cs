using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>The file operations the update and revocation code performs, behind a seam so tests
/// can run them against a folder of their own.</summary>
public interface IUpdateFileSystem
{
    void CreateDirectory(string path);

    /// <summary>Writes the whole text or nothing: a temp file beside the target, then a move over it.</summary>
    void WriteAllTextAtomic(string path, string contents);

    /// <summary>The file's text, or null when the file does not exist.</summary>
    string? ReadAllText(string path);
}

/// <summary>The real disk.</summary>
public sealed class PhysicalUpdateFileSystem : IUpdateFileSystem
{
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void WriteAllTextAtomic(string path, string contents)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, contents);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public string? ReadAllText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;
}

/// <summary>A source of update outcomes for the heartbeat's <c>reports</c>: the report still to
/// send, and the acknowledgement once it was sent.</summary>
public interface IUpdateReporting
{
    /// <summary>The report to send with the next heartbeat, or null when there is none.</summary>
    JsonObject? PendingReport();

    /// <summary>The report returned by the last <see cref="PendingReport"/> reached the cloud.</summary>
    void MarkReported();
}

/// <summary>Where the launchable player sits inside an extracted release archive.</summary>
public sealed record ArchiveLayout(string MainExe)
{
    /// <summary>The player's archives hold the executable at their root.</summary>
    public static ArchiveLayout Player { get; } = new("Player.exe");
}
