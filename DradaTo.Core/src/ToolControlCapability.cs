/*
 * Defines the JSON-serializable records for a tool catalog: one input control of a tool, the
 * options a select control offers, and the versioned envelope that carries the list of tools with
 * a count. Each property is written under a fixed camelCase JSON key set by JsonPropertyName, so
 * renaming a C# property does not change the JSON.
 */
using System.Text.Json.Serialization;

namespace DradaTo.Core;

/// <summary>
/// One input control of a tool. Kind is its only non-nullable value, and Min, Max and Step are kept
/// as strings, so nothing here parses them as numbers. Options is null unless it is passed in.
/// </summary>
public sealed record ToolControlCapability(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("placeholder")] string? Placeholder,
    [property: JsonPropertyName("accept")] string? Accept,
    [property: JsonPropertyName("multiple")] bool? Multiple,
    [property: JsonPropertyName("required")] bool? Required,
    [property: JsonPropertyName("default")] string? Default,
    [property: JsonPropertyName("min")] string? Min = null,
    [property: JsonPropertyName("max")] string? Max = null,
    [property: JsonPropertyName("step")] string? Step = null,
    [property: JsonPropertyName("options")] IReadOnlyList<ToolSelectOptionCapability>? Options = null);

/// <summary>
/// One option in a select/dropdown control.
/// </summary>
public sealed record ToolSelectOptionCapability(
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("label")] string Label);

/// <summary>
/// Versioned envelope that wraps the tool catalog.
/// </summary>
public sealed record ToolCapabilityEnvelope(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("toolCount")] int ToolCount,
    [property: JsonPropertyName("tools")] IReadOnlyList<ToolCapability> Tools);
