using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Rendering;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// One display output's content: a borderless topmost window covering the output, in which every zone
/// of the render plan plays its own entries in turn, each for its duration. Images and weather are
/// painted here; video and web play in the zone's browser (<see cref="WebZoneHost"/>). Every item that
/// ends is reported as a play.
/// </summary>
public sealed class OutputWindow : Form
{
    private readonly RollingLogger _log;
    private readonly ZoneWebFailureGuard _webFailures = new();
    /// <summary>Browsers outlive a schedule change for zones that stay, keyed by zone id.</summary>
    private readonly Dictionary<string, WebZoneHost> _hosts = new(StringComparer.Ordinal);
    private readonly List<ZoneRun> _zones = new();
    private RenderPlan _plan;
    private OutputInfo _output;
    private ZoneMediaPlan _media = ZoneMediaPlan.Empty;
    private IOutputProofOfPlaySink? _sink;
    private string? _etag;
    // Read by the heartbeat's state snapshot on the engine's thread.
    private volatile bool _playing;
    private volatile string? _campaignId;

    public OutputWindow(RenderPlan plan, OutputInfo output, RollingLogger log)
    {
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _log = log ?? throw new ArgumentNullException(nameof(log));

        Text = "Obsaria Digital Signage " + output.OutputKey;
        FormBorderStyle = FormBorderStyle.None;
        // Manual, or Windows picks its own location instead of the output's bounds.
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(output.Vx, output.Vy, output.WidthPx, output.HeightPx);
        BackColor = Color.Black;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>Whether any zone shows an item now.</summary>
    public bool Playing => _playing;

    /// <summary>The campaign this output plays, while it plays one.</summary>
    public string? CampaignId => _campaignId;

    /// <summary>
    /// Takes the output's plan and the schedule's playable entries. The same schedule (etag) keeps
    /// every zone on its current item and only refreshes what the rotations continue with (assets
    /// cached since); a new schedule restarts every rotation.
    /// </summary>
    public void Apply(RenderPlan plan, OutputInfo output, IReadOnlyList<PlaylistEntry> entries, string etag,
        IOutputProofOfPlaySink? sink)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(entries);
        _sink = sink;
        _output = output;
        var bounds = new Rectangle(output.Vx, output.Vy, output.WidthPx, output.HeightPx);
        if (Bounds != bounds)
        {
            Bounds = bounds;
        }

        if (string.Equals(etag, _etag, StringComparison.Ordinal) && _zones.Count > 0)
        {
            foreach (var zone in _zones)
            {
                zone.Entries = EntriesOf(zone.Zone, entries);
            }
            RestartIdleZones();
            return;
        }

        foreach (var zone in _zones)
        {
            End(zone, report: true);
            zone.Timer.Dispose();
        }
        _zones.Clear();
        _plan = plan;
        _etag = etag;
        _campaignId = plan.CampaignId;
        _media = ZoneMedia.Plan(plan.Zones, entries);
        foreach (var key in _hosts.Keys.Where(id => plan.Zones.All(z => z.Id != id)).ToList())
        {
            _hosts[key].Dispose();
            _hosts.Remove(key);
        }
        // A zone off the output's part of the canvas is not shown, so it does not play here either.
        foreach (var zonePlan in plan.Zones.Where(z => ZoneRect(z).IntersectsWith(ClientRectangle)))
        {
            var zone = new ZoneRun(zonePlan, EntriesOf(zonePlan, entries));
            zone.Timer.Tick += (_, _) => OnItemEnded(zone);
            _zones.Add(zone);
        }
        foreach (var zone in _zones)
        {
            PlayNext(zone);
        }
        Invalidate();
    }

    private static List<PlaylistEntry> EntriesOf(ZonePlan zone, IReadOnlyList<PlaylistEntry> entries) =>
        entries.Where(e => string.Equals(e.Attribution?.ZoneId, zone.Id, StringComparison.Ordinal)).ToList();

    /// <summary>Zones that had nothing playable try again once their list has changed.</summary>
    private void RestartIdleZones()
    {
        foreach (var zone in _zones.Where(z => z.Current is null))
        {
            PlayNext(zone);
        }
    }

