/*
 * Drives the player's real windows in three ways: an OutputWindow given a plan and entries
 * directly, an OutputWindowManager given whole schedule snapshots or test pattern specs, and
 * WindowsOutputInventory with and without a probe. Nothing runs Application.Run, so PumpUntil
 * processes window messages and timers by hand until a condition holds. Plays are collected by an
 * in-memory sink. Each instance makes a temporary folder for the log and the generated PNGs, and
 * Dispose deletes it. Pixel checks draw the open window into a bitmap and sample it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Rendering;
using Obsaria.Signage.Cloud.Player;
using Obsaria.Signage.Cloud.Protocol;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

/// <summary>The player's windows under Xvfb (WinForms on Mono). One class, so its windows never
/// share the display with another test's.</summary>
public sealed class PlayerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "player-tests-" + Guid.NewGuid().ToString("N"));
    private readonly RollingLogger _log;

    public PlayerTests()
    {
        Directory.CreateDirectory(_dir);
        // The logger writes into the per-test folder, so Dispose removes the log as well.
        _log = new RollingLogger(Path.Combine(_dir, "player.log"));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Pumps the window messages (and WinForms timers) until <paramref name="done"/> or the time is up.</summary>
    private static bool PumpUntil(Func<bool> done, int timeoutMs = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < timeoutMs)
        {
            // DoEvents runs queued messages, including WinForms timer ticks, so plays are reported
            // only while this loop pumps.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // Returns the final check, so a caller can assert on it with its own message. A timeout
        // gives false rather than throwing.
        return done();
    }

    /// <summary>
    /// Without a probe, the first output is keyed by its ordinal, as the output-key theory below
    /// confirms.
    /// </summary>
    private static OutputInfo Screen0() => new WindowsOutputInventory(null).Enumerate()[0];

    private sealed class Sink : IOutputProofOfPlaySink
    {
        public List<OutputPlay> Plays { get; } = new();
        /// <summary>
        /// Plays arrive through this interface, and the list is read after pumping.
        /// </summary>
        public void RecordPlay(OutputPlay play) => Plays.Add(play);
    }

    /// <summary>A tiny PNG in the cache's naming (its sha256 as the file name).</summary>
    private PlaylistAsset Image()
    {
        // The file name and the hash field are the same 64-character string, and each call
        // rewrites the same file.
        string path = Path.Combine(_dir, new string('a', 64));
        using (var bitmap = new Bitmap(8, 6))
        {
            bitmap.SetPixel(1, 1, Color.Red);
            // An 8×6 image with one red pixel, saved as PNG.
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        // The entry carries the local path itself, unlike Solid, which leaves the path to the
        // cache.
        return new PlaylistAsset(new string('a', 64), new FileInfo(path).Length, "image/png", path);
    }

    /// <summary>
    /// One 1920×1080 canvas shown whole, unrotated and unmuted, with a single zone z1 covering it
    /// with fit "cover".
    /// </summary>
    private static RenderPlan PlanFor(OutputInfo output) =>
        new(output.OutputKey, "scr_1", new Viewport(0, 0, 1920, 1080), 0, "lay_1", "cmp_1", false,
            new CanvasSize(1920, 1080), new[] { new ZonePlan("z1", 0, 0, 1920, 1080, 0, "main", "image", "cover") });

    [Fact]
    public void An_output_window_plays_an_image_entry_and_reports_the_play()
    {
        var output = Screen0();
        var plan = PlanFor(output);
        var entries = new[]
        {
            new PlaylistEntry("e1", "image", 60, new PlaylistAttribution("z1", "cmp_1"), Image()),
            // Another zone's entry never plays here.
            new PlaylistEntry("e2", "image", 60, new PlaylistAttribution("z9", "cmp_1"), Image()),
        };
        var sink = new Sink();
        // started is taken before the window shows; it is the lower bound for each play's start
        // time.
        var started = DateTimeOffset.UtcNow;
        using var window = new OutputWindow(plan, output, _log);
        window.Show();
        // Apply takes the plan, the output, all entries, the etag and the sink; only entries
        // attributed to z1 play here.
        window.Apply(plan, output, entries, "etag-1", sink);

        Assert.True(window.Playing);
        Assert.Equal("cmp_1", window.CampaignId);
        // A 60 ms duration lets the single playable entry loop, so two plays arrive within the 5 s
        // pump.
        Assert.True(PumpUntil(() => sink.Plays.Count >= 2), "no play reported");
        var play = sink.Plays[0];
        Assert.All(sink.Plays, p => Assert.Equal("e1", p.EntryId));
        Assert.Equal((output.OutputKey, "cmp_1", "z1"), (play.OutputKey, play.CampaignId, play.ZoneId));
        // The reported duration is at least the entry's 60 ms.
        Assert.InRange(play.DurationMs, 60, 5000);
        Assert.InRange(play.StartedAt, started, DateTimeOffset.UtcNow);
        window.Close();
    }

    /// <summary>A cached PNG of one colour, named by <paramref name="hash"/> in <paramref name="cache"/>.</summary>
    private static PlaylistAsset Solid(AssetCache cache, string hash, Color color)
    {
        // A 100×100 image of one colour, stored at the cache's path for the hash. The entry
        // carries no local path, so the manager resolves it through the cache in the snapshot.
        using (var bitmap = new Bitmap(100, 100))
        {
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            bitmap.Save(cache.PathFor(hash), System.Drawing.Imaging.ImageFormat.Png);
        }
        return new PlaylistAsset(hash, new FileInfo(cache.PathFor(hash)).Length, "image/png");
    }

    [Fact]
    public void An_output_window_shows_its_viewport_of_the_layout_canvas_turned_by_the_plan()
    {
        var output = Screen0();
        // The canvases are built from the real screen size, so the checks hold whatever size the
        // display has.
        int w = output.WidthPx, h = output.HeightPx;
        var cache = new AssetCache(_dir);
        var left = Solid(cache, new string('b', 64), Color.Blue);
        var right = Solid(cache, new string('c', 64), Color.Red);
        PlaylistEntry Entry(string id, string zone, PlaylistAsset asset) =>
            new(id, "image", 50, new PlaylistAttribution(zone, "cmp_1"), asset);
        var entries = new[] { Entry("left", "zl", left), Entry("right", "zr", right) };
        var sink = new Sink();
        using var windows = new OutputWindowManager(_log, new WindowsOutputInventory(null)) { ProofOfPlay = sink };
        // Samples the single open OutputWindow at fractions of its client area. It repaints the
        // window, draws it into a bitmap, and maps 0..1 onto 0..width-1 and 0..height-1.
        Color At(double x, double y)
        {
            var window = Application.OpenForms.OfType<OutputWindow>().Single();
            window.Refresh();
            using var shot = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
            window.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
            return shot.GetPixel((int)(x * (shot.Width - 1)), (int)(y * (shot.Height - 1)));
        }

        // Spanned: this output shows the right half of a canvas two screens wide.
        var spanned = new RenderPlan(output.OutputKey, "scr_1", new Viewport(w, 0, w, h), 0, "W", "cmp_1", false,
            new CanvasSize(2 * w, h), new[]
            {
                new ZonePlan("zl", 0, 0, w, h, 0, "left", "image", "fill"),
                new ZonePlan("zr", w, 0, w, h, 0, "right", "image", "fill"),
            });
        // Apply reports success. Only zr lies inside the viewport (x from w to 2w), so every play
        // is "right".
        Assert.True(windows.Apply(new ScheduleSnapshot("etag-1", "pub_1", new[] { spanned }, entries, cache)));
        Assert.True(PumpUntil(() => sink.Plays.Count >= 3), "no play reported");
        Assert.All(sink.Plays, p => Assert.Equal("right", p.EntryId));
        // The corners and the centre are red, so the blue left zone shows nowhere.
        Assert.All(new[] { At(0.02, 0.02), At(0.5, 0.5), At(0.98, 0.98) }, c => Assert.Equal(Color.Red.ToArgb(), c.ToArgb()));

        // Turned 90° clockwise: the top quarter of a portrait picture lands on the window's right quarter.
        var turned = new RenderPlan(output.OutputKey, "scr_1", new Viewport(0, 0, h, w), 90, "P", "cmp_1", false,
            new CanvasSize(h, w), new[] { new ZonePlan("zr", 0, 0, h, w / 4, 0, "top", "image", "fill") });
        // The viewport is h wide and w tall; zone zr spans the full width and the top w/4 of the
        // height.
        windows.Apply(new ScheduleSnapshot("etag-2", "pub_1", new[] { turned }, entries, cache));
        // x 0.9 lies in the window's right quarter, where the turned top quarter lands. x 0.6 lies
        // outside it and shows the black background.
        Assert.Equal(Color.Red.ToArgb(), At(0.9, 0.5).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), At(0.6, 0.5).ToArgb());
    }

    [Fact]
    public void A_failed_web_item_is_skipped_at_once_and_never_reported()
    {
        var output = Screen0();
        var plan = PlanFor(output);
        var entries = new[]
        {
            // Plain http is refused by the URL policy: the zone's browser reports a failure.
            new PlaylistEntry("web", "web", 60_000, new PlaylistAttribution("z1", "cmp_1"), Web: new PlaylistWeb("http://plain.example/")),
            new PlaylistEntry("img", "image", 60, new PlaylistAttribution("z1", "cmp_1"), Image()),
        };
        var sink = new Sink();
        using var window = new OutputWindow(plan, output, _log);
        window.Show();
        window.Apply(plan, output, entries, "etag-1", sink);
        // The zone's browser outlives a new schedule; its failures still skip the item.
        window.Apply(plan, output, entries, "etag-2", sink);

        // The web entry lasts 60 s, so four image plays within the 5 s pump show that the failed
        // web item was passed over at once after both applies.
        Assert.True(PumpUntil(() => sink.Plays.Count >= 4), "the zone stayed on its failed item");
        // The failed web item never reaches the sink.
        Assert.All(sink.Plays, p => Assert.Equal("img", p.EntryId));
        window.Close();
    }

    [Fact]
    public void Test_pattern_windows_open_for_the_named_outputs_and_close_on_expiry_and_on_cancel()
    {
        var inventory = new WindowsOutputInventory(null);
        using var windows = new OutputWindowManager(_log, inventory);
        var key = inventory.Enumerate()[0].OutputKey;
        // One named output exists and one does not; the pattern lasts 1 s.
        var spec = TestPatternSpec.Parse(new JsonObject
        {
            ["duration_s"] = 1,
            ["outputs"] = new JsonArray(
                new JsonObject { ["output_key"] = key, ["code"] = "K7Q2", ["label"] = "Lobby" },
                new JsonObject { ["output_key"] = "edid:absent", ["code"] = "X1", ["label"] = "Gone" }),
        });
        // ToList takes a snapshot, because OpenForms changes as forms close.
        IEnumerable<TestPatternForm> Patterns() => Application.OpenForms.OfType<TestPatternForm>().ToList();

        // ShowTestPattern returns a done result at once and lists the absent output as refused.
        var result = windows.ShowTestPattern(spec);
        Assert.Equal(CommandResult.DoneStatus, result.Status);
        Assert.Equal(new[] { key }, Patterns().Select(p => p.OutputKey));
        Assert.Equal("edid:absent", (string?)result.Result["refused"]![0]!["output_key"]);
        // The one-second pattern closes by itself while messages are pumped.
        Assert.True(PumpUntil(() => !Patterns().Any()), "the pattern outlived its duration");

        windows.ShowTestPattern(spec);
        Assert.Single(Patterns());
        // CancelTestPattern closes the window with no pumping at all.
        windows.CancelTestPattern();
        Assert.Empty(Patterns());
    }

    [Fact]
    public void The_inventory_reports_the_Xvfb_screen_by_its_ordinal()
    {
        // There is one screen here. With no probe it is keyed ordinal:0 with source ordinal, and
        // its size and position equal the primary screen's bounds.
        var outputs = new WindowsOutputInventory(null).Enumerate();
        var screen = Screen.PrimaryScreen.Bounds;
        var only = Assert.Single(outputs);
        Assert.Equal(("ordinal:0", "ordinal", 0, true), (only.OutputKey, only.KeySource, only.OsIndex, only.IsPrimary));
        Assert.Equal((screen.Width, screen.Height, screen.X, screen.Y), (only.WidthPx, only.HeightPx, only.Vx, only.Vy));
    }

    /// <summary>
    /// Returns the same result for every OS index.
    /// </summary>
    private sealed class FixedProbe(OutputProbeResult result) : IOutputProbe
    {
        public OutputProbeResult Probe(int osIndex) => result;
    }

    /// <summary>
    /// A serial hash gives edid: followed by the hash. Without one, luid and target give path: with
    /// luid as 16 hex digits (5 becomes 0000000000000005), then a slash and the target. Without a
    /// target, the key falls back to ordinal: followed by the index.
    /// </summary>
    [Theory]
    [InlineData("ab12", 5UL, 3U, "edid:ab12", "edid")]
    [InlineData(null, 5UL, 3U, "path:0000000000000005/3", "path")]
    [InlineData(null, 5UL, null, "ordinal:0", "ordinal")]
    public void The_output_key_is_the_strongest_identity_the_probe_finds(string? serialHash, ulong? luid, uint? target,
        string key, string source)
    {
        var output = new WindowsOutputInventory(new FixedProbe(new OutputProbeResult(serialHash, luid, target, "Panel")))
            .Enumerate()[0];
        // The serial hash and the model name pass through to the output unchanged.
        Assert.Equal((key, source, serialHash, "Panel"), (output.OutputKey, output.KeySource, output.EdidSerialHash, output.ModelName));
    }

    [Theory]
    [InlineData(false, false, "loading", null)]
    [InlineData(true, false, "ready", "cmp_1")]
    [InlineData(true, true, "playing", "cmp_1")]
    public void The_state_ladder_follows_the_window(bool visible, bool playing, string state, string? campaign)
    {
        // A hidden window reports loading with no campaign, a visible one reports ready, and a
        // playing one reports playing. The campaign is reported from the moment the window is
        // visible.
        var report = WindowsOutputStateSource.For("ordinal:0", visible, playing, "cmp_1");
        Assert.Equal(("ordinal:0", state, playing, campaign), (report.OutputKey, report.State, report.Playing, report.CampaignId));
    }
}
