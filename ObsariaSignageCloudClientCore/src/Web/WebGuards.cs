using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore.Web;

/// <summary>
/// Navigation, frame and runtime rules for web items; every URL comparison here is ordinal except
/// the frame-origin prefix test.
/// </summary>
public static class WebGuards
{
    public const string MinimumRuntimeVersion = "120.0.0.0";

    public static readonly TimeSpan RecycleAfter = TimeSpan.FromHours(6);
    public const int NavigationTimeoutMs = 20_000;
    public const int RecycleAfterItems = 25;

    public const string YouTubeFrameUrl = "https://portal.player.example/player/youtube-frame";

    public const string VimeoFrameUrl = "https://portal.player.example/player/vimeo-frame";

    public const string VideoFrameUrl = "https://portal.player.example/player/video-frame";

    public const string FrameOrigin = "https://portal.player.example";

    public const string YouTubeFrameOrigin = FrameOrigin;

    public const string VideoHost = "media.player.example";

    /// <summary>
    /// Exact ordinal match only, so a frame URL with a query, fragment or different case is not a
    /// frame page.
    /// </summary>
    public static bool IsFramePage(string url) =>
        string.Equals(url, YouTubeFrameUrl, StringComparison.Ordinal)
        || string.Equals(url, VimeoFrameUrl, StringComparison.Ordinal)
        || string.Equals(url, VideoFrameUrl, StringComparison.Ordinal);

    /// <summary>
    /// YouTube is tested before Vimeo; an item matching neither has no frame and is checked against
    /// its own URL.
    /// </summary>
    public static string? FrameUrlFor(string itemUrl) =>
        WebUrlPolicy.IsYouTubeEmbed(itemUrl) ? YouTubeFrameUrl
        : WebUrlPolicy.IsVimeoPlayer(itemUrl) ? VimeoFrameUrl
        : null;

    /// <summary>Resources WebGuards answers locally instead of downloading or reaching the network.</summary>
    /// <param name="requestUri">Null when the request carries no URI.</param>
    public static bool AnswersLocally(string itemUrl, string? requestUri) =>
        requestUri is not null
        && ((IsOnFrameOrigin(requestUri) && (FrameUrlFor(itemUrl) is not null || IsFramePage(itemUrl)))
            || LocalWidgetFile(itemUrl, requestUri) is not null);

