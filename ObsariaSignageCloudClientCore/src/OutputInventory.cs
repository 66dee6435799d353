namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>
/// One output (monitor) as a client describes it to the hub's output-inventory
/// vocabulary on the `hello`, `inventory_update`, and `health.report` wire
/// messages.
/// </summary>
/// <param name="OutputKey">
/// Stable identity — the strongest available, in order: EDID material
/// (<c>"edid:" + EdidSerialHash</c>), panel serial, then the platform's native
/// identity; <paramref name="KeySource"/> records which held.
/// </param>
/// <param name="KeySource">The <c>output_key_source</c> ladder value: <c>"edid"</c>, <c>"serial"</c>, <c>"path"</c>, or <c>"ordinal"</c>.</param>
/// <param name="OsIndex">The enumeration position, for display order only — never identity.</param>
/// <param name="IsPrimary">Whether this is the inventory's primary output (at most one per inventory).</param>
/// <param name="WidthPx"><c>width_px</c>, ≥ 320.</param>
/// <param name="HeightPx"><c>height_px</c>, ≥ 240.</param>
/// <param name="Vx">Virtual-desktop position x.</param>
/// <param name="Vy">Virtual-desktop position y.</param>
/// <param name="RefreshMhz">Composition cadence in millihertz; <c>null</c> when the platform does not report one.</param>
/// <param name="RotationDeg">0/90/180/270 orientation applied to the resolution.</param>
/// <param name="AdapterKey">Optional GPU/LUID grouping hint.</param>
/// <param name="ActiveWMm">Optional EDID physical width, mm.</param>
/// <param name="ActiveHMm">Optional EDID physical height, mm.</param>
/// <param name="ModelName">Optional EDID model name.</param>
/// <param name="EdidSerialHash">
/// Optional lower-case hex digest of the EDID's serial block only — never raw
/// EDID bytes or a full EDID hash.
/// </param>
/// <param name="RotationUnsupported">Whether a non-zero rotation was requested but could not be applied.</param>
public sealed record OutputInfo(
    string OutputKey,
    string KeySource,
    int OsIndex,
    bool IsPrimary,
    int WidthPx,
    int HeightPx,
    int Vx = 0,
    int Vy = 0,
    int? RefreshMhz = null,
    int RotationDeg = 0,
    string? AdapterKey = null,
    int? ActiveWMm = null,
    int? ActiveHMm = null,
    string? ModelName = null,
    string? EdidSerialHash = null,
    bool RotationUnsupported = false);

/// <summary>
/// A one-output fixed inventory — for hosts no OS geometry provider is wired for
/// and for tests. It reports a single primary output with the identity ladder
/// value <c>ordinal</c>, <c>OutputKey</c> <c>"ordinal:0"</c>, <c>vx</c>/<c>vy</c> 0,
/// a null <c>refresh_mhz</c> and <c>"rotation_deg": 0</c>.
/// </summary>
public sealed class SingleOutputInventory : IOutputInventory
{
    /// <summary>
    /// This one record is built once in the constructor and handed out on every Enumerate call, so
    /// the reported inventory and its digest never change for the life of the instance.
    /// </summary>
    private readonly OutputInfo _only;

    /// <param name="widthPx">The output's reported resolution width.</param>
    /// <param name="heightPx">The output's reported resolution height.</param>
    public SingleOutputInventory(int widthPx = 1920, int heightPx = 1080)
    {
        // Clamping here would hide a caller's initialisation mistake.
        ArgumentOutOfRangeException.ThrowIfLessThan(widthPx, 320);
        // The bounds match the OutputInfo minimums of 320 by 240. For example, 319 by 1080 throws
        // ArgumentOutOfRangeException, while 320 by 240 is accepted.
        ArgumentOutOfRangeException.ThrowIfLessThan(heightPx, 240);
        // Only key, source, index, primary flag and size are given. Vx, Vy and RotationDeg default
        // to 0 and RefreshMhz to null, which gives the fixed shape the class summary describes.
        _only = new OutputInfo(
            OutputKey: "ordinal:0",
            KeySource: "ordinal",
            OsIndex: 0,
            IsPrimary: true,
            WidthPx: widthPx,
            HeightPx: heightPx);
    }

    /// <inheritdoc />
    public IReadOnlyList<OutputInfo> Enumerate() => [_only];
}

/// <summary>
/// One output's playback state as a client reports it to the hub on a
/// <c>health.report</c> <c>outputs[]</c> entry.
/// </summary>
/// <param name="OutputKey">The output key for the reported output.</param>
/// <param name="State">
/// The ladder value: <c>"loading"</c>, <c>"ready"</c>, <c>"playing"</c>,
/// <c>"paused"</c>, <c>"preempted"</c>, <c>"recovering"</c>, or
/// <c>"suspended"</c>.
/// </param>
/// <param name="Playing">Optional: whether the campaign is actually playing pixels on this output.</param>
/// <param name="CampaignId"><c>cmp_…</c>; omitted (null) while <c>loading</c>.</param>
public sealed record OutputStateReport(
    string OutputKey,
    string State,
    bool? Playing = null,
    string? CampaignId = null);

/// <summary>
/// Pure helpers on output inventories — the canonical digest and the JSON shapes
/// the <c>inventory_update</c>, <c>capabilities</c>, and <c>health.report</c>
/// outputs extensions carry.
/// </summary>
public static class OutputReports
{
    /// <summary>
    /// The additive extension names this client library reports as handled.
    /// </summary>
    public const string MultiOutput = "multi_output";

