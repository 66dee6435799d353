namespace Obsaria.Signage.Cloud.ClientCore.Rendering;

/// <summary>A rectangle in an output's pixels, origin at its top-left corner.</summary>
public sealed record PixelRect(int XPx, int YPx, int WPx, int HPx)
{
    internal int Right => XPx + WPx;

    internal int Bottom => YPx + HPx;

    /// <summary>Whether the two rectangles come closer than <paramref name="gapPx"/>.</summary>
    internal bool Near(PixelRect other, int gapPx) =>
        XPx < other.Right + gapPx && other.XPx < Right + gapPx
        && YPx < other.Bottom + gapPx && other.YPx < Bottom + gapPx;
}

/// <summary>A registration mark: a framed cross a camera can find in each corner.</summary>
public sealed record TestPatternMark(PixelRect Box);

/// <summary>A seam token: the code with an edge letter, at the middle of one edge, so a camera
/// looking across a seam can tell which output and which edge of it it sees.</summary>
public sealed record TestPatternSeamToken(string Text, PixelRect Box);

/// <summary>Where everything of one output's test pattern goes, in that output's pixels.</summary>
/// <param name="CodeGlyphHeightPx">The code's font size in pixels (the em height).</param>
/// <param name="ContinuityRail">A thin bar across the whole width, so a camera sees whether the
/// output shows every column.</param>
public sealed record TestPatternPlacement(
    string OutputKey,
    string Code,
    string Label,
    PixelRect CodeBox,
    int CodeGlyphHeightPx,
    PixelRect LabelBox,
    IReadOnlyList<TestPatternMark> RegistrationMarks,
    IReadOnlyList<TestPatternSeamToken> SeamTokens,
    PixelRect ContinuityRail);

/// <summary>The test pattern's geometry for one output: the code centred in the largest glyphs
/// that leave room for the rest, its label beneath, a registration mark in each corner, a seam
/// token at each edge and a continuity rail, every box inside the output and clear of the
/// others. Pure: no drawing, no fonts.</summary>
public static class TestPatternLayout
{
    // Box sizes from a font size. A monospaced glyph is about 0.55 em wide and a line about
    // 1.2 em tall; the boxes are a little larger, plus the padding DrawString adds, so nothing
    // drawn centred in them is clipped.
    private const double CharWidthEm = 0.6;
    private const double PadEm = 0.5;
    private const double LineEm = 4.0 / 3;

    // The smallest code glyph tried; below it a camera would not read the code anyway.
    private const int MinGlyphPx = 8;

    /// <summary>The pattern for <paramref name="output"/> on an output of the given size.</summary>
    /// <param name="spec">The command the output comes from; every output of it is laid out on its
    /// own size alone, so nothing of the spec beyond the output changes the geometry.</param>
    /// <remarks>
    /// The size is the output's desktop size, the area TestPatternForm covers and draws upright
    /// text in; <see cref="OutputInfo.RotationDeg"/> is already applied to it, so a 90 or 270
    /// output arrives tall and nothing here is turned. The rotation says how the content stands:
    /// 90 and 270 are a panel on its side showing portrait content, where width is the scarce
    /// side, so the left and right seam tokens leave the code's row for the upper quarter and the
    /// code may take the whole width. At 0 and 180 (landscape content) they stay on the code's
    /// row, at the middle of the side seams where a neighbour's token sits across the seam. Every
    /// arrangement is checked against the frame, so a size that disagrees with its rotation still
    /// gets boxes inside the output.
    /// </remarks>
    public static TestPatternPlacement For(TestPatternOutput output, TestPatternSpec spec, int widthPx, int heightPx, int rotationDeg)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(widthPx);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(heightPx);
        bool portrait = ((rotationDeg % 360) + 360) % 360 is 90 or 270;

