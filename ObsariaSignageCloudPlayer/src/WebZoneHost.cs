using Obsaria.Signage.Cloud.ClientCore.Web;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>Windows WebView2 control for one display output.</summary>
internal sealed class WebZoneHost : IDisposable
{
    private readonly System.Windows.Forms.Control _parent;
    private readonly string _key;
    private readonly Action<string> _log;
    private readonly Action _onFailed;
    /// <summary>
    /// A page that has not reported a successful load within 20 seconds is skipped; the tick
    /// handler ignores pages that already loaded.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timeout = new() { Interval = WebGuards.NavigationTimeoutMs };
    /// <summary>
    /// Patterns already registered on the current control, so each filter is added once; cleared
    /// whenever the control is disposed, since a new control starts with no filters.
    /// </summary>
    private readonly HashSet<string> _filtered = new(StringComparer.OrdinalIgnoreCase);
    private readonly bool _createFailureIsGlobal;
    private Microsoft.Web.WebView2.WinForms.WebView2? _view;
    private string? _itemUrl, _videoHtml, _videoDir, _mappedVideoDir;
    /// <summary>
    /// _creating keeps a second item from starting a parallel creation while the first is still
    /// awaiting the runtime; _loaded is reset per item and set only by a successful navigation.
    /// </summary>
    private bool _creating, _loaded;
    /// <summary>The id of the item's own navigation, the one whose completion decides the item.</summary>
    private ulong _navigationId;
    private DateTime _createdAt = DateTime.UtcNow;
    private int _itemsSinceCreate;
    private bool _disposed;

    /// <param name="createFailureIsGlobal">
    /// True (the whole-DS timeline runtime adapter): a broken runtime in one zone means a
    /// broken player, so the failure is recorded for the process. False (a per-zone player): one
    /// zone's failed start must not lock out its siblings' own, still-working controls.
    /// </param>
    public WebZoneHost(System.Windows.Forms.Control parent, string key,
        Action<string> log, Action onFailed, bool createFailureIsGlobal = true)
    {
        _parent = parent; _key = key; _log = log; _onFailed = onFailed;
        _createFailureIsGlobal = createFailureIsGlobal;

        // Rendering must never stall on a page that will not finish loading; the fallback
        // clears the zone exactly as a failed item always does.
        _timeout.Tick += (_, _) =>
        {
            _timeout.Stop();
            // A late tick after a successful load must not skip an item that is already showing.
            if (_loaded) return;
            _log("web: page did not load in time; skipping item.");
            Hide();
            _onFailed();
        };
    }

    /// <summary>True once this zone's own browser control failed to start.</summary>
    public bool CreateFailed { get; private set; }

    public void Show(System.Drawing.Rectangle bounds, string url)
    {
        if (!WebUrlPolicy.IsAllowed(url, out _))
        {
            // Never navigate a URL the hardened policy refuses, even through a direct call.
            _onFailed();
            return;
        }

        Present(bounds, url, null, null);
    }

    /// <summary>Plays one local asset through the hardened display-only video page.</summary>
    public void ShowVideo(System.Drawing.Rectangle bounds, string assetHash, string cachePath,
        string fit, bool muted = true)
    {
        var html = WebGuards.VideoFrameHtml(assetHash, fit, null, muted);
        var dir = Path.GetDirectoryName(cachePath);
        if (html is null || dir is not { Length: > 0 } || !File.Exists(cachePath))
        {
            _log("web: a video item could not be played (cache file missing); skipping item.");
            _onFailed();
            return;
        }

        Present(bounds, WebGuards.VideoFrameUrl, html, dir);
    }

    private void Present(System.Drawing.Rectangle bounds, string itemUrl,
        string? videoHtml, string? cacheDir)
    {
        // After disposal, after this zone's own start failure, or without a usable runtime, items
        // are dropped silently; no failure callback fires here.
        if (_disposed || CreateFailed || !WebRuntime.Available) return;

        // The same page and same animation need no reload.
        if (_view is not null
            && string.Equals(_itemUrl, itemUrl, StringComparison.Ordinal)
            && string.Equals(_videoHtml, videoHtml, StringComparison.Ordinal))
        {
            _view.Bounds = bounds;
            _view.Visible = true;
            return;
        }

        // Recycle long-running browser processes between items, and always create lazily —
        // a pure-image playlist never creates one at all.
        if (_view is not null
            && WebGuards.ShouldRecycle(_itemsSinceCreate, DateTime.UtcNow - _createdAt)) DisposeView();

        _itemUrl = itemUrl;
        _videoHtml = videoHtml;
        _videoDir = cacheDir;
        _loaded = false;
        // Counted before creation or navigation, so the count includes the item that triggers a
        // fresh control.
        _itemsSinceCreate++;
        if (_view is null)
        {
            // An item arriving during creation replaces the stored item fields; creation then
            // navigates to the latest one, not the one that started it.
            if (_creating) return;
            _creating = true;
            _ = CreateAsync(bounds);
        }
        else
        {
            _view.Bounds = bounds;
            _ = NavigateAsync();
        }
    }

