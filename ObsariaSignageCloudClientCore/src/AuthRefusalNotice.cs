using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// What an E-AUTH screen says instead of the generic "there is nothing to show".
///
/// E-AUTH means the portal no longer recognizes this screen's credential, which nothing the
/// client can do or hold will change; only adding the screen again in the portal can.
/// </summary>
public static class AuthRefusalNotice
{
    public const string Heading = "This screen is not linked to an account";

    public const string WhatHappened =
        "The Lumora portal no longer recognizes this screen, so it can't load your playlists.";

    public const string WhatToDo =
        "Open portal.lumora.example, sign in, and add this screen again.";

    /// <summary>Whether <paramref name="state"/>/<paramref name="detail"/> show the E-AUTH refusal.</summary>
    public static bool Applies(EngineState state, string? detail) =>
        state == EngineState.Offline
        && !string.IsNullOrEmpty(detail)
        && detail.StartsWith(ErrorCodes.Describe("E-AUTH").Display, StringComparison.Ordinal);
}