        // The largest glyph whose layout fits, starting from a third of the short side so the
        // pattern scales with the output.
        int glyph = Math.Max(MinGlyphPx, Math.Min(widthPx, heightPx) / 3);
        var placement = Build(output, widthPx, heightPx, portrait, glyph);
        while (glyph > MinGlyphPx && !Fits(placement, widthPx, heightPx))
        {
            glyph--;
            placement = Build(output, widthPx, heightPx, portrait, glyph);
        }
        return placement;
    }

    private static TestPatternPlacement Build(TestPatternOutput output, int w, int h, bool portrait, int glyph)
    {
        int shortSide = Math.Min(w, h);
        int margin = Math.Max(4, shortSide / 64);
        int mark = Math.Max(16, shortSide / 12);
        int gap = Math.Max(2, glyph / 8);

        var marks = new[]
        {
            new TestPatternMark(new PixelRect(margin, margin, mark, mark)),
            new TestPatternMark(new PixelRect(w - margin - mark, margin, mark, mark)),
            new TestPatternMark(new PixelRect(margin, h - margin - mark, mark, mark)),
            new TestPatternMark(new PixelRect(w - margin - mark, h - margin - mark, mark, mark)),
        };

        var code = TextBox(output.Code, glyph);
        var codeBox = new PixelRect((w - code.W) / 2, (h - code.H) / 2, code.W, code.H);
        // The same floors TestPatternForm puts on its label and seam fonts.
        int labelH = Math.Max(12, glyph / 4);
        var labelBox = new PixelRect(margin, codeBox.Bottom + gap, w - 2 * margin, labelH);
        int seamPx = Math.Max(16, glyph * 2 / 3);

        string Text(char edge) => output.Code + "-" + edge;
        var top = TextBox(Text('T'), seamPx);
        var right = TextBox(Text('R'), seamPx);
        var bottom = TextBox(Text('B'), seamPx);
        var left = TextBox(Text('L'), seamPx);
        int sideRowCentre = portrait ? h / 4 : h / 2;
        var bottomBox = new PixelRect((w - bottom.W) / 2, h - margin - bottom.H, bottom.W, bottom.H);
        var seams = new[]
        {
            new TestPatternSeamToken(Text('T'), new PixelRect((w - top.W) / 2, margin, top.W, top.H)),
            new TestPatternSeamToken(Text('R'), new PixelRect(w - margin - right.W, sideRowCentre - right.H / 2, right.W, right.H)),
            new TestPatternSeamToken(Text('B'), bottomBox),
            new TestPatternSeamToken(Text('L'), new PixelRect(margin, sideRowCentre - left.H / 2, left.W, left.H)),
        };

        // Edge to edge, midway between the label and the bottom token: drawn first, it may run
        // under the bottom marks.
        int railH = Math.Max(4, shortSide / 120);
        var rail = new PixelRect(0, (labelBox.Bottom + bottomBox.YPx - railH) / 2, w, railH);

        return new TestPatternPlacement(output.OutputKey, output.Code, output.Label, codeBox, glyph,
            labelBox, marks, seams, rail);
    }

    private static (int W, int H) TextBox(string text, int fontPx) =>
        ((int)Math.Ceiling(fontPx * (text.Length * CharWidthEm + PadEm)), (int)Math.Ceiling(fontPx * LineEm));

    /// <summary>Every box inside the output and clear of every other; the rail only has to stay
    /// clear of the code, the label and the tokens, since it is drawn first and the marks may
    /// cover it.</summary>
    private static bool Fits(TestPatternPlacement p, int w, int h)
    {
        // The marks' 4 px frame pen reaches 2 px outside their boxes.
        var boxes = p.RegistrationMarks.Select(m => new PixelRect(m.Box.XPx - 2, m.Box.YPx - 2, m.Box.WPx + 4, m.Box.HPx + 4))
            .Concat(p.SeamTokens.Select(s => s.Box))
            .Append(p.CodeBox)
            .Append(p.LabelBox)
            .ToList();
        if (boxes.Append(p.ContinuityRail).Any(b => b.XPx < 0 || b.YPx < 0 || b.Right > w || b.Bottom > h))
        {
            return false;
        }
        for (int i = 0; i < boxes.Count; i++)
        {
            for (int j = i + 1; j < boxes.Count; j++)
            {
                if (boxes[i].Near(boxes[j], 1))
                {
                    return false;
                }
            }
        }
        return !p.SeamTokens.Select(s => s.Box).Append(p.CodeBox).Append(p.LabelBox).Any(b => b.Near(p.ContinuityRail, 1));
    }
}