    /// <summary>Hides the zone and navigates away, stopping any page audio.</summary>
    public void Hide()
    {
        _timeout.Stop();
        _itemUrl = null;
        _videoHtml = null;
        _videoDir = null;
        var view = _view;
        if (view is null) return;
        // Navigating to a blank page stops audio and video that hiding alone would leave playing.
        try { view.CoreWebView2?.Navigate("about:blank"); }
        catch (Exception) { }
        var core = view.CoreWebView2;
        // The folder mapping is removed only after the blank navigation, so the outgoing video
        // page no longer reads from it.
        if (core is not null) UnmapVideoDir(core);
        view.Visible = false;
    }

    /// <summary>Clears cookies and storage.</summary>
    public void ClearData()
    {
        try { _view?.CoreWebView2?.Profile.ClearBrowsingDataAsync(); }
        catch (Exception) { }
    }

    private async Task CreateAsync(System.Drawing.Rectangle bounds)
    {
        Microsoft.Web.WebView2.WinForms.WebView2? view = null;
        try
        {
            // Each key gets its own user data folder, so zones do not share cookies or storage.
            Directory.CreateDirectory(WebRuntime.FolderFor(_key));

            // SmartScreen is off and media may autoplay without a user gesture.
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                null, null, null, false, null)
            {
                AdditionalBrowserArguments =
                    "--disable-features=msSmartScreenProtection --autoplay-policy=no-user-gesture-required",
            };
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, WebRuntime.FolderFor(_key), options);

            view = new Microsoft.Web.WebView2.WinForms.WebView2
            {
                Bounds = bounds,
                Visible = false,
                DefaultBackgroundColor = System.Drawing.Color.Black,
                AllowExternalDrop = false,
            };
            _parent.Controls.Add(view);
            await view.EnsureCoreWebView2Async(env);
            // Dispose may run while creation is awaited; the new control is then removed and
            // dropped instead of being kept by a disposed host.
            if (_disposed) { _parent.Controls.Remove(view); view.Dispose(); return; }

