using Obsaria.Signage.Cloud.ClientCore;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// The output states the heartbeat reports, as the output windows see them, and the state ladder
/// value one window's condition gives.
/// </summary>
public sealed class WindowsOutputStateSource : IOutputStateSource
{
    private readonly Func<IReadOnlyList<OutputStateReport>> _snapshot;

    public WindowsOutputStateSource(Func<IReadOnlyList<OutputStateReport>> snapshot)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
    }

    public IReadOnlyList<OutputStateReport> Snapshot() => _snapshot();

    /// <summary>
    /// An output with no visible window is still <c>loading</c> (its campaign omitted, as the ladder
    /// requires while loading); a visible one is <c>playing</c> while it shows content, else
    /// <c>ready</c>.
    /// </summary>
    public static OutputStateReport For(string outputKey, bool visible, bool playing, string? campaignId) =>
        !visible ? new OutputStateReport(outputKey, "loading", false)
        : new OutputStateReport(outputKey, playing ? "playing" : "ready", playing, campaignId);
}