    /// <summary>
    /// The trailing slash keeps a host such as the frame origin followed by more letters from
    /// counting as the same origin.
    /// </summary>
    private static bool IsOnFrameOrigin(string requestUri) =>
        string.Equals(requestUri, FrameOrigin, StringComparison.OrdinalIgnoreCase)
        || requestUri.StartsWith(FrameOrigin + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both URLs must pass the policy and share an origin, and the item itself must be a bundled
    /// page; only then is the requested path mapped to a widget file name.
    /// </summary>
    public static string? LocalWidgetFile(string itemUrl, string requestUri)
    {
        if (!WebUrlPolicy.IsAllowed(itemUrl, out Uri? item) || item is null)
        {
            return null;
        }

        if (!WebUrlPolicy.IsAllowed(requestUri, out Uri? request) || request is null)
        {
            return null;
        }

        if (!string.Equals(WebUrlPolicy.OriginOf(item), WebUrlPolicy.OriginOf(request), StringComparison.Ordinal))
        {
            return null;
        }

        // The item must be a page, but the request may be any listed asset, such as widget.css
        // under a clock.html item.
        if (!TryWidgetFile(item.AbsolutePath, out string itemFile) || !WidgetAssets.Pages.Contains(itemFile))
        {
            return null;
        }

        return TryWidgetFile(request.AbsolutePath, out string requestFile) ? requestFile : null;
    }

    private static bool TryWidgetFile(string absolutePath, out string file)
    {
        // Set first because an out parameter must be assigned on every return path.
        file = string.Empty;
        if (!absolutePath.StartsWith(WidgetAssets.PathPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // For "/widgets/fonts/hanken-400.woff2" this yields "fonts/hanken-400.woff2", which
        // matches a map key including its subfolder.
        string name = absolutePath[WidgetAssets.PathPrefix.Length..];
        if (!WidgetAssets.ContentTypes.ContainsKey(name))
        {
            return false;
        }

        file = name;
        return true;
    }

    /// <summary>
    /// The URL an item's top-level navigation must be checked against: the bundled frame for embeds;
    /// the published URL otherwise. Widgets travel by inlining, never by navigation, so they have no
    /// frame of their own.
    /// </summary>
    public static string TopLevelUrl(string itemUrl) => FrameUrlFor(itemUrl) ?? itemUrl;

    /// <summary>
    /// HTML of the page that embeds <paramref name="itemUrl"/>. Null when it is not an embed.
    /// </summary>
    public static string? FrameHtml(string itemUrl)
    {
        // Only embeds get a wrapper page; widgets and plain sites return null here.
        if (FrameUrlFor(itemUrl) is null)
        {
            return null;
        }

        // Encoding the URL keeps a quote in it from ending the src attribute and adding markup.
        var encoded = System.Net.WebUtility.HtmlEncode(itemUrl);
        return
            "<!doctype html><html><head><meta charset=\"utf-8\">"
            + "<meta name=\"referrer\" content=\"strict-origin-when-cross-origin\">"
            + "<link rel=\"icon\" href=\"data:,\">"
            + "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}"
            + "iframe{border:0;width:100%;height:100%;display:block}</style></head><body>"
            + "<iframe src=\"" + encoded + "\" allow=\"autoplay; encrypted-media\" "
            + "referrerpolicy=\"strict-origin-when-cross-origin\"></iframe></body></html>";
    }

    /// <summary>
    /// The URL a video item's page plays from, keyed by the asset's hash.
    /// Null for anything that is not 64 lowercase hex characters.
    /// </summary>
    public static string? VideoMediaUrl(string? assetHash)
    {
        // Exactly 64 characters, lowercase hex only; uppercase digits or a null hash return null.
        if (assetHash is not { Length: 64 } || !assetHash.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
        {
            return null;
        }

        return $"https://{VideoHost}/{assetHash}";
    }

    /// <summary>
    /// HTML of the local video surface, playing <paramref name="mediaUrl"/> or else the asset's local URL.
    /// Null when the asset hash or the source URL is invalid.
    /// </summary>
    public static string? VideoFrameHtml(string? assetHash, string fit, string? mediaUrl = null, bool muted = true)
    {
        // The hash is required even when a media URL is supplied, so an invalid hash always
        // returns null.
        if (VideoMediaUrl(assetHash) is not { } local)
        {
            return null;
        }

        var source = mediaUrl ?? local;
        // The prefix check rejects text that Uri.TryCreate accepts but that is not written as
        // scheme followed by "://", so the CSP origin below matches the src as written.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var sourceUri)
            || !source.StartsWith(sourceUri.Scheme + "://", StringComparison.Ordinal))
        {
            return null;
        }

        // For host schemes only the origin is allowed, so a vendor path or query cannot ride along.
        var mediaOrigin = sourceUri.Scheme is "http" or "https" ? $"{sourceUri.Scheme}://{sourceUri.Authority}" : sourceUri.Scheme + ":";

        // Any unknown fit value, including an empty one, falls back to cover.
        var objectFit = fit switch
        {
            "contain" => "contain",
            "fill" => "fill",
            "none" => "none",
            _ => "cover",
        };

        return
            "<!doctype html><html><head><meta charset=\"utf-8\">"
            + "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; media-src "
            + mediaOrigin
            + "; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; form-action 'none'\">"
            + "<link rel=\"icon\" href=\"data:,\">"
            + "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}"
            + "video{width:100%;height:100%;display:block;background:#000;object-fit:" + objectFit + "}</style></head><body>"
            + "<video src=\""
            + System.Net.WebUtility.HtmlEncode(source)
            + "\" autoplay "
            + (muted ? "muted " : string.Empty)
            + "loop playsinline></video></body></html>";
    }

    /// <summary>
    /// The widget page with its stylesheet and scripts inlined, for serving at the item's own URL.
    /// Null when the URL is not one of the bundled pages or inlining fails — the caller then serves
    /// the network response.
    /// </summary>
    public static string? LocalWidgetPageHtml(string itemUrl)
    {
        // Passing the item as its own request means only a bundled page URL yields a file.
        if (LocalWidgetFile(itemUrl, itemUrl) is not { } file)
        {
            return null;
        }

        return WidgetAssets.InlinePage(file);
    }

    /// <summary>
    /// The frame URL is accepted as an exact match; any other target must share the item's origin.
    /// </summary>
    public static bool TopNavigationAllowed(string itemUrl, string target)
        => FrameUrlFor(itemUrl) is { } frame && string.Equals(target, frame, StringComparison.Ordinal)
           || NavigationAllowed(itemUrl, target);

    public static bool NavigationAllowed(string itemUrl, string target)
    {
        if (!WebUrlPolicy.IsAllowed(itemUrl, out Uri? item) || item is null)
        {
            return false;
        }

        if (!WebUrlPolicy.IsAllowed(target, out Uri? other) || other is null)
        {
            return false;
        }

        return string.Equals(WebUrlPolicy.OriginOf(item), WebUrlPolicy.OriginOf(other), StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the installed runtime is at least <paramref name="minimum"/>.
    /// An absent runtime is insufficient.
    /// </summary>
    public static bool RuntimeSufficient(string? installed, string minimum = MinimumRuntimeVersion)
    {
        // A version that fails to parse, on either side, counts as insufficient rather than
        // throwing.
        if (!TryParse(installed, out var version) || !TryParse(minimum, out var floor))
        {
            return false;
        }

        // Both are non-null here because both parses succeeded.
        return version! >= floor!;
    }

    /// <summary>Web items are never created when the runtime is missing, insufficient, or the host cannot create the control.</summary>
    public static bool ShouldSkipWebItems(string? installedRuntime, bool controlCreateFailed)
        => controlCreateFailed || !RuntimeSufficient(installedRuntime);

    /// <summary>A long-lived control is recycled after enough items or enough time.</summary>
    public static bool ShouldRecycle(int itemsSinceCreate, TimeSpan age)
        => itemsSinceCreate >= RecycleAfterItems
        || age >= RecycleAfter;

    private static bool TryParse(string? text, out System.Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return System.Version.TryParse(text.Trim().Split(' ', 2)[0], out version);
    }
}