    private void OnItemEnded(ZoneRun zone)
    {
        End(zone, report: true);
        PlayNext(zone);
    }

    /// <summary>Ends the zone's current item; a cleanly played one is reported with the time it
    /// was on screen.</summary>
    private void End(ZoneRun zone, bool report)
    {
        zone.Timer.Stop();
        var entry = zone.Current;
        if (entry is null)
        {
            return;
        }
        zone.Current = null;
        zone.Image?.Dispose();
        zone.Image = null;
        if (zone.Failed)
        {
            return;
        }
        if (ZoneMedia.NeedsBrowser(entry))
        {
            _webFailures.OnCompleted(zone.Zone.Id);
        }
        if (report && entry.Attribution is { } attribution)
        {
            _sink?.RecordPlay(new OutputPlay(_output.OutputKey, attribution.CampaignId, entry.Id,
                attribution.ZoneId, zone.StartedAt, (int)Math.Min(int.MaxValue, zone.Clock.ElapsedMilliseconds)));
        }
    }

    /// <summary>Starts the zone's next playable entry after the current position; a zone with none
    /// stays empty until the schedule changes.</summary>
    private void PlayNext(ZoneRun zone)
    {
        int count = zone.Entries.Count;
        for (int step = 1; step <= count; step++)
        {
            int index = (zone.Index + step) % count;
            var entry = zone.Entries[index];
            if (!CanPlay(zone, entry))
            {
                continue;
            }
            Image? image = null;
            if (Kind(entry) == ItemKind.Image && (image = LoadImage(entry.Asset!.LocalPath!)) is null)
            {
                continue;
            }
            zone.Index = index;
            zone.Current = entry;
            zone.Image = image;
            zone.Failed = false;
            zone.StartedAt = DateTimeOffset.UtcNow;
            zone.Clock.Restart();
            zone.Timer.Interval = Math.Max(1, entry.DurationMs);
            zone.Timer.Start();
            UpdatePlaying();
            // Last: a browser may report a failure at once, which moves the zone on from here.
            Present(zone, entry);
            Invalidate(ZoneRect(zone.Zone));
            return;
        }
        zone.Index = -1;
        if (_hosts.TryGetValue(zone.Zone.Id, out var idle))
        {
            idle.Hide();
        }
        UpdatePlaying();
        Invalidate(ZoneRect(zone.Zone));
    }

    private void UpdatePlaying()
    {
        _playing = _zones.Any(z => z.Current is not null);
        _campaignId = _plan.CampaignId ?? _zones.Select(z => z.Current?.Attribution?.CampaignId).FirstOrDefault(c => c is not null);
    }

    private bool CanPlay(ZoneRun zone, PlaylistEntry entry) => Kind(entry) switch
    {
        ItemKind.Image => entry.Asset?.LocalPath is { } path && File.Exists(path),
        ItemKind.Video => entry.Asset?.LocalPath is { } path && File.Exists(path) && BrowserAllowed(zone),
        ItemKind.Web => BrowserAllowed(zone),
        ItemKind.Weather => WeatherRuntime.Painter is not null,
        _ => false,
    };

    /// <summary>A browser only for zones the media plan gives one, not parked after failures, and
    /// with a usable runtime.</summary>
    private bool BrowserAllowed(ZoneRun zone) =>
        _media.MayUseBrowser(zone.Zone.Id)
        && !_webFailures.IsDisabled(zone.Zone.Id)
        && !(_hosts.TryGetValue(zone.Zone.Id, out var host) && host.CreateFailed)
        && WebRuntime.Available;

    private void Present(ZoneRun zone, PlaylistEntry entry)
    {
        var kind = Kind(entry);
        if (kind is not (ItemKind.Video or ItemKind.Web))
        {
            if (_hosts.TryGetValue(zone.Zone.Id, out var idle))
            {
                idle.Hide();
            }
            return;
        }
        var host = HostFor(zone);
        var rect = ZoneRect(zone.Zone);
        if (kind == ItemKind.Video)
        {
            host.ShowVideo(rect, entry.Asset!.Sha256, entry.Asset.LocalPath!, zone.Zone.Fit,
                _plan.Mute || _media.IsMuted(zone.Zone.Id, entry.Video!));
        }
        else
        {
            host.Show(rect, entry.Web!.Url);
        }
    }

