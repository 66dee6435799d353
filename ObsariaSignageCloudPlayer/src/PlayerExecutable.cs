using System.Reflection;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// The player's own executable. Under Mono the process is the mono binary, so the process path
/// (Polyfill's <c>Environment.ProcessPath</c> on .NET Framework) names mono itself, and update and
/// relaunch would act on it; the entry assembly is Player.exe on Windows and under Mono alike.
/// Mono starts a managed .exe through the runtime, so relaunching this path works there too.
/// </summary>
internal static class PlayerExecutable
{
    /// <summary>The full path of Player.exe, or null when the entry assembly has no file.</summary>
    public static string? Path =>
        Assembly.GetEntryAssembly()?.Location is { Length: > 0 } location ? location : null;
}
