using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>The running player's version, in <see cref="ReleaseManifest.VersionPattern"/> form.</summary>
public static class UpdateVersion
{
    /// <summary>The assembly's informational version without build metadata (the SDK appends
    /// "+commit"); the assembly version's first three parts when that is not a release version.</summary>
    public static string FromAssembly(Assembly assembly)
    {
        string? informational = WithoutBuildMetadata(
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        if (ReleaseManifest.IsValidVersion(informational))
        {
            return informational!;
        }
        Version? v = assembly.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
    }

    /// <summary>"1.2.3+abc" is release 1.2.3: build metadata never names another release.</summary>
    internal static string? WithoutBuildMetadata(string? version)
    {
        int plus = version?.IndexOf('+') ?? -1;
        return (plus >= 0 ? version![..plus] : version)?.Trim();
    }
}

/// <summary>The release public key the build embedded.</summary>
public static class ReleaseTrust
{
    public const string MetadataKey = "ReleasePublicKey";

    /// <summary>The <c>[AssemblyMetadata("ReleasePublicKey", …)]</c> value, or "" when the build was
    /// given none; every remote update is then refused.</summary>
    public static string FromAssembly(Assembly assembly) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .LastOrDefault(a => a.Key == MetadataKey)?.Value?.Trim() ?? "";
}

/// <summary>The folders of the separate updater service; its files are the interface between
/// the two. The player writes into <see cref="UpdatesDir"/> and only reads <see cref="StateDir"/>.</summary>
public static class UpdaterPaths
{
    private static string Root() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NordaTo Client Updater");

    public static string UpdatesDir() => Path.Combine(Root(), "updates");

    public static string StateDir() => Path.Combine(Root(), "state");

    /// <summary>The request a handoff leaves for the updater (see <see cref="UpdateHandoff"/>).</summary>
    public static string PendingRequest() => Path.Combine(UpdatesDir(), "pending-request.json");

    /// <summary>Where the player says that the version it runs proved healthy.</summary>
    public static string HealthMarker() => Path.Combine(UpdatesDir(), "health-marker.json");
}

/// <summary>The marker that tells the updater the version it installed runs well.</summary>
public static class HealthMarker
{
    /// <summary>Writes <c>{"version","healthy_at"}</c>; IO errors reach the caller.</summary>
    public static void Write(IUpdateFileSystem fs, string path, string version, DateTimeOffset time) =>
        fs.WriteAllTextAtomic(path, new JsonObject
        {
            ["version"] = version,
            ["healthy_at"] = Timestamps.Format(time),
        }.ToJsonString());
}

/// <summary>Whether the player on trial works.</summary>
public interface IHealthProbe
{
    Task<bool> IsHealthyAsync(CancellationToken ct);
}

/// <summary>How a trial's health check ended.</summary>
public enum HealthOutcome
{
    /// <summary>The probe was healthy: the update is kept.</summary>
    Commit,

    /// <summary>Never healthy within the attempts: the trial stays uncommitted and the next start
    /// rolls it back.</summary>
    Uncommitted,
}

/// <summary>What a start must do first about updates.</summary>
public enum StartupAction
{
    None,
    /// <summary>An update is staged: apply it (or hand it to the updater) and relaunch.</summary>
    Apply,
    /// <summary>The last start was a trial that never committed: restore the backup.</summary>
    ApplyRollback,
    /// <summary>This start runs a freshly applied update: check its health.</summary>
    BeginTrial,
}

/// <summary>Whether the updater now has the staged update.</summary>
public enum HandoffOutcome
{
    Handed,
    /// <summary>The version is revoked; its payload was dropped.</summary>
    Refused,
    /// <summary>Nothing staged, or the request could not be written; the player runs on as it is.</summary>
    Failed,
}

/// <summary>What <see cref="UpdateHandoff.Hand"/> did.</summary>
public sealed record HandoffResult(HandoffOutcome Outcome, string? Version, string? Reason);

/// <summary>An update the player will not stage; <see cref="Reason"/> is a stable token.</summary>
public sealed class UpdateRefusedException : Exception
{
    public UpdateRefusedException(string reason) : base(reason)
    {
    }

    public string Reason => Message;
}

/// <summary>The JSON files and folder trees the update classes share.</summary>
internal static class UpdateFiles
{
    /// <summary>Left beside a replaced file: a running executable can be renamed but not overwritten.</summary>
    private const string ReplacedSuffix = ".replaced";

    /// <summary>The file's object, or an empty one when it is missing or unreadable.</summary>
    public static JsonObject ReadObject(IUpdateFileSystem fs, string path)
    {
        try
        {
            return JsonNode.Parse(fs.ReadAllText(path) ?? "{}") as JsonObject ?? new JsonObject();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }

    public static string? Str(JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static void CopyTree(string from, string to)
    {
        foreach (var (source, target) in Pairs(from, to))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>Copies <paramref name="from"/> over <paramref name="to"/>, moving each file it replaces
    /// aside first. Files only in <paramref name="to"/> stay (the install folder also holds the trust
    /// anchor).</summary>
    public static void Overlay(string from, string to)
    {
        foreach (var (source, target) in Pairs(from, to))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                File.Delete(target + ReplacedSuffix);
                File.Move(target, target + ReplacedSuffix);
            }
            File.Copy(source, target);
        }
    }

    public static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover folder costs only space; the next stage or apply replaces it.
        }
    }

    public static bool IsUnder(string path, string dir) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<(string Source, string Target)> Pairs(string from, string to)
    {
        string root = Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar);
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith(ReplacedSuffix, StringComparison.OrdinalIgnoreCase))
            .Select(f => (f, Path.Combine(to, f.Substring(root.Length + 1))))
            .ToList();
    }
}
