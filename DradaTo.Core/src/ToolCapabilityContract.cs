/*
 * Loads the tool capability table once, on first use, from an embedded JSON resource whose name
 * ends in tool-contract.json, and exposes it as a read-only dictionary keyed by slug. Loading
 * checks the schema version, the declared and actual tool counts and slug uniqueness, and throws
 * InvalidOperationException on any mismatch. For raises the same exception type for a slug that is
 * not in the table. ToolActionCapability binds its four properties to lowercase JSON names.
 */
using System.Reflection;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace DradaTo.Core;

public sealed record ToolActionCapability(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label,
    [property: System.Text.Json.Serialization.JsonPropertyName("handler")] string Handler,
    [property: System.Text.Json.Serialization.JsonPropertyName("role")] string Role);

public static class ToolCapabilityContract
{
    /// <summary>
    /// Lazy with its default thread-safety runs Load at most once; if Load throws, that exception
    /// is cached and rethrown on every later read of Tools.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, ToolCapability>> LazyTools = new(Load);
    public static IReadOnlyDictionary<string, ToolCapability> Tools => LazyTools.Value;

    public static ToolCapability For(string slug) =>
        Tools.TryGetValue(slug, out var tool)
            ? tool
            : throw new InvalidOperationException($"Missing native capability contract for {slug}.");

    private static IReadOnlyDictionary<string, ToolCapability> Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws if no resource name, or more than one, ends with this suffix.
        var resourceName = assembly.GetManifestResourceNames().Single(name => name.EndsWith("tool-contract.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Tool capability resource missing.");
        var envelope = JsonSerializer.Deserialize<ToolCapabilityEnvelope>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Tool capability resource is invalid.");
        // Both the declared count and the actual list must equal 72, so adding or removing a tool
        // means updating this number too.
        if (envelope.SchemaVersion != 1 || envelope.ToolCount != 72 || envelope.Tools.Count != 72)
            throw new InvalidOperationException("Tool capability resource has the wrong schema or tool count.");
        // Slugs are compared ordinally, so slugs that differ only in case become separate keys.
        var tools = envelope.Tools.ToDictionary(item => item.Slug, StringComparer.Ordinal);
        if (tools.Count != envelope.ToolCount) throw new InvalidOperationException("Tool capability resource contains duplicate slugs.");
        return tools;
    }
}
