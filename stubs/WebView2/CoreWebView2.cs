// A plain stand-in for the Microsoft WebView2 runtime API (namespace Microsoft.Web.WebView2.Core of the
// Microsoft.Web.WebView2 package), for builds not on Windows, where no WebView2 runtime exists. It renders
// no HTML and reaches no network: a navigation raises the events a real one would (starting, the locally
// answered resource request, completed), and the WinForms control paints the address it shows. Only the
// members the player calls are here.
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Stand-in of the environment options: only the browser arguments are kept.</summary>
public sealed class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null,
        string? targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
        object? customSchemeRegistrations = null)
    {
        AdditionalBrowserArguments = additionalBrowserArguments;
    }

    public string? AdditionalBrowserArguments { get; set; }
}

/// <summary>Stand-in of the browser environment: the version probe, creation, and the responses a
/// resource handler answers with.</summary>
public sealed class CoreWebView2Environment
{
    /// <summary>The version the stand-in reports: the player's minimum, so web items run through it.</summary>
    private const string StandInVersion = "120.0.0.0";

    internal CoreWebView2Environment(string? userDataFolder)
    {
        UserDataFolder = userDataFolder;
    }

    /// <summary>The folder the environment was created for (null for a default one).</summary>
    public string? UserDataFolder { get; }

    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null,
        CoreWebView2EnvironmentOptions? options = null) => StandInVersion;

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder));

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode,
        string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);
}

/// <summary>
/// Stand-in of one browser: settings, filters, folder mappings and navigation. Navigate runs later on
/// the creating thread, as the real one does: NavigationStarting (a cancel ends it with
/// <see cref="CoreWebView2WebErrorStatus.OperationCanceled"/>), then WebResourceRequested when a
/// registered filter matches the address, then NavigationCompleted, unsuccessful for a 4xx/5xx answer.
/// </summary>
public sealed class CoreWebView2
{
    private readonly List<Regex> _filters = new();
    private readonly Dictionary<string, string> _hostFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly SynchronizationContext? _ui;
    private readonly Action<ShownPage> _shown;
    private ulong _navigationId;
    private int _scriptId;

    internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext? ui,
        Action<ShownPage> shown)
    {
        Environment = environment;
        _ui = ui;
        _shown = shown;
    }

    public CoreWebView2Environment Environment { get; }

    public CoreWebView2Settings Settings { get; } = new();

    public CoreWebView2Profile Profile { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
#pragma warning disable CS0067 // no page runs here, so no frame loads, and nothing opens windows, downloads, asks, or crashes
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs>? ScriptDialogOpening;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

    /// <summary>No script runs here; the script is accepted and given an id as the real call does.</summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        Task.FromResult((++_scriptId).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The pattern's <c>*</c> matches any run of characters, as the real filter's does.</summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
        CoreWebView2HostResourceAccessKind accessKind) => _hostFolders[hostName] = folderPath;

    public void ClearVirtualHostNameToFolderMapping(string hostName) => _hostFolders.Remove(hostName);

    public void Navigate(string uri)
    {
        ulong id = ++_navigationId;
        if (_ui is null)
        {
            Run(uri, id);
        }
        else
        {
            _ui.Post(_ => Run(uri, id), null);
        }
    }

    private void Run(string uri, ulong id)
    {
        // about:blank is never filtered and frames are never loaded, as no HTML is parsed here.
        var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(
                false, id, CoreWebView2WebErrorStatus.OperationCanceled, 0));
            return;
        }

        CoreWebView2WebResourceResponse? answer = null;
        if (uri != "about:blank" && _filters.Any(f => f.IsMatch(uri)))
        {
            var request = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
            WebResourceRequested?.Invoke(this, request);
            answer = request.Response;
        }

        // Without a local answer the page would come from the network, which the stand-in never
        // reaches: it shows the address as loaded.
        int status = answer?.StatusCode ?? 200;
        _shown(new ShownPage(uri, answer,
            _hostFolders.Select(m => m.Key + " -> " + m.Value).ToList()));
        bool ok = status < 400;
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(
            ok, id, CoreWebView2WebErrorStatus.Unknown, status));
    }
}

/// <summary>What the control paints: the address, the local answer it got (if any), and the
/// virtual host mappings a page would load from.</summary>
internal sealed record ShownPage(string Uri, CoreWebView2WebResourceResponse? Answer,
    IReadOnlyList<string> HostMappings);

/// <summary>Stand-in of the browser settings: the switches the player sets.</summary>
public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
}

/// <summary>Stand-in of the profile. The stand-in keeps no cookies, storage or cache, so clearing
/// them has nothing to do.</summary>
public sealed class CoreWebView2Profile
{
    public Task ClearBrowsingDataAsync() => Task.CompletedTask;
}

public enum CoreWebView2HostResourceAccessKind
{
    Deny,
    Allow,
    DenyCors,
}

public enum CoreWebView2WebResourceContext
{
    All,
}

public enum CoreWebView2PermissionState
{
    Default,
    Allow,
    Deny,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    OperationCanceled = 14,
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
    {
        Uri = uri;
        NavigationId = navigationId;
    }

    public string Uri { get; }
    public ulong NavigationId { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, ulong navigationId,
        CoreWebView2WebErrorStatus webErrorStatus, int httpStatusCode)
    {
        IsSuccess = isSuccess;
        NavigationId = navigationId;
        WebErrorStatus = webErrorStatus;
        HttpStatusCode = httpStatusCode;
    }

    public bool IsSuccess { get; }
    public ulong NavigationId { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    public int HttpStatusCode { get; }
}

public sealed class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;

    public string Uri { get; }
}

/// <summary>Stand-in of a handler's answer; the headers stay the raw text the handler gave.</summary>
public sealed class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        Content = content;
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
        Headers = headers;
    }

    public Stream? Content { get; }
    public int StatusCode { get; }
    public string ReasonPhrase { get; }
    public string Headers { get; }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
{
    public CoreWebView2Deferral GetDeferral() => new();
}

/// <summary>Stand-in of a deferral: nothing waits on it here.</summary>
public sealed class CoreWebView2Deferral
{
    public void Complete()
    {
    }
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
}
