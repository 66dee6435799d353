/*
 * Tests the web guards that decide what a player loads. Widget pages and their assets come from
 * bundled copies, embeds go through a fixed frame page, and sites may navigate only within their
 * own origin. The video page limits media to one origin. Web items are skipped depending on
 * runtime version and creation failure, and a control is recycled after enough items or time.
 */
using Obsaria.Signage.Cloud.ClientCore.Web;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public class WebTests
{
    [Fact]
    public void Both_widget_pages_inline_without_leaving_the_bundle()
    {
        // No widget resource may be missing, otherwise inlining would fall back to fetching.
        Assert.Empty(WidgetAssets.MissingResources());
        foreach (var page in new[] { "clock.html", "countdown.html" })
        {
            // A query string on the page URL does not stop the bundled page from being found.
            var html = WebGuards.LocalWidgetPageHtml("https://signage.example/widgets/" + page + "?target=2027-01-01");
            Assert.NotNull(html);
            // The inlined page must not reference the widgets path again.
            Assert.DoesNotContain("/widgets/", html);
            Assert.Contains("<script>", html);
            Assert.Contains("data:font/woff2;base64,", html);
        }
    }

    [Fact]
    public void Widget_assets_are_answered_locally_only_under_a_bundled_page_of_the_same_origin()
    {
        const string page = "https://signage.example/widgets/clock.html";
        // Returns the asset's path under the widgets folder.
        Assert.Equal("widget.css", WebGuards.LocalWidgetFile(page, "https://signage.example/widgets/widget.css"));
        Assert.True(WebGuards.AnswersLocally(page, "https://signage.example/widgets/fonts/hanken-400.woff2"));
        Assert.Null(WebGuards.LocalWidgetFile(page, "https://other.example/widgets/widget.css"));
        // The requesting page must itself be a bundled page; an asset as the page gives null.
        Assert.Null(WebGuards.LocalWidgetFile("https://signage.example/widgets/widget.css", "https://signage.example/widgets/common.js"));
        Assert.Null(WebGuards.LocalWidgetPageHtml("https://signage.example/menu.html"));
    }

    [Fact]
    public void Embeds_go_through_their_frame_and_sites_stay_on_their_origin()
    {
        const string embed = "https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ";
        // An embed is loaded at top level as the frame page, which is then allowed and answered
        // locally.
        Assert.Equal(WebGuards.YouTubeFrameUrl, WebGuards.TopLevelUrl(embed));
        Assert.True(WebGuards.TopNavigationAllowed(embed, WebGuards.YouTubeFrameUrl));
        Assert.True(WebGuards.AnswersLocally(embed, WebGuards.YouTubeFrameUrl));
        Assert.Contains("src=\"" + embed + "\"", WebGuards.FrameHtml(embed));
        Assert.False(WebGuards.AnswersLocally("https://menu.example/a", WebGuards.YouTubeFrameUrl));
        // A non-embed URL gets no frame page.
        Assert.Null(WebGuards.FrameHtml("https://menu.example/a"));
        Assert.True(WebGuards.NavigationAllowed("https://menu.example/a", "https://menu.example/b?day=1"));
        Assert.False(WebGuards.TopNavigationAllowed("https://menu.example/a", "https://ads.example/"));
    }

    [Fact]
    public void The_video_surface_allows_only_its_media_origin()
    {
        // Sixty-four lowercase characters; the uppercase form is rejected below.
        string hash = new('e', 64);
        string html = WebGuards.VideoFrameHtml(hash, "contain", "https://cdn.example/v/1.mp4?sig=x", muted: false)!;
        // The content security policy keeps only the media URL's scheme and host, dropping its
        // path and query.
        Assert.Contains("media-src https://cdn.example;", html);
        Assert.Contains("object-fit:contain", html);
        Assert.DoesNotContain(" muted ", html);
        // Without a media URL, the frame source is a fixed host followed by the hash.
        Assert.Contains("src=\"https://media.player.example/" + hash + "\"", WebGuards.VideoFrameHtml(hash, "cover"));
        Assert.Null(WebGuards.VideoFrameHtml(hash.ToUpperInvariant(), "cover"));
    }

    /// <summary>
    /// The rows put the version boundary between 119.0.2151.97 and 120.0.2210.91; a missing version
    /// or a failed creation also skips.
    /// </summary>
    [Theory]
    [InlineData("120.0.2210.91", false, false)]
    [InlineData("119.0.2151.97", false, true)]
    [InlineData(null, false, true)]
    [InlineData("130.0.1.1", true, true)]
    public void Web_items_are_skipped_without_a_sufficient_runtime(string? runtime, bool createFailed, bool skip) =>
        Assert.Equal(skip, WebGuards.ShouldSkipWebItems(runtime, createFailed));

    [Fact]
    public void A_long_lived_control_is_recycled_after_enough_items_or_time()
    {
        // 24 items over 5 hours stays, while 25 items or 6 hours alone triggers recycling.
        Assert.False(WebGuards.ShouldRecycle(24, TimeSpan.FromHours(5)));
        Assert.True(WebGuards.ShouldRecycle(25, TimeSpan.Zero));
        Assert.True(WebGuards.ShouldRecycle(0, TimeSpan.FromHours(6)));
    }
}
