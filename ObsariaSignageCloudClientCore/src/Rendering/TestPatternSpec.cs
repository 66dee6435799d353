using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore.Rendering;

/// <summary>One output an <c>output_test_pattern</c> command names, with the code and label to show.</summary>
public sealed record TestPatternOutput(string OutputKey, string Code, string Label);

/// <summary>The <c>output_test_pattern</c> command's args: the outputs and how long the pattern stays.</summary>
public sealed record TestPatternSpec(IReadOnlyList<TestPatternOutput> Outputs, int DurationSeconds)
{
    /// <summary>Reads <c>{"duration_s","outputs":[{"output_key","code","label"}]}</c>; throws
    /// <see cref="ProtocolException"/> on a missing member.</summary>
    public static TestPatternSpec Parse(JsonObject args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var outputs = (args["outputs"] as JsonArray ?? throw new ProtocolException("missing_field:outputs"))
            .Select(n => n as JsonObject ?? throw new ProtocolException("missing_field:outputs"))
            .Select(o => new TestPatternOutput(TrustAnchor.Str(o, "output_key"), TrustAnchor.Str(o, "code"), TrustAnchor.Str(o, "label")))
            .ToList();
        return new TestPatternSpec(outputs, (int)StrictJson.Int64(args, "duration_s"));
    }
}
