namespace Obsaria.Signage.Cloud.ClientCore;

using System.Collections.Generic;
using Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Zone details the orchestrator needs at render time: geometry, stacking
/// order, name, content kind and how to fit its content.
/// </summary>
public sealed record ZonePlan(
    string Id,
    int XPx,
    int YPx,
    int WPx,
    int HPx,
    int Z,
    string Name,
    string ContentKind,
    string Fit);

/// <summary>
/// Group capability block: the group id, output mode, the logical
/// composition canvas, the geometry hash and the sync mode.
/// </summary>
public sealed record GroupPlan(
    string GroupId,
    string OutputMode,
    CanvasSize Canvas,
    string GeometryHash,
    string SyncMode);

/// <summary>
/// One output's rendering: its screen, viewport and rotation, the layout
/// and campaign it plays, mute state, the layout canvas and its zones.
/// </summary>
public sealed record RenderPlan(
    string OutputKey,
    string ScreenId,
    Viewport Viewport,
    int RotationDeg,
    string LayoutId,
    string CampaignId,
    bool Mute,
    CanvasSize LayoutCanvas,
    IReadOnlyList<ZonePlan> Zones);

/// <summary>
/// The render plans kept for rendering, together with the outputs unknown
/// to the plan and the outputs that fall off the canvas.
/// </summary>
public sealed record PlanIntersection(
    IReadOnlyList<RenderPlan> Kept,
    IReadOnlyList<string> UnknownOutputs,
    IReadOnlyList<string> OffCanvasOutputs);
