/*
 * Checks test-pattern layout geometry for one output in landscape and rotated portrait: every box
 * inside the frame, none overlapping the centred code, the label below the code, and code glyphs
 * growing with resolution.
 */
using Obsaria.Signage.Cloud.ClientCore.Rendering;
using Xunit;

namespace Obsaria.Signage.Cloud.Tests;

public class TestPatternTests
{
    private static readonly TestPatternOutput Output = new("edid:ab12", "K7Q2", "Lobby north");
    private static readonly TestPatternSpec Spec = new([Output], 30);

    /// <summary>
    /// Overlap is strict, so boxes that only share an edge do not count as overlapping.
    /// </summary>
    private static bool Overlap(PixelRect a, PixelRect b) =>
        a.XPx < b.XPx + b.WPx && b.XPx < a.XPx + a.WPx && a.YPx < b.YPx + b.HPx && b.YPx < a.YPx + a.HPx;

    [Theory]
    [InlineData(1920, 1080, 0)]
    [InlineData(1080, 1920, 90)]
    public void Every_box_lies_inside_the_output_and_clear_of_the_code(int w, int h, int rotation)
    {
        var p = TestPatternLayout.For(Output, Spec, w, h, rotation);

        Assert.Equal(4, p.RegistrationMarks.Count);
        Assert.Equal(4, p.SeamTokens.Count);
        Assert.All(p.SeamTokens, s => Assert.StartsWith("K7Q2", s.Text));
        var others = p.RegistrationMarks.Select(m => m.Box).Concat(p.SeamTokens.Select(s => s.Box))
            .Append(p.LabelBox).Append(p.ContinuityRail).ToList();
        foreach (var box in others.Append(p.CodeBox))
        {
            Assert.True(box.XPx >= 0 && box.YPx >= 0 && box.XPx + box.WPx <= w && box.YPx + box.HPx <= h, box.ToString());
        }
        Assert.All(others, b => Assert.False(Overlap(b, p.CodeBox), b + " overlaps the code " + p.CodeBox));
        // The code is centred and its label sits beneath it.
        Assert.InRange(p.CodeBox.XPx * 2 + p.CodeBox.WPx - w, -1, 1);
        Assert.InRange(p.CodeBox.YPx * 2 + p.CodeBox.HPx - h, -1, 1);
        Assert.True(p.LabelBox.YPx >= p.CodeBox.YPx + p.CodeBox.HPx);
        Assert.True(p.CodeGlyphHeightPx >= h / 12, "glyph " + p.CodeGlyphHeightPx);
    }

    [Fact]
    public void The_code_glyphs_scale_with_the_output()
    {
        int small = TestPatternLayout.For(Output, Spec, 1280, 720, 0).CodeGlyphHeightPx;
        int large = TestPatternLayout.For(Output, Spec, 3840, 2160, 0).CodeGlyphHeightPx;
        // 3840×2160 is three times 1280×720 on each side, so the large glyph height must be
        // between 2.5 and 3.5 times the small one.
        Assert.InRange(large, small * 5 / 2, small * 7 / 2);
    }
}