            // Settings and handlers are in place before the control is published or navigated, so
            // no item loads unhardened.
            Harden(view.CoreWebView2);
            _view = view;
            _createdAt = DateTime.UtcNow;
            _creating = false;
            await NavigateAsync();
        }
        catch (Exception ex)
        {
            _creating = false;
            // A global failure is recorded for the whole process; a local one blocks only this
            // zone, and only the local case logs here.
            if (_createFailureIsGlobal) WebRuntime.MarkCreateFailed(ex.GetType().Name);
            else CreateFailed = true;
            if (!_createFailureIsGlobal)
                _log($"web: could not start the browser control for {_key} ({ex.GetType().Name}); this zone skips web items.");
            // A control that failed before it was published is still in the parent: drop it too.
            _view ??= view;
            DisposeView();
            _onFailed();
        }
    }

    private async Task NavigateAsync()
    {
        var core = _view?.CoreWebView2;
        if (core is null || _itemUrl is null) return;
        try
        {
            // Every navigation starts from empty state: no cookies, storage, or cache.
            await core.Profile.ClearBrowsingDataAsync();
            // The mapping is set again only when the folder changes; items from the same cache
            // folder reuse the existing mapping.
            if (_videoDir is not null
                && !string.Equals(_mappedVideoDir, _videoDir, StringComparison.Ordinal))
            {
                // DenyCors: the video page may load media from this host, while
                // cross-origin reads of it stay denied.
                core.SetVirtualHostNameToFolderMapping(
                    WebGuards.VideoHost, _videoDir,
                    Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
                _mappedVideoDir = _videoDir;
            }
            else if (_videoDir is null) UnmapVideoDir(core);
            // The filter must be registered before Navigate, or the first requests of the page
            // would bypass the resource handler.
            EnsureRequestFilter(core, _itemUrl);
            _view!.Visible = true;
            // Stop then Start restarts the full 20-second window for this navigation.
            _timeout.Stop(); _timeout.Start();
            // The top-level address comes from WebGuards, and for a widget it may differ from the
            // item address itself.
            core.Navigate(WebGuards.TopLevelUrl(_itemUrl));
        }
        catch (Exception ex)
        {
            _log($"web: navigation failed ({ex.GetType().Name}); skipping item.");
            _onFailed();
        }
    }

    private void UnmapVideoDir(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        if (_mappedVideoDir is null) return;
        try { core.ClearVirtualHostNameToFolderMapping(WebGuards.VideoHost); }
        catch (Exception) { }
        _mappedVideoDir = null;
    }

    /// <summary>
    /// Routes requests to the portal origin and to the widget path of this item's own origin
    /// through the resource handler. Filters are added once per pattern per CoreWebView2.
    /// </summary>
    private void EnsureRequestFilter(Microsoft.Web.WebView2.Core.CoreWebView2 core, string itemUrl)
    {
        Add(WebGuards.FrameOrigin + "/*");
        if (WebUrlPolicy.IsAllowed(itemUrl, out var itemUri) && itemUri is not null)
            Add(WebUrlPolicy.OriginOf(itemUri) + WidgetAssets.PathPrefix + "*");

        void Add(string pattern)
        {
            // HashSet.Add returns false for a pattern already present, so each pattern is
            // registered with the browser only once.
            if (_filtered.Add(pattern)) core.AddWebResourceRequestedFilter(pattern,
                Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
        }
    }

    private void Harden(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        var s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.AreDefaultScriptDialogsEnabled = false;
        s.IsBuiltInErrorPageEnabled = false;
        s.IsSwipeNavigationEnabled = false;

        // A display is not an interactive surface: no keys or wheel, and the
        // viewport never scrolls. Clicks stay allowed.
        core.AddScriptToExecuteOnDocumentCreatedAsync(
            "addEventListener('keydown',function(e){e.preventDefault();},true);" +
            "addEventListener('wheel',function(e){e.preventDefault();},{capture:true,passive:false});" +
            "document.addEventListener('DOMContentLoaded',function(){var s=document.createElement('style');" +
            "s.textContent='html,body{overflow:hidden!important}::-webkit-scrollbar{display:none!important}';" +
            "document.documentElement.appendChild(s);});");

        // Only navigations the guards allow for this item proceed; everything else cancels.
        core.NavigationStarting += (_, e) =>
        {
            // The blank page used by Hide must always be allowed, even when no item is set.
            if (e.Uri == "about:blank") return;
            if (_itemUrl is null || !WebGuards.TopNavigationAllowed(_itemUrl, e.Uri))
            { e.Cancel = true; _log("web: blocked a cross-origin navigation."); }
            else _navigationId = e.NavigationId;
        };
        core.FrameNavigationStarting += (_, e) =>
        {
            if (e.Uri == "about:blank") return;
            if (_itemUrl is null || !WebGuards.NavigationAllowed(_itemUrl, e.Uri)) e.Cancel = true;
        };

        // Answer this item's own frame, the video page and widget assets from local data
        // only; any other locally answered request gets a 404.
        core.WebResourceRequested += (_, e) =>
        {
            // Requests the guards do not claim fall through to normal network loading.
            if (!WebGuards.AnswersLocally(_itemUrl, e.Request.Uri)) return;
            var localFile = WebGuards.LocalWidgetFile(_itemUrl, e.Request.Uri);
            byte[]? body;
            // A widget file missing from local assets falls through to the frame lookup and,
            // failing that, a 404.
            if (localFile is not null && (body = WidgetAssets.Read(localFile)) is not null)
            {
                e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(body), 200, "OK",
                    "Content-Type: " + WidgetAssets.ContentTypes[localFile]
                    + "\r\nCache-Control: no-store");
                return;
            }
            // Exact ordinal comparison, so a query string or different casing gets the 404 rather
            // than the video page.
            string? html = string.Equals(e.Request.Uri, WebGuards.VideoFrameUrl, StringComparison.Ordinal)
                ? _videoHtml
                : string.Equals(e.Request.Uri, WebGuards.FrameUrlFor(_itemUrl), StringComparison.Ordinal)
                    ? WebGuards.FrameHtml(_itemUrl)
                    : null;
            e.Response = html is not null
                ? core.Environment.CreateWebResourceResponse(
                    new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html)), 200, "OK",
                    "Content-Type: text/html; charset=utf-8")
                : core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        };

        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
        core.PermissionRequested += (_, e) =>
        {
            e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
        // Completing the deferral with no answer dismisses script dialogs so they never block the
        // display.
        core.ScriptDialogOpening += (_, e) => e.GetDeferral().Complete();
        core.NavigationCompleted += (_, e) =>
        {
            // Only the item's own navigation decides it: the blank page Hide starts may complete
            // after the next item was presented.
            if (e.NavigationId != _navigationId) return;
            // _loaded also makes any later failure event for this item a no-op.
            if (e.IsSuccess) { _loaded = true; _timeout.Stop(); return; }

            // A cancelled navigation is usually our own block; only a genuine failure falls
            // back, and the zone clears rather than freezing on the item.
            if (!_loaded && e.WebErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled)
            {
                _timeout.Stop();
                _log($"web: page failed to load ({e.WebErrorStatus}); skipping item.");
                _onFailed();
            }
        };
        // A crashed browser process skips the item but keeps the control; the next item navigates
        // it again or recycles it.
        core.ProcessFailed += (_, _) =>
        {
            _log("web: browser process failed; skipping item.");
            _onFailed();
        };
    }

    private void DisposeView()
    {
        if (_view is null) return;
        _parent.Controls.Remove(_view);
        try { _view.Dispose(); } catch (Exception) { }
        // A fresh control starts without filters or mappings, so the tracking state is reset
        // together with it.
        _view = null; _itemsSinceCreate = 0; _filtered.Clear(); _mappedVideoDir = null;
    }

    /// <summary>Disposes the browser control; the next item creates a fresh one.</summary>
    public void ReleaseBrowser() => DisposeView();

    public void Dispose()
    {
        // Set first, so an in-flight CreateAsync sees it after its await and discards its control.
        _disposed = true;
        _timeout.Dispose();
        DisposeView();
    }
}