    private WebZoneHost HostFor(ZoneRun zone)
    {
        if (!_hosts.TryGetValue(zone.Zone.Id, out var host))
        {
            // One zone's failed browser start must not stop its siblings' browsers. The host outlives
            // a schedule change, so a failure goes to the zone's run of the moment, not the first one.
            var zoneId = zone.Zone.Id;
            host = new WebZoneHost(this, _output.OutputKey + "-" + zoneId, _log.Warn,
                () => { if (_zones.Find(z => z.Zone.Id == zoneId) is { } run) OnWebFailed(run); },
                createFailureIsGlobal: false);
            _hosts[zone.Zone.Id] = host;
        }
        return host;
    }

    private void OnWebFailed(ZoneRun zone)
    {
        // A late report from a browser item the zone has already left is not this item's failure.
        if (zone.Current is not { } entry || !ZoneMedia.NeedsBrowser(entry) || zone.Failed)
        {
            return;
        }
        zone.Failed = true;
        bool createFailed = _hosts.TryGetValue(zone.Zone.Id, out var host) && host.CreateFailed;
        var action = _webFailures.OnFailure(zone.Zone.Id, zone.Entries.Count, createFailed);
        if (action.BrowserDisabled)
        {
            _log.Warn($"output {_output.OutputKey}: zone {zone.Zone.Id} stops web and video items for this session.");
            host?.Hide();
        }
        if (action.AdvanceNow)
        {
            End(zone, report: false);
            PlayNext(zone);
        }
        // Otherwise the zone stays on the entry and tries it again when its time is up.
    }

