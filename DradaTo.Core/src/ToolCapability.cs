using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradaTo.Core;

/// <summary>
/// Lightweight catalog entry used by an agent to discover which tool to call.
/// This is intentionally descriptive rather than executable.
/// </summary>
public sealed record ToolCapability(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("controls")] IReadOnlyList<ToolControlCapability> Controls,
    [property: JsonPropertyName("actions")] IReadOnlyList<ToolActionCapability> Actions,
    [property: JsonPropertyName("toolScripts")] IReadOnlyList<string> ToolScripts,
    [property: JsonPropertyName("requiresFiles")] bool RequiresFiles,
    [property: JsonPropertyName("supportsMultipleFiles")] bool SupportsMultipleFiles,
    [property: JsonPropertyName("hasDownloadOrExport")] bool HasDownloadOrExport)
{
    /// <summary>
    /// Convenience view of actions whose role is "execute".
    /// </summary>
    public IReadOnlyList<ToolActionCapability> ExecutableActions
        => Actions.Where(action => action.Role == "execute").ToList();
}
