/*
 * Loads the tool catalog once from the assembly's embedded JSON resource and exposes the tools and
 * their distinct categories.
 */
using System.Reflection;
using System.Text.Json;

namespace DradaTo.Core;

public static class CatalogService
{
    /// <summary>
    /// Load runs on the first read of Tools, and the resulting list is then shared by every caller.
    /// </summary>
    static readonly Lazy<IReadOnlyList<ToolDefinition>> LazyTools = new(Load);
    public static IReadOnlyList<ToolDefinition> Tools => LazyTools.Value;
    /// <summary>
    /// Rebuilt on every read.
    /// </summary>
    public static IReadOnlyList<string> Categories => Tools.Select(item => item.Category).Distinct().ToList();

    static IReadOnlyList<ToolDefinition> Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single needs exactly one resource name ending in catalog.json; if there are none or
        // several, it throws.
        var name = assembly.GetManifestResourceNames().Single(value => value.EndsWith("catalog.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Catalog resource missing.");
        return JsonSerializer.Deserialize<List<ToolDefinition>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("Catalog resource is invalid.");
    }
}