    /// <summary><c>output_test_pattern</c> — the per-output identify overlay.</summary>
    public const string TestPattern = "output_test_pattern";

    /// <summary><c>spanned_canvas</c> — the client composing the logical canvas.</summary>
    public const string SpannedCanvas = "spanned_canvas";

    /// <summary>
    /// The capability tokens this client handles: always <c>multi_output</c>
    /// and <c>output_test_pattern</c>; <c>spanned_canvas</c> only when the
    /// canvas can be transformed.
    /// </summary>
    /// <param name="canTransformCanvas">
    /// Whether the client can transform the spanned canvas.
    /// </param>
    public static IReadOnlyList<string> Capabilities(bool canTransformCanvas) =>
        canTransformCanvas ? [MultiOutput, TestPattern, SpannedCanvas] : [MultiOutput, TestPattern];

    /// <summary>
    /// The inventory body as a JSON array — entries in ascending
    /// (<see cref="OutputInfo.OsIndex"/>, <see cref="OutputInfo.OutputKey"/>)
    /// order with ordinal key comparison — with absent optionals omitted, the
    /// array shape <see cref="Digest"/> hashes.
    /// </summary>
    public static System.Text.Json.Nodes.JsonArray ToJsonArray(IReadOnlyList<OutputInfo> outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        var array = new System.Text.Json.Nodes.JsonArray();
        // Ordering happens here rather than trusting the caller, so the same set of outputs yields
        // the same array and the same digest whatever order the platform enumerated them in. The
        // ordinal tiebreak on OutputKey keeps two outputs that share an OsIndex in a fixed,
        // culture-independent order.
        foreach (var info in outputs
                     .OrderBy(o => o.OsIndex)
                     .ThenBy(o => o.OutputKey, StringComparer.Ordinal))
        {
            var entry = new System.Text.Json.Nodes.JsonObject
            {
                ["output_key"] = info.OutputKey,
                ["key_source"] = info.KeySource,
                ["os_index"] = info.OsIndex,
                ["is_primary"] = info.IsPrimary,
                ["width_px"] = info.WidthPx,
                ["height_px"] = info.HeightPx,
                ["vx"] = info.Vx,
                ["vy"] = info.Vy,
                ["rotation_deg"] = info.RotationDeg,
            };
            // Each optional key is added only when it has a value, so absent data stays out of the
            // array entirely. Writing a JSON null instead would change the hashed bytes and make
            // the digest differ from one that leaves the key out.
            if (info.RefreshMhz is { } refresh)
            {
                entry["refresh_mhz"] = refresh;
            }

            if (info.AdapterKey is { } adapter)
            {
                entry["adapter_key"] = adapter;
            }

            if (info.ActiveWMm is { } widthMm)
            {
                entry["active_w_mm"] = widthMm;
            }

            if (info.ActiveHMm is { } heightMm)
            {
                entry["active_h_mm"] = heightMm;
            }

            if (info.ModelName is { } model)
            {
                entry["model_name"] = model;
            }

            if (info.EdidSerialHash is { } edidSerialHash)
            {
                entry["edid_serial_hash"] = edidSerialHash;
            }

            // Only true is written. A false value is left out like the other optionals, so
            // inventories without rotation trouble hash the same as before the flag existed.
            if (info.RotationUnsupported)
            {
                entry["rotation_unsupported"] = true;
            }

            array.Add(entry);
        }

        return array;
    }

    /// <summary>
    /// The lower-case hex sha256 hash the client reports as
    /// <c>capabilities.inventory_hash</c>, taken over the canonicalized
    /// inventory array <see cref="ToJsonArray"/> builds.
    /// </summary>
    public static string Digest(IReadOnlyList<OutputInfo> outputs) =>
        Protocol.Jcs.Sha256Hex(ToJsonArray(outputs));

    /// <summary>
    /// The <c>states</c> array an <c>outputs[]</c> <c>health.report</c> entry
    /// carries, optional keys omitted. A pure transform — the host assembles
    /// the list from its playback state.
    /// </summary>
    public static System.Text.Json.Nodes.JsonArray StatesToJsonArray(IReadOnlyList<OutputStateReport> states)
    {
        ArgumentNullException.ThrowIfNull(states);
        var array = new System.Text.Json.Nodes.JsonArray();
        // Entries keep the caller's order and are not sorted or deduplicated. A key reported twice
        // appears twice.
        foreach (var report in states)
        {
            var entry = new System.Text.Json.Nodes.JsonObject
            {
                ["output_key"] = report.OutputKey,
                ["state"] = report.State,
            };
            // Playing and CampaignId are written only when set. A null CampaignId while loading
            // leaves campaign_id out instead of sending null.
            if (report.Playing is { } playing)
            {
                entry["playing"] = playing;
            }

            if (report.CampaignId is { } campaignId)
            {
                entry["campaign_id"] = campaignId;
            }

            array.Add(entry);
        }

        return array;
    }

    /// <summary>
    /// The inventory's primary output, or the first output when none is
    /// marked primary.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The inventory is empty.
    /// </exception>
    public static OutputInfo Primary(IReadOnlyList<OutputInfo> outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        // An empty inventory throws rather than returning a default output, since there is no
        // output key to fall back on.
        return outputs.Count switch
        {
            0 => throw new InvalidOperationException("the inventory reported no outputs"),
            _ => outputs.FirstOrDefault(o => o.IsPrimary) ?? outputs[0],
        };
    }
}
