namespace Obsaria.Signage.Cloud.ClientCore.Rendering;

using System.Text.Json.Nodes;

/// <summary>A selected test-pattern output joined with its current inventory entry --
/// the pair the renderer draws on.</summary>
public sealed record TestPatternRender(TestPatternOutput Output, OutputInfo Info);

/// <summary>Which of a test-pattern spec's outputs draw, and which are refused -- the pure core
/// of the renderer, split out so it can be verified without a display. The spec's outputs are
/// joined against the inventory by output key: a spec names the output, the inventory holds
/// its details. An output missing from the inventory is refused, never guessed.</summary>
public sealed record TestPatternResult(
    IReadOnlyList<TestPatternRender> Rendered,
    IReadOnlyList<string> RefusedKeys
)
{
    /// <summary>Whether anything drew. False is the whole refusal: every selected output was
    /// absent, so there is no frame and the operator is not shown a screen that looks deliberate.</summary>
    public bool AnyRendered => Rendered.Count > 0;

    /// <summary>The absence reason recorded for a selected output that is not in the inventory,
    /// and for the result as a whole when nothing drew.</summary>
    public const string OutputAbsentReason = "output_absent";

    /// <summary>The result as JSON: the keys of the outputs that drew under <c>rendered</c>, each
    /// refused key with its reason under <c>refused</c>, and a top-level <c>reason</c> when
    /// nothing drew at all.</summary>
    public JsonObject ToJson()
    {
        var json = new JsonObject();
        // An empty spec lands here too: nothing selected means nothing drew, so the whole-result
        // reason is set even though refused stays empty.
        if (!AnyRendered)
        {
            json["reason"] = OutputAbsentReason;
        }

        var rendered = new JsonArray();
        foreach (var render in Rendered)
        {
            // Only the key is emitted; the inventory details joined in For are not part of the
            // JSON.
            rendered.Add(render.Output.OutputKey);
        }

        var refused = new JsonArray();
        foreach (var key in RefusedKeys)
        {
            // Every refusal carries the same reason, since absence from the inventory is the only
            // way For refuses an output.
            refused.Add(
                new JsonObject { ["output_key"] = key, ["reason"] = OutputAbsentReason }
            );
        }

        json["rendered"] = rendered;
        json["refused"] = refused;
        return json;
    }

    /// <summary>Join a spec against the inventory by output key. When the inventory holds two
    /// entries under one key, the later one wins. Effects: none.
    /// Everything in the spec lands in exactly one of the two lists.</summary>
    public static TestPatternResult For(TestPatternSpec spec, IReadOnlyList<OutputInfo> inventory)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(inventory);

        // Ordinal comparison: keys differing only in case are different outputs and do not join.
        var byKey = new Dictionary<string, OutputInfo>(StringComparer.Ordinal);
        foreach (var output in inventory)
        {
            // Indexer assignment rather than Add, so a duplicate inventory key overwrites instead
            // of throwing; the later entry wins.
            byKey[output.OutputKey] = output;
        }

        var rendered = new List<TestPatternRender>();
        var refused = new List<string>();
        // Spec order is kept in both lists, and a key the spec names twice appears twice in
        // whichever list it lands in.
        foreach (var wanted in spec.Outputs)
        {
            if (byKey.TryGetValue(wanted.OutputKey, out var present))
            {
                rendered.Add(new TestPatternRender(wanted, present));
            }
            else
            {
                refused.Add(wanted.OutputKey);
            }
        }

        return new TestPatternResult(rendered, refused);
    }
}
