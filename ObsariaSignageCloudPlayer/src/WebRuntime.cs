using System;
using System.IO;
using System.Linq;
using Obsaria.Signage.Cloud.ClientCore.Web;
using Microsoft.Web.WebView2.Core;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// WebView2 runtime presence and the profile-folder scheme. The runtime version is queried once and
/// checked against the minimum the web items need; without a sufficient runtime, web items are skipped.
/// </summary>
internal static class WebRuntime
{

    private static string? _version;
    private static bool _checked;
    private static bool _createFailed;

    /// <summary>
    /// This temp-folder root applies until Initialize runs.
    /// </summary>
    private static string _root = Path.Combine(Path.GetTempPath(), "obsaria-ds-webview2");
    private static Action<string> _log = _ => { };

    public static void Initialize(string stateDir, Action<string> log)
    {
        _log = log;
        // The trailing separator is trimmed so GetDirectoryName yields the parent. Example:
        // "C:\ds\state\" gives "C:\ds", so the root becomes "C:\ds\webview2".
        var parent = Path.GetDirectoryName(Path.GetFullPath(stateDir).TrimEnd(Path.DirectorySeparatorChar));
        if (!string.IsNullOrEmpty(parent))
        {
            _root = Path.Combine(parent, "webview2");
        }
    }

    /// <summary>
    /// The per-profile user-data folder: letters, digits, '-' and '_' kept, everything else '_'.
    /// </summary>
    public static string FolderFor(string key)
    {
        // Different keys can share a folder: "a.b" and "a b" both map to "a_b". An empty key
        // yields the root itself.
        var safe = new string(key.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        return Path.Combine(_root, safe);
    }

    /// <summary>
    /// False when the runtime is missing, too old, or the control failed to start. The runtime is probed
    /// once, and its problems are logged once.
    /// </summary>
    public static bool Available
    {
        get
        {
            if (!_checked)
            {
                // Set before probing, so a probe that throws is never retried.
                _checked = true;
                try
                {
                    _version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                }
                catch (Exception ex) // no runtime → the probe throws
                {
                    _version = null;
                    _log("web: WebView2 runtime not found (" + ex.GetType().Name + "); web items will be skipped.");
                }
                // A too-old version is logged here but still stored. The decision to skip is made
                // below.
                if (_version is not null && !WebGuards.RuntimeSufficient(_version, WebGuards.MinimumRuntimeVersion))
                {
                    _log("web: WebView2 runtime " + _version + " is older than " + WebGuards.MinimumRuntimeVersion + "; web items will be skipped.");
                }
            }
            // This is evaluated on every call, so a later MarkCreateFailed takes effect after the
            // one-time probe.
            return !WebGuards.ShouldSkipWebItems(_version, _createFailed);
        }
    }

    /// <summary>The runtime is present but the web zone failed to start (unexpected platform error): skip it from now on.</summary>
    public static void MarkCreateFailed(string why)
    {
        // Nothing shown resets this flag, so web items stay skipped for the rest of the process.
        _createFailed = true;
        _log("web: could not start the browser control (" + why + "); web items will be skipped.");
    }
}
