using System.Collections.Immutable;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore;

/// <summary>Parses the /api/player/schedule body at the version the server declared, gated by the
///     player's allow-list — data structures only, no platform rendering. A body that is not 1.1 yields
///     no render plans. Zone coordinates resolve against the layout's canvas when the server sends one,
///     otherwise against the output's viewport.</summary>
public static class ScheduleDocument
{
    public const string Minor11 = "1.1";

    /// <summary>body: the /api/player/schedule envelope; allowedMinors: the pinned set.
    /// Throws ProtocolException("unknown_schedule_minor") when the declared version is not allowed.</summary>
    public static ParsedSchedule Parse(JsonObject body, ISet<string> allowedMinors)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(allowedMinors);

        // The declared schedule version; never sniffed from the body's shape.
        string minor = MessageLimits.DeclaredSchemaVersion(body);
        // The allow-list check comes first, so a version that is not pinned throws even when it is
        // 1.1.
        if (!allowedMinors.Contains(minor))
        {
            throw new ProtocolException("unknown_schedule_minor");
        }
        // Only 1.1 produces plans; any other allowed version returns an empty plan list with no
        // publish_id or group, so callers can still tell which version was declared.
        if (!string.Equals(minor, Minor11, StringComparison.Ordinal))
        {
            return new ParsedSchedule(minor, null, null, Array.Empty<RenderPlan>()); // v1.0 path
        }

        GroupPlan? group = null;
        if (body["group"] is JsonObject go)
        {
            // A group object missing group_id, output_mode, canvas or geometry_hash fails here on
            // the cast; sync.mode is the only optional member.
            group = new GroupPlan((string)go["group_id"]!, (string)go["output_mode"]!,
                ReadCanvas((JsonObject)go["canvas"]!), (string)go["geometry_hash"]!,
                (string?)(go["sync"] as JsonObject)?["mode"]);
        }

        // Layout definitions live only for this parse — plans snapshot their zones.
        var layouts = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        if (body["layouts"] is JsonArray la)
        {
            foreach (var n in la)
            {
                // Duplicate layout ids overwrite silently, so the last definition in the array
                // wins.
                layouts[(string)n!["id"]!] = (JsonObject)n!;
            }
        }

        var plans = new List<RenderPlan>();
        if (body["outputs"] is JsonArray oa)
        {
            foreach (var n in oa)
            {
                var output = (JsonObject)n!;
                var vp = ReadViewport((JsonObject)output["viewport"]!);
                string? layoutId = (string?)output["layout_id"];
                // An unknown layout_id is not an error: the plan keeps the id but gets no canvas
                // and no zones.
                JsonObject? layout = layoutId is not null && layouts.TryGetValue(layoutId, out var l) ? l : null;
                // Zone coordinates resolve against the LAYOUT's canvas.
                CanvasSize? layoutCanvas = layout?["canvas"] is JsonObject canvas ? ReadCanvas(canvas) : null;
                // rotation_deg defaults to 0, and mute is true only when the server sends a
                // literal true; null or absent means unmuted.
                plans.Add(new RenderPlan(
                    (string)output["output_key"]!, (string)output["screen_id"]!, vp,
                    OptInt(output, "rotation_deg") ?? 0, layoutId,
                    (string?)output["campaign_id"], (bool?)output["mute"] == true, layoutCanvas,
                    ReadZones(layout, layoutCanvas, vp)));
            }
        }
        return new ParsedSchedule(minor, (string?)body["publish_id"], group, plans);
    }

    /// <summary>Drops every plan whose output_key is absent from the present-output inventory and sets
    /// aside plans whose viewport does not fit the group canvas. Plans the server omitted are NOT this
    /// step's concern.</summary>
    public static PlanIntersection IntersectWithInventory(ParsedSchedule parsed, ISet<string> presentOutputKeys)
    {
        ArgumentNullException.ThrowIfNull(parsed);
        ArgumentNullException.ThrowIfNull(presentOutputKeys);
        var matched = new List<RenderPlan>();
        var absent = new List<string>();
        var unfit = new List<string>();
        // With no group, or a group without a canvas, every present plan matches regardless of its
        // viewport.
        CanvasSize? canvas = parsed.Group?.Canvas;
        foreach (var plan in parsed.RenderPlans)
        {
            // Absence is checked before fit, so a plan for a missing output is reported only as
            // absent, never also as unfit.
            if (!presentOutputKeys.Contains(plan.OutputKey))
            {
                absent.Add(plan.OutputKey);
            }
            // Any out-of-canvas viewport (partial or full) is rejected here.
            else if (canvas is not null && !FitsCanvas(plan.Viewport, canvas))
            {
                unfit.Add(plan.OutputKey);
            }
            else
            {
                matched.Add(plan);
            }
        }
        return new PlanIntersection(matched, absent, unfit);
    }

    /// <summary>A viewport fits only if it's non-negative, non-empty AND entirely inside the canvas.</summary>
    private static bool FitsCanvas(Viewport viewport, CanvasSize canvas) =>
        viewport.XPx >= 0 && viewport.YPx >= 0
        && viewport.WPx > 0 && viewport.HPx > 0
        && viewport.XPx + viewport.WPx <= canvas.WPx
        && viewport.YPx + viewport.HPx <= canvas.HPx;

    private static IReadOnlyList<ZonePlan> ReadZones(JsonObject? layout, CanvasSize? layoutCanvas, Viewport viewport)
    {
        if (layout?["zones"] is not JsonArray za)
        {
            return Array.Empty<ZonePlan>();
        }
        // The reference size comes from the layout canvas when there is one, else from the
        // viewport; it is width for x and w, height for y and h.
        int w = layoutCanvas?.WPx ?? viewport.WPx, h = layoutCanvas?.HPx ?? viewport.HPx;
        var zones = new List<ZonePlan>();
        foreach (var n in za)
        {
            var z = (JsonObject)n!;
            zones.Add(new ZonePlan((string)z["id"]!, Px(z, "x_px", "x_bp", w), Px(z, "y_px", "y_bp", h),
                Px(z, "w_px", "w_bp", w), Px(z, "h_px", "h_bp", h), (int)StrictJson.Int64(z, "z"),
                (string?)z["name"], (string?)z["content_kind"] ?? "image",
                (string?)z["fit"] ?? "contain"));
        }
        // OrderBy is stable, so zones with equal z keep the order the server sent them in.
        return zones.OrderBy(z => z.Z).ToList();
    }

    /// <summary>Absolute pixels when given, else basis points scaled against the reference size.</summary>
    private static int Px(JsonObject zone, string pxKey, string bpKey, int reference) =>
        OptInt(zone, pxKey) is { } px ? px : (int)(StrictJson.Int64(zone, bpKey) * reference / 10000L);

    private static CanvasSize ReadCanvas(JsonObject canvas) =>
        new((int)StrictJson.Int64(canvas, "w_px"), (int)StrictJson.Int64(canvas, "h_px"));

    private static Viewport ReadViewport(JsonObject viewport) => new(
        (int)StrictJson.Int64(viewport, "x_px"), (int)StrictJson.Int64(viewport, "y_px"),
        (int)StrictJson.Int64(viewport, "w_px"), (int)StrictJson.Int64(viewport, "h_px"));

    /// <summary>
    /// Only a JsonValue counts as present; an absent key or a JSON null yields null, and the caller
    /// substitutes its default.
    /// </summary>
    private static int? OptInt(JsonObject obj, string key) =>
        obj[key] is JsonValue v ? (int)StrictJson.Int64(v) : null;
}
