namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>
/// A color at 0-255 per channel.
/// </summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>
    /// Bits above 24 are dropped, so 0xRRGGBB maps straight to channels. Alpha defaults to opaque.
    /// </summary>
    public static Rgba Hex(int rgb, byte alpha = 255) =>
        new((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF), alpha);

    /// <summary>
    /// Copies every channel but alpha, so Over blends it at that opacity.
    /// </summary>
    public Rgba WithAlpha(byte alpha) => this with { A = alpha };
}

/// <summary>A point in the scene plane.</summary>
public readonly record struct ScenePoint(float X, float Y);

/// <summary>One drawing step of a weather scene.</summary>
public abstract record SceneOp;

/// <summary>A rectangle filled with a vertical gradient, top to bottom.</summary>
public sealed record GradientRectOp(float X, float Y, float W, float H, Rgba Top, Rgba Bottom) : SceneOp;
