/*
 * Holds the data types shared across a tool catalogue: a tool's identity with derived search text
 * and subtitle, the output pair a tool returns, the option bag a tool run reads, and a JSON-mapped
 * workspace profile with favorites, groups, recent items, links and settings. ToolOptions reads
 * typed values out of string control entries and falls back to defaults when a key is absent or
 * unparsable. Session persistence sits behind an async interface that stores a cookie header
 * string.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml.XPath;

namespace DradaTo.Core;

public sealed record ToolDefinition(string Slug, string Title, string Category)
{
    /// <summary>
    /// The text is rebuilt on every read; for example, Title "JSON Formatter", Category "JSON
    /// Tools" and Slug "json-formatter" give "json formatter json tools json-formatter".
    /// </summary>
    public string SearchText { get => $"{Title} {Category} {Slug}".ToLowerInvariant(); }
    /// <summary>
    /// The subtitle is looked up from Category on each access, so changing the category text
    /// changes it.
    /// </summary>
    public string Subtitle { get => ToolCopy.Subtitle(this); }
}

public sealed record ToolResult(string Output, string Summary);

public sealed class ToolOptions
{
    public int Mode { get; set; }
    public string Dialect { get; set; } = "";
    public double Number { get; set; } = 16;
    public double SecondaryNumber { get; set; } = 10;
    public bool FlagA { get; set; } = true;
    public bool FlagB { get; set; } = true;
    public bool FlagC { get; set; } = true;
    public bool FlagD { get; set; }
    public bool FlagE { get; set; }
    public string ActionId { get; set; } = "";
    public string ActionLabel { get; set; } = "";
    /// <summary>
    /// Ordinal comparers make all control ids in these three maps case-sensitive.
    /// </summary>
    public Dictionary<string, string> ControlValues { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> CheckedControls { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<NativeInputFile>> Files { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Only a missing id yields the fallback, so a stored empty string comes back as empty.
    /// </summary>
    public string Value(string id, string fallback = "") => ControlValues.TryGetValue(id, out var value) ? value : fallback;
    /// <summary>
    /// Invariant culture means "1.5" reads as 1.5 under any locale, while "1,5" fails to parse and
    /// returns the fallback.
    /// </summary>
    public double NumberValue(string id, double fallback) => double.TryParse(Value(id), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    /// <summary>
    /// A ControlValues entry decides on its own: "true" in any case, or exactly "1", "yes" or "on",
    /// is checked, and any other text is unchecked even if CheckedControls holds the id. Only when
    /// the id is absent do CheckedControls or the fallback count.
    /// </summary>
    public bool IsChecked(string id, bool fallback = false) => ControlValues.TryGetValue(id, out var value)
        ? value.Equals("true", StringComparison.OrdinalIgnoreCase) || value is "1" or "yes" or "on"
        : CheckedControls.Contains(id) || fallback;
}

public sealed record NativeInputFile(string Name, byte[] Data, string? ContentType = null);

public sealed class WorkspaceProfileData
{
    /// <summary>
    /// A JSON profile without a "version" property keeps the default of 2.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; } = 2;
    [JsonPropertyName("favorites")] public List<string> Favorites { get; set; } = [];
    [JsonPropertyName("groups")] public List<WorkspaceGroup> Groups { get; set; } = [];
    [JsonPropertyName("recent")] public List<string> Recent { get; set; } = [];
    [JsonPropertyName("customLinks")] public List<WorkspaceLink> CustomLinks { get; set; } = [];
    [JsonPropertyName("settings")] public WorkspaceSettings Settings { get; set; } = new();
    [JsonPropertyName("home")] public WorkspaceHomeSettings Home { get; set; } = new();

    public static WorkspaceProfileData Empty() => new();
}

public sealed class WorkspaceGroup
{
    /// <summary>
    /// Each new group gets a fresh 32-character hex id with no hyphens, which a deserialized "id"
    /// value then replaces.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("name")] public string Name { get; set; } = "Tools";
    [JsonPropertyName("tools")] public List<string> Tools { get; set; } = [];
    [JsonPropertyName("showOnHome")] public bool ShowOnHome { get; set; } = true;
}

public sealed class WorkspaceSettings
{
    [JsonPropertyName("theme")] public string Theme { get; set; } = "light";
    [JsonPropertyName("locale")] public string Locale { get; set; } = "en";
    [JsonPropertyName("syncRecent")] public bool SyncRecent { get; set; } = true;
}

public static class ToolCopy
{
    /// <summary>
    /// Categories match by exact, case-sensitive text, and any other category gets the generic
    /// line.
    /// </summary>
    public static string Subtitle(ToolDefinition tool) => tool.Category switch
    {
        "JSON Tools" => "Inspect and transform structured data locally.",
        "Files & Media" => "Process local files without uploading them.",
        "Format & Convert" => "Format, validate or convert source text.",
        "Encoding & Crypto" => "Encode, decode and inspect cryptographic data.",
        "API & Security" => "Audit API payloads and security configuration.",
        "Text & Numbers" => "Transform text and calculate numeric values.",
        "Network" => "Inspect addresses, headers and network data.",
        "Web Ops" => "Validate deployment and web operations configuration.",
        "Calculators" => "Calculate and convert values locally.",
        "Reference" => "Search an offline developer reference.",
        "AI Developer" => "Inspect AI development data locally.",
        _ => "Run this utility locally in DradaTo."
    };
}

public sealed class WorkspaceLink
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class WorkspaceHomeSettings
{
}

/// <summary>
/// The session is kept as a single cookie header string.
/// </summary>
public interface ISessionVault
{
    Task<string> LoadAsync();
    Task SaveAsync(string cookieHeader);
    Task ClearAsync();
}
