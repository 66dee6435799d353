using Obsaria.Signage.Cloud.ClientCore.Web;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public class WebTests
{
    [Fact]
    public void Both_widget_pages_inline_without_leaving_the_bundle()
    {
        Assert.Empty(WidgetAssets.MissingResources());
        foreach (var page in new[] { "clock.html", "countdown.html" })
        {
            var html = WebGuards.LocalWidgetPageHtml("https://signage.example/widgets/" + page + "?target=2027-01-01");
            Assert.NotNull(html);
            Assert.DoesNotContain("/widgets/", html);
            Assert.Contains("<script>", html);
            Assert.Contains("data:font/woff2;base64,", html);
        }
    }
}