    private Image? LoadImage(string path)
    {
        try
        {
            // A copy, so the cache file is not held open (and can be pruned) while it shows.
            using var stream = File.OpenRead(path);
            using var decoded = Image.FromStream(stream);
            return new Bitmap(decoded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or ExternalException or OutOfMemoryException)
        {
            _log.Warn($"output {_output.OutputKey}: image {Path.GetFileName(path)} could not be read ({ex.GetType().Name}); skipping it.");
            return null;
        }
    }

    /// <summary>A zone's rectangle in this window: where its corners land through
    /// <see cref="CanvasToWindow"/>.</summary>
    private Rectangle ZoneRect(ZonePlan zone)
    {
        using var toWindow = CanvasToWindow();
        var corners = new[] { new PointF(zone.XPx, zone.YPx), new PointF(zone.XPx + zone.WPx, zone.YPx + zone.HPx) };
        toWindow.TransformPoints(corners);
        return Rectangle.FromLTRB(
            (int)Math.Round(Math.Min(corners[0].X, corners[1].X)), (int)Math.Round(Math.Min(corners[0].Y, corners[1].Y)),
            (int)Math.Round(Math.Max(corners[0].X, corners[1].X)), (int)Math.Round(Math.Max(corners[0].Y, corners[1].Y)));
    }

    /// <summary>From the plan's zone coordinates to this window: the viewport's rectangle of the
    /// layout canvas (zones are relative to the viewport when the layout has no canvas), turned
    /// clockwise by the plan's rotation and scaled to the window. The zone rectangles, the painting
    /// and the browsers' bounds all go through it, so they always agree.</summary>
    private Matrix CanvasToWindow()
    {
        var viewport = _plan.Viewport;
        float w = Math.Max(1, viewport.WPx), h = Math.Max(1, viewport.HPx);
        var toWindow = new Matrix();
        if (_plan.LayoutCanvas is { WPx: > 0, HPx: > 0 })
        {
            toWindow.Translate(-viewport.XPx, -viewport.YPx, MatrixOrder.Append);
        }
        // Turned about the picture's origin, then moved back so the picture starts at (0, 0) again.
        toWindow.Rotate(_plan.RotationDeg, MatrixOrder.Append);
        var (dx, dy) = _plan.RotationDeg switch { 90 => (h, 0f), 180 => (w, h), 270 => (0f, w), _ => (0f, 0f) };
        toWindow.Translate(dx, dy, MatrixOrder.Append);
        bool quarter = _plan.RotationDeg is 90 or 270;
        toWindow.Scale(ClientSize.Width / (quarter ? h : w), ClientSize.Height / (quarter ? w : h), MatrixOrder.Append);
        return toWindow;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The browsers follow their zones; the same page is moved, not reloaded.
        foreach (var zone in _zones)
        {
            if (zone.Current is { } entry && ZoneMedia.NeedsBrowser(entry) && !zone.Failed)
            {
                Present(zone, entry);
            }
        }
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // OnPaint clears to black itself; skipping the erase avoids a flash between items.
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.Black);
        foreach (var zone in _zones)
        {
            if (zone.Current is not { } entry)
            {
                continue;
            }
            var rect = ZoneRect(zone.Zone);
            if (rect.Width <= 0 || rect.Height <= 0 || !rect.IntersectsWith(e.ClipRectangle))
            {
                continue;
            }
            var state = g.Save();
            // Drawn in the plan's coordinates, so an image or a forecast turns with the picture.
            using (var toWindow = CanvasToWindow())
            {
                g.Transform = toWindow;
            }
            var area = new Rectangle(zone.Zone.XPx, zone.Zone.YPx, zone.Zone.WPx, zone.Zone.HPx);
            g.SetClip(area);
            if (zone.Image is { } image)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, Fit(zone.Zone.Fit, image.Size, area));
            }
            else if (entry.Weather is { } weather)
            {
                WeatherRuntime.Painter?.Paint(g, area, weather);
            }
            g.Restore(state);
        }
    }

    /// <summary>Where an image of <paramref name="size"/> lands in <paramref name="box"/>: whole and
    /// centred (contain), covering it and centred (cover), stretched (fill), or at its own size and
    /// centred (none).</summary>
    private static Rectangle Fit(string fit, Size size, Rectangle box)
    {
        if (fit == "fill" || size.Width <= 0 || size.Height <= 0)
        {
            return box;
        }
        double scale = fit switch
        {
            "cover" => Math.Max((double)box.Width / size.Width, (double)box.Height / size.Height),
            "none" => 1,
            _ => Math.Min((double)box.Width / size.Width, (double)box.Height / size.Height),
        };
        int w = (int)Math.Round(size.Width * scale), h = (int)Math.Round(size.Height * scale);
        return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
    }

    private static ItemKind Kind(PlaylistEntry entry) =>
        entry.Video is not null ? ItemKind.Video
        : entry.Web is not null ? ItemKind.Web
        : entry.Weather is not null ? ItemKind.Weather
        : entry.Asset is not null ? ItemKind.Image
        : ItemKind.None;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var zone in _zones)
            {
                zone.Timer.Dispose();
                zone.Image?.Dispose();
            }
            _zones.Clear();
            foreach (var host in _hosts.Values)
            {
                host.Dispose();
            }
            _hosts.Clear();
            _playing = false;
        }
        base.Dispose(disposing);
    }

    private enum ItemKind
    {
        None,
        Image,
        Video,
        Web,
        Weather,
    }

    /// <summary>One zone's rotation: its entries, the one showing, since when, and its timer.</summary>
    private sealed class ZoneRun
    {
        public ZoneRun(ZonePlan zone, List<PlaylistEntry> entries)
        {
            Zone = zone;
            Entries = entries;
        }

        public ZonePlan Zone { get; }
        public List<PlaylistEntry> Entries { get; set; }
        public int Index { get; set; } = -1;
        public PlaylistEntry? Current { get; set; }
        /// <summary>The current browser item failed: it is not reported when it ends.</summary>
        public bool Failed { get; set; }
        public Image? Image { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public Stopwatch Clock { get; } = new();
        public System.Windows.Forms.Timer Timer { get; } = new();
    }
}
