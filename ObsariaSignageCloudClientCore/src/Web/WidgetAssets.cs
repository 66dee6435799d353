using System.Collections.Frozen;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Obsaria.Signage.Cloud.ClientCore.Web;

/// <summary>
/// Serves the bundled widgets at the player's own <c>/widgets/</c> URLs, from embedded resources.
/// </summary>
public static class WidgetAssets
{
    /// <summary>
    /// Leading and trailing slashes are part of the match; TryWidgetFile strips exactly this
    /// prefix.
    /// </summary>
    public const string PathPrefix = "/widgets/";

    /// <summary>Content types by file name. Only names in this map are served.</summary>
    public static readonly FrozenDictionary<string, string> ContentTypes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["clock.html"] = "text/html; charset=utf-8",
            ["countdown.html"] = "text/html; charset=utf-8",
            ["widget.css"] = "text/css; charset=utf-8",
            ["common.js"] = "text/javascript; charset=utf-8",
            ["clock.js"] = "text/javascript; charset=utf-8",
            ["countdown.js"] = "text/javascript; charset=utf-8",
            ["fonts/hanken-400.woff2"] = "font/woff2",
            ["fonts/hanken-600.woff2"] = "font/woff2",
            ["fonts/hanken-700.woff2"] = "font/woff2",
            ["fonts/geist-mono-vf.ttf"] = "font/ttf",
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The widget pages that can be served inlined.</summary>
    public static readonly FrozenSet<string> Pages =
        new[] { "clock.html", "countdown.html" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Caches never evict; each holds at most one entry per listed file.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// A failed build is cached as null too, so inlining is attempted once per page per process.
    /// </summary>
    private static readonly Dictionary<string, string?> Inlined = new(StringComparer.Ordinal);

    /// <summary>The manifest resource name for a file, e.g. <c>widgets/widget.css</c>.</summary>
    public static string ResourceName(string file) => "widgets/" + file;

    /// <summary>Null when <paramref name="file"/> is not a bundled widget.</summary>
    public static byte[]? Read(string file)
    {
        // Null or empty names throw rather than returning null.
        ArgumentException.ThrowIfNullOrEmpty(file);
        if (!ContentTypes.ContainsKey(file))
        {
            return null;
        }

        // One lock covers lookup and load, so concurrent callers read each resource only once.
        lock (Cache)
        {
            if (Cache.TryGetValue(file, out var cached))
            {
                return cached;
            }

            using var stream = typeof(WidgetAssets).Assembly.GetManifestResourceStream(ResourceName(file));
            // A missing resource is not cached, so a later call retries the lookup.
            if (stream is null)
            {
                return null;
            }

            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var bytes = buffer.ToArray();
            Cache[file] = bytes;
            return bytes;
        }
    }

    /// <summary>
    /// <paramref name="page"/> with its stylesheet, scripts and fonts inlined, so it makes no requests
    /// for them. Null when it is not a bundled page or inlining fails.
    /// </summary>
    public static string? InlinePage(string page)
    {
        ArgumentException.ThrowIfNullOrEmpty(page);
        if (!Pages.Contains(page))
        {
            return null;
        }

        lock (Inlined)
        {
            if (Inlined.TryGetValue(page, out var cached))
            {
                return cached;
            }

            // Build runs under the lock, and it reads assets under the Cache lock; the order is
            // always Inlined then Cache.
            var built = Build(page);
            Inlined[page] = built;
            return built;
        }
    }

    private static string? Build(string page)
    {
        var html = Text(page);
        if (html is null)
        {
            return null;
        }

        // Assets that would close their carrier early cannot be inlined.
        var missing = false;
        // The patterns match the exact attribute order and quoting of the bundled pages; other
        // spellings stay as references and then fail the prefix check below.
        var styles = new Regex("<link rel=\"stylesheet\" href=\"/widgets/([^\"]+)\">");
        var scripts = new Regex("<script src=\"/widgets/([^\"]+)\"></script>");

        html = styles.Replace(html, m => InlineCss(m.Groups[1].Value) is { } css ? "<style>" + css + "</style>" : Missing());
        html = scripts.Replace(html, m => Text(m.Groups[1].Value) is { } js ? "<script>" + js + "</script>" : Missing());

        // One missing or unsafe asset rejects the whole page rather than serving it partly
        // inlined.
        if (missing)
        {
            return null;
        }

        // Every other reference would leave the bundle.
        return html.Contains(PathPrefix, StringComparison.Ordinal) ? null : html;

        // Returns an empty replacement and records the failure for the caller.
        string Missing()
        {
            missing = true;
            return string.Empty;
        }
    }

    private static string? InlineCss(string file)
    {
        var css = Text(file);
        if (css is null)
        {
            return null;
        }

        // Fonts are embedded as data URLs, so the stylesheet makes no requests for them.
        var fonts = new Regex("url\\(\"/widgets/([^\")]+)\"\\)");
        // Fonts that are unlisted or lack a resource reject the stylesheet.
        var missing = false;
        css = fonts.Replace(css, m =>
        {
            var name = m.Groups[1].Value;
            if (Read(name) is not { } bytes || !ContentTypes.TryGetValue(name, out var type))
            {
                missing = true;
                return string.Empty;
            }

            return "url(\"data:" + type + ";base64," + Convert.ToBase64String(bytes) + "\")";
        });

        // Any "</" in the stylesheet could end the style element early, so it is refused.
        return missing || css.Contains("</", StringComparison.OrdinalIgnoreCase) ? null : css;
    }

    private static string? Text(string file)
    {
        if (Read(file) is not { } bytes)
        {
            return null;
        }

        // Resources are decoded as UTF-8; a byte-order mark, if present, stays in the text.
        var text = System.Text.Encoding.UTF8.GetString(bytes);

        // A script that closes its carrier early would run whatever follows as markup.
        return file.EndsWith(".js", StringComparison.Ordinal) && text.Contains("</script", StringComparison.OrdinalIgnoreCase)
            ? null
            : text;
    }

    /// <summary>Bundled files whose embedded resource is missing.</summary>
    public static IEnumerable<string> MissingResources() =>
        ContentTypes.Keys.Where(f => typeof(WidgetAssets).Assembly.GetManifestResourceStream(ResourceName(f)) is null);
}
