namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>What the player is doing, as its screen shows it.</summary>
public enum EngineState
{
    Starting,
    AwaitingTerms,
    Enrolling,
    Connecting,
    Online,
    Offline,
    TermsDeclined,
}

/// <summary>A stable error code with the text a screen shows for it.</summary>
public sealed record ErrorDescription(string Code, string Display);

/// <summary>
/// The player's error codes (docs/status-model.md). The display text starts with the code, so
/// a detail line can be matched back to its code.
/// </summary>
public static class ErrorCodes
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["E-AUTH"] = "E-AUTH: the cloud no longer accepts this screen's credential",
        ["E-NET"] = "E-NET: the cloud can't be reached",
        ["E-SERVER"] = "E-SERVER: the cloud answered with an error",
        ["E-PROTOCOL"] = "E-PROTOCOL: a message from the cloud failed verification",
    };

    /// <summary>The description of <paramref name="code"/>; an unknown code is shown as itself.</summary>
    public static ErrorDescription Describe(string code) =>
        new(code, Texts.TryGetValue(code, out var text) ? text : code + ": unexpected error");
}

/// <summary>A layout canvas in pixels.</summary>
public sealed record CanvasSize(int WPx, int HPx);

/// <summary>An output's viewport on the group canvas, in pixels.</summary>
public sealed record Viewport(int XPx, int YPx, int WPx, int HPx);
