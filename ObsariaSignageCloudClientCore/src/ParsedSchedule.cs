namespace Obsaria.Signage.Cloud.ClientCore;

using System.Collections.Generic;

/// <summary>
/// The parsed playing schedule: its minor token, publish id, the group
/// context and the per-output render plans.
/// </summary>
public sealed record ParsedSchedule(
    string Minor,
    string PublishId,
    GroupPlan Group,
    IReadOnlyList<RenderPlan> RenderPlans
);
