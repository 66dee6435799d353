using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Rendering;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// The outputs Windows reports (<see cref="Screen.AllScreens"/>), each keyed by the strongest identity
/// its probe finds: the EDID serial hash, else the adapter path, else the enumeration ordinal.
/// </summary>
public sealed class WindowsOutputInventory : IOutputInventory
{
    private readonly IOutputProbe _probe;

    /// <param name="probe">The identity probe; null probes through <see cref="WindowsDisplayProbe"/>
    /// (which finds nothing where its native calls do not exist, as under Mono).</param>
    public WindowsOutputInventory(IOutputProbe? probe)
    {
        _probe = probe ?? new WindowsDisplayProbe();
    }

    public IReadOnlyList<OutputInfo> Enumerate()
    {
        // Displays come and go between calls, so the native path map is read again each time.
        (_probe as WindowsDisplayProbe)?.Invalidate();
        var screens = Screen.AllScreens;
        var outputs = new List<OutputInfo>(screens.Length);
        for (int i = 0; i < screens.Length; i++)
        {
            var bounds = screens[i].Bounds;
            var found = _probe.Probe(i);
            var (key, source) = found.EdidSerialHash is { } serial ? ("edid:" + serial, "edid")
                : found.AdapterPath is { } path ? ("path:" + path, "path")
                : ("ordinal:" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), "ordinal");
            outputs.Add(new OutputInfo(key, source, i, screens[i].Primary, bounds.Width, bounds.Height,
                bounds.X, bounds.Y,
                AdapterKey: found.AdapterLuid?.ToString("x16"),
                ModelName: found.ModelName,
                EdidSerialHash: found.EdidSerialHash));
        }
        return outputs;
    }
}
