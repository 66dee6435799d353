/*
 * Tests the weather feature against one fixed forecast body. The parser turns the body into a
 * snapshot, and WeatherScenes turns that snapshot into drawing ops, which are checked for texts,
 * icon fills and staying inside the box. WeatherService runs on a manual clock with a fake source
 * whose fetches the test answers by hand, and OpenMeteoSource is fed canned HTTP responses. The
 * service test runs two services one after the other over the same temporary directory, so the
 * second can only get the first's data from what was kept there.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Obsaria.Signage.Cloud.ClientCore.Weather;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public class WeatherTests
{
    // Hourly 10:00 lies before the current 10:15 and is dropped; 11 March 2025 is a Tuesday.
    private const string Body = """
        {"utc_offset_seconds":3600,
         "current":{"time":"2025-03-10T10:15","temperature_2m":21.4,"apparent_temperature":19.6,"weather_code":2,"is_day":1},
         "daily":{"time":["2025-03-10","2025-03-11","2025-03-12"],"weather_code":[2,61,71],
           "temperature_2m_max":[22.1,18,3],"temperature_2m_min":[14,12.5,-1.5],"precipitation_probability_max":[10,80,null]},
         "hourly":{"time":["2025-03-10T10:00","2025-03-10T11:00","2025-03-10T12:00","2025-03-10T13:00"],
           "temperature_2m":[20,21,22,23],"weather_code":[0,0,95,45],"precipitation_probability":[0,5,60,null],"is_day":[1,0,1,1]}}
        """;

    /// <summary>
    /// 09:15 UTC is 10:15 at UTC+1, the body's current time, so the stale line can be checked
    /// against a known clock.
    /// </summary>
    private static readonly DateTimeOffset Fetched = new(2025, 3, 10, 9, 15, 0, TimeSpan.Zero);
    /// <summary>
    /// The same query is used for every service call and every source call.
    /// </summary>
    private static readonly WeatherQuery Query = new(52_520_000, 13_405_000, WeatherUnits.Metric);

    /// <summary>
    /// Swaps the text 21.4 for 21.4 + shift, so shift 3 gives 24.4; the invariant culture keeps the
    /// dot decimal separator the JSON needs.
    /// </summary>
    private static WeatherSnapshot Parsed(double shift = 0) =>
        OpenMeteoParser.Parse(Encoding.UTF8.GetBytes(Body.Replace("21.4", (21.4 + shift).ToString(System.Globalization.CultureInfo.InvariantCulture))),
            WeatherUnits.Metric, Fetched);

    /// <summary>
    /// Keeps only the text ops, in drawing order.
    /// </summary>
    private static List<string> Texts(WeatherScene scene) => scene.Ops.OfType<TextOp>().Select(t => t.Text).ToList();

    /// <summary>
    /// present must appear and absent must not; Current draws no strip, Daily shows Today/Tue/Wed
    /// with rounded highs and lows (22.1 gives 22°, -1.5 gives -2°), and Hourly starts at 11:00 and
    /// ends with 13:00's 23°. absent is split without dropping empties, so each row yields at least
    /// one entry.
    /// </summary>
    [Theory]
    [InlineData(WeatherStyle.Current, "", "Today|11:00")]
    [InlineData(WeatherStyle.Daily, "Today|Tue|Wed|22°|14°|-2°", "11:00")]
    [InlineData(WeatherStyle.Hourly, "11:00|12:00|13:00|23°", "10:00|Today")]
    public void Each_style_draws_sky_icon_current_and_its_strip_inside_the_box(WeatherStyle style, string present, string absent)
    {
        // The view is not stale, and 640 by 360 is the box every op must fit in.
        var scene = WeatherScenes.Build(new WeatherView(Parsed(), false), style, 640, 360, "Berlin");

        // The sky gradient must be the first op, coloured for the parsed condition by day.
        var sky = Assert.IsType<GradientRectOp>(scene.Ops[0]);
        Assert.Equal(WeatherPalette.Sky(WeatherCondition.PartlyCloudy, true), (sky.Top, sky.Bottom));
        var texts = Texts(scene);
        // Texts common to every style: city, current 21.4 rounded to 21°C and apparent 19.6
        // rounded to 20°C.
        foreach (var t in new[] { "Berlin", "21°C", "Feels like 20°C" }.Concat(present.Split(['|'], StringSplitOptions.RemoveEmptyEntries)))
        {
            Assert.Contains(t, texts);
        }

        foreach (var t in absent.Split('|'))
        {
            Assert.DoesNotContain(t, texts);
        }

        Assert.DoesNotContain(texts, t => t.StartsWith("Not current"));
        // Single also requires exactly one "21°C" text.
        Assert.Equal(SceneFont.Numeric, scene.Ops.OfType<TextOp>().Single(t => t.Text == "21°C").Font);
        // The current icon (partly cloudy) is always there; each strip brings its conditions' fills.
        var fills = scene.Ops.Select(Fill).ToList();
        Assert.Contains(WeatherPalette.SunFill, fills);
        Assert.Contains(WeatherPalette.CloudFill, fills);
        // The daily and hourly codes in Body bring fills that the current icon alone would not.
        if (style == WeatherStyle.Daily)
        {
            Assert.Contains(WeatherPalette.RainFill, fills);
            Assert.Contains(WeatherPalette.SnowFill, fills);
        }
        else if (style == WeatherStyle.Hourly)
        {
            Assert.Contains(WeatherPalette.BoltFill, fills);
            Assert.Contains(WeatherPalette.FogFill, fills);
            Assert.Contains(WeatherPalette.MoonFill, fills); // 11:00 is clear and marked night
        }

        AssertInside(scene, 640, 360);
    }

    [Fact]
    public void Unavailable_and_stale_views_say_so()
    {
        // Without data the sky is still drawn first, and no numeric-font text appears because
        // there is no temperature to show.
        var none = WeatherScenes.Build(WeatherView.Unavailable, WeatherStyle.Daily, 400, 300, "Berlin");
        Assert.IsType<GradientRectOp>(none.Ops[0]);
        Assert.Contains("Weather unavailable", Texts(none));
        Assert.DoesNotContain(none.Ops.OfType<TextOp>(), t => t.Font == SceneFont.Numeric);
        AssertInside(none, 400, 300);

        // Fetched 09:15 UTC is 10:15 at the place (UTC+1).
        var stale = WeatherScenes.Build(new WeatherView(Parsed(), true), WeatherStyle.Hourly, 400, 300, "Berlin");
        // The stale notice keeps the current temperature on screen.
        Assert.Contains("Not current — last updated 10:15", Texts(stale));
        Assert.Contains("21°C", Texts(stale));
        AssertInside(stale, 400, 300);
    }

    [Fact]
    public void Service_answers_at_once_refreshes_in_background_keeps_data_and_reloads_it()
    {
        // A fresh directory per run, removed in finally, so kept data never carries over between
        // runs.
        var dir = Path.Combine(Path.GetTempPath(), "weather-" + Guid.NewGuid().ToString("N"));
        var clock = new ManualClock();
        var log = new ConcurrentQueue<string>();
        var first = Parsed();
        try
        {
            var source = new FakeSource();
            using (var service = new WeatherService(source, clock, dir, log.Enqueue))
            {
                // Counts Updated events; Wait(5000) blocks until a background refresh has
                // finished.
                var updated = new SemaphoreSlim(0);
                service.Updated += () => updated.Release();

                // With nothing cached, Request returns Unavailable at once; Take then waits up to
                // five seconds for the background fetch to start.
                Assert.Same(WeatherView.Unavailable, service.Request(Query));
                var call = source.Take();
                Assert.Same(WeatherView.Unavailable, service.Request(Query)); // one refresh per query
                // Answering the pending fetch is what finishes the refresh.
                call.SetResult(first);
                Assert.True(updated.Wait(5000));
                var view = service.Request(Query);
                Assert.Same(first, view.Data);
                Assert.False(view.IsStale);
                // Waiting 200 ms with no new fetch shows that fresh data starts no refresh.
                Assert.False(source.Pending.TryTake(out _, 200)); // fresh data: no refresh

                // One refresh interval later the data is due, yet Request still returns the old
                // data right away.
                clock.Now += WeatherService.RefreshInterval;
                Assert.Same(first, service.Request(Query).Data);
                // A failed fetch keeps the old data, marks it stale and logs the message.
                source.Take().SetException(new WeatherSourceException("network"));
                Assert.True(updated.Wait(5000));
                view = service.Request(Query);
                Assert.Same(first, view.Data);
                Assert.True(view.IsStale);
                Assert.Contains(log, l => l.Contains("network"));

                // One minute after the failure no fetch is expected, so the test relies on
                // RetryAfterFailure being longer than that.
                clock.Now += TimeSpan.FromMinutes(1);
                service.Request(Query);
                Assert.False(source.Pending.TryTake(out _, 200)); // within the back-off
                clock.Now += WeatherService.RetryAfterFailure;
                service.Request(Query);
                call = source.Take();
                // The using block calls Dispose a second time afterwards, so a repeated Dispose
                // must not throw.
                service.Dispose();
                // FakeSource cancels its call through the token passed to FetchAsync.
                Assert.True(call.Task.IsCanceled); // Dispose cancels the running refresh
            }

            // A new source and service over the same directory can only get the earlier data from
            // what was kept on disk.
            var again = new FakeSource();
            using (var service = new WeatherService(again, clock, dir, log.Enqueue))
            {
                var updated = new SemaphoreSlim(0);
                service.Updated += () => updated.Release();
                var kept = service.Request(Query);
                Assert.True(kept.IsStale);
                // The parts are compared by value, because this snapshot came back through the
                // directory.
                Assert.Equal(first.Current, kept.Data!.Current);
                Assert.Equal(first.Daily, kept.Data.Daily);
                Assert.Equal(first.Hourly, kept.Data.Hourly);
                Assert.Equal((first.LocalNow, first.UtcOffsetSeconds, first.FetchedAt), (kept.Data.LocalNow, kept.Data.UtcOffsetSeconds, kept.Data.FetchedAt));

                // Shift 3 makes the current temperature 24.4, so the refreshed data differs from
                // the kept data.
                var second = Parsed(shift: 3);
                again.Take().SetResult(second);
                Assert.True(updated.Wait(5000));
                // Assert.Equal here needs WeatherView to compare by value.
                Assert.Equal(new WeatherView(second, false), service.Request(Query));
            }
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// One good body, one 302 that must be refused rather than followed, and one body a byte over
    /// MaxBodyBytes.
    /// </summary>
    [Theory]
    [InlineData(200, false, null)]
    [InlineData(302, false, "redirect_refused")]
    [InlineData(200, true, "body_too_large")]
    public async Task Open_meteo_source_reads_a_good_body_and_refuses_redirects_and_oversize_bodies(int status, bool oversize, string? reason)
    {
        Uri? asked = null;
        // The handler records the requested URI, and the clock delegate pins FetchedAt to Fetched.
        using var source = new OpenMeteoSource(new Handler(r =>
        {
            asked = r.RequestUri;
            var response = new HttpResponseMessage((HttpStatusCode)status)
            {
                // No length declared, so the capped read itself must stop the body.
                Content = new UnsizedContent(oversize ? new byte[OpenMeteoSource.MaxBodyBytes + 1] : Encoding.UTF8.GetBytes(Body)),
            };
            if (status == 302) response.Headers.Location = new Uri("https://elsewhere.example/");
            return response;
        }), () => Fetched);

        // Copies Query and changes only the units.
        var imperial = Query with { Units = WeatherUnits.Imperial };
        if (reason is null)
        {
            var snapshot = await source.FetchAsync(imperial, CancellationToken.None);
            Assert.Equal(WeatherUnits.Imperial, snapshot.Units);
            // The temperature is kept exactly as the body gives it; only the request asks for
            // Fahrenheit.
            Assert.Equal(21.4, snapshot.Current.Temperature);
            Assert.Equal(3, snapshot.Daily.Count);
            Assert.Equal(Fetched, snapshot.FetchedAt);
            Assert.Equal(OpenMeteoSource.Host, asked!.Host);
            Assert.Contains("temperature_unit=fahrenheit", asked.Query);
        }
        else
        {
            var e = await Assert.ThrowsAsync<WeatherSourceException>(() => source.FetchAsync(imperial, CancellationToken.None));
            // The refusal reason comes back as the exception message.
            Assert.Equal(reason, e.Message);
        }
    }

    /// <summary>
    /// Colour of a filled or stroked op; gradients and texts give null.
    /// </summary>
    private static Rgba? Fill(SceneOp op) => op switch
    {
        CircleOp c => c.Fill,
        RoundRectOp r => r.Fill,
        LineOp l => l.Color,
        PolygonOp p => p.Fill,
        _ => null,
    };

    /// <summary>Every op's extent, texts by their anchor, maximum width and size, within the box.</summary>
    private static void AssertInside(WeatherScene scene, float w, float h)
    {
        foreach (var op in scene.Ops)
        {
            // A text's box spans from baseline minus size up to the baseline, and sideways over
            // MaxWidth according to its alignment.
            var (l, t, r, b) = op switch
            {
                GradientRectOp g => (g.X, g.Y, g.X + g.W, g.Y + g.H),
                RoundRectOp rr => (rr.X, rr.Y, rr.X + rr.W, rr.Y + rr.H),
                CircleOp c => (c.Cx - c.R, c.Cy - c.R, c.Cx + c.R, c.Cy + c.R),
                LineOp ln => (Math.Min(ln.X1, ln.X2) - ln.Width / 2, Math.Min(ln.Y1, ln.Y2) - ln.Width / 2,
                    Math.Max(ln.X1, ln.X2) + ln.Width / 2, Math.Max(ln.Y1, ln.Y2) + ln.Width / 2),
                PolygonOp p => (p.Points.Min(q => q.X), p.Points.Min(q => q.Y), p.Points.Max(q => q.X), p.Points.Max(q => q.Y)),
                TextOp x => x.Align switch
                {
                    SceneAlign.Left => (x.X, x.Baseline - x.Size, x.X + x.MaxWidth, x.Baseline),
                    SceneAlign.Right => (x.X - x.MaxWidth, x.Baseline - x.Size, x.X, x.Baseline),
                    _ => (x.X - x.MaxWidth / 2, x.Baseline - x.Size, x.X + x.MaxWidth / 2, x.Baseline),
                },
                _ => throw new InvalidOperationException(op.GetType().Name),
            };
            // A text with no positive MaxWidth would have an empty box and pass the bounds check
            // by default.
            Assert.True(op is not TextOp tx || tx.MaxWidth > 0, op.ToString());
            // The 0.01 tolerance absorbs float rounding at the edges.
            Assert.True(l >= -0.01f && t >= -0.01f && r <= w + 0.01f && b <= h + 0.01f, op.ToString());
        }
    }

    /// <summary>
    /// Time moves only when the test sets Now, starting at Fetched.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = Fetched;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Each fetch waits for the test to answer it; a cancelled fetch ends cancelled.</summary>
    private sealed class FakeSource : IWeatherSource
    {
        /// <summary>
        /// A blocking collection lets the test thread wait for fetches started on the service's
        /// background work.
        /// </summary>
        public BlockingCollection<TaskCompletionSource<WeatherSnapshot>> Pending { get; } = new();

        public TaskCompletionSource<WeatherSnapshot> Take() =>
            Pending.TryTake(out var call, 5000) ? call : throw new TimeoutException("no refresh started");

        public Task<WeatherSnapshot> FetchAsync(WeatherQuery query, CancellationToken ct)
        {
            // Continuations run asynchronously, so the service's follow-up work does not run
            // inside the test's SetResult call.
            var call = new TaskCompletionSource<WeatherSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
            ct.Register(() => call.TrySetCanceled());
            Pending.Add(call);
            return call.Task;
        }
    }

    /// <summary>
    /// Answers each request synchronously from the test's function, with no network.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }

    /// <summary>
    /// Writes its bytes when serialised and reports no length.
    /// </summary>
    private sealed class UnsizedContent(byte[] bytes) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            stream.WriteAsync(bytes, 0, bytes.Length);

        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
