/*
 * Loads every manifest resource whose name starts with "schema/" into a static name-to-schema map
 * the first time the class is used, then checks documents against those schemas by name.
 * ParseAndValidate runs StrictJson's object parse first and then Validate, so malformed JSON,
 * unknown schema names and schema failures all surface as ProtocolException.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// The embedded JSON Schemas, keyed by resource name minus the <c>schema/</c> prefix and the
/// <c>.schema.json</c> suffix. Loaded once from the assembly's manifest resources.</summary>
public static class SchemaRegistry
{
    /// <summary>
    /// If LoadAll throws, first use of the class raises TypeInitializationException, and the class
    /// stays unusable for the process.
    /// </summary>
    private static readonly Dictionary<string, JsonSchema> Cache = LoadAll();

    public static IReadOnlyCollection<string> Names => Cache.Keys;

    private static Dictionary<string, JsonSchema> LoadAll()
    {
        var schemas = new Dictionary<string, JsonSchema>(StringComparer.Ordinal);
        var asm = typeof(SchemaRegistry).Assembly;
        foreach (var resource in asm.GetManifestResourceNames())
        {
            if (!resource.StartsWith("schema/", StringComparison.Ordinal)) continue;
            using var stream = asm.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            // Example: "schema/envelope.schema.json" becomes "envelope"; Replace removes the
            // suffix wherever it occurs.
            var name = resource["schema/".Length..].Replace(".schema.json", string.Empty);
            schemas[name] = JsonSchema.FromText(reader.ReadToEnd());
        }
        if (schemas.Count == 0)
            throw new InvalidOperationException("no embedded schemas; check the csproj EmbeddedResource glob");
        return schemas;
    }

    public static JsonSchema Get(string name) =>
        Cache.TryGetValue(name, out var schema) ? schema : throw new ProtocolException("unknown_schema");

    /// <summary>
    /// Flag output gives only pass or fail, with no error details.
    /// </summary>
    public static bool IsValid(string name, JsonNode document) =>
        Get(name).Evaluate(
            JsonSerializer.SerializeToElement(document),
            new EvaluationOptions { OutputFormat = OutputFormat.Flag }).IsValid;

    public static void Validate(string name, JsonNode document)
    {
        if (!IsValid(name, document)) throw new ProtocolException("schema_invalid:" + name);
    }

    /// <summary>Strict-parse bytes and validate against a named schema; throws ProtocolException.</summary>
    public static JsonObject ParseAndValidate(ReadOnlySpan<byte> utf8, string schemaName, int maxBytes)
    {
        var obj = StrictJson.ParseObject(utf8, maxBytes);
        Validate(schemaName, obj);
        return obj;
    }
}
