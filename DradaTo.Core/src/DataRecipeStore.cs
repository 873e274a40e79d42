/*
 * Keeps named data recipes as one JSON list in the user's local application data folder, or at
 * StoragePathOverride when set. All reads and sorts the list, and Load and Delete find entries
 * through it. Save and Delete re-read with forWrite before rewriting the whole list through Write,
 * so a damaged file makes them throw instead of being overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DradaTo.Core;

/// <summary>
/// UpdatedAt holds Unix seconds and drives the newest-first order in All.
/// </summary>
internal sealed record SavedDataRecipe(string Id, string Name, string Payload, long UpdatedAt);

internal static class DataRecipeStore
{
    internal static string? StoragePathOverride { get; set; }

    private static string StoragePath => StoragePathOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DradaTo",
        "data-recipes.json");

    /// <summary>
    /// Returns the newest first, with equal timestamps ordered by name ignoring case; a missing
    /// file lists as empty in both modes.
    /// </summary>
    internal static IReadOnlyList<SavedDataRecipe> All(bool forWrite = false)
    {
        try
        {
            if (!File.Exists(StoragePath)) return [];
            // A corrupt or unreadable file lists as empty, but a read before a write throws, so
            // Save and Delete never rewrite the file without the recipes it holds.
            return (JsonSerializer.Deserialize<List<SavedDataRecipe>>(File.ReadAllText(StoragePath)) ?? [])
                .OrderByDescending(item => item.UpdatedAt)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (JsonException) when (!forWrite) { return []; }
        catch (IOException) when (!forWrite) { return []; }
    }

    internal static SavedDataRecipe Save(string name, string payload, string? replace)
    {
        var cleaned = name.Trim();
        if (cleaned.Length == 0) throw new ArgumentException("Enter a recipe name before saving.");
        var recipes = All(forWrite: true).ToList();
        // Names longer than 80 characters are cut to 80, and a stored name is matched in that form.
        var stored = cleaned[..Math.Min(cleaned.Length, 80)];
        // An existing recipe whose Id equals replace keeps that Id; otherwise a recipe with the
        // same stored name, ignoring case, is overwritten; otherwise a new random Id is made.
        // Saving "  Report " when "report" exists reuses that entry's Id and renames it to
        // "Report".
        var id = recipes.FirstOrDefault(item => item.Id == replace)?.Id
            ?? recipes.FirstOrDefault(item => item.Name.Equals(stored, StringComparison.OrdinalIgnoreCase))?.Id
            ?? "recipe-" + Guid.NewGuid().ToString("N");
        // UpdatedAt is Unix seconds, so saves in the same second tie and fall back to name order.
        var saved = new SavedDataRecipe(id, stored, payload, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // Removing the old entry first keeps one record per Id.
        recipes.RemoveAll(item => item.Id == id);
        recipes.Add(saved);
        Write(recipes);
        return saved;
    }

    /// <summary>
    /// Matches by Id or by exact name ignoring case, with no trimming or cutting to 80; with
    /// several matches the newest wins because All is sorted.
    /// </summary>
    internal static SavedDataRecipe Load(string identifier) => All()
        .FirstOrDefault(item => item.Id == identifier || item.Name.Equals(identifier, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("Choose a saved recipe to load.");

    internal static SavedDataRecipe Delete(string identifier)
    {
        // Load reads without forWrite, so an unreadable file surfaces here as no such recipe,
        // while the second read throws instead of writing an empty list.
        var deleted = Load(identifier);
        Write(All(forWrite: true).Where(item => item.Id != deleted.Id).ToList());
        return deleted;
    }

    internal static readonly (string Operation, string Label)[] Operations =
    [
        ("parse-json", "Parse / format JSON"), ("sort-json", "Sort JSON keys"), ("jsonpath", "Extract JSONPath"),
        ("json-to-csv", "JSON → CSV"), ("csv-to-json", "CSV → JSON"), ("json-to-yaml", "JSON → YAML"), ("yaml-to-json", "YAML → JSON"),
        ("base64-encode", "Base64 encode"), ("base64-decode", "Base64 decode"), ("url-encode", "URL encode"), ("url-decode", "URL decode"),
        ("regex-replace", "Regex replace"), ("redact-secrets", "Redact secrets"), ("trim", "Trim outer whitespace"), ("normalize-lines", "Normalize line endings")
    ];

    private static void Write(IReadOnlyList<SavedDataRecipe> recipes)
    {
        var storagePath = StoragePath;
        Directory.CreateDirectory(Path.GetDirectoryName(storagePath)
            ?? throw new IOException("Recipe storage directory is unavailable."));
        // A unique temp file beside the target is written and then moved over it, so the stored
        // file is replaced whole.
        var tempPath = storagePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(recipes), new UTF8Encoding(false));
            File.Move(tempPath, storagePath, overwrite: true);
            // Outside Windows the file is limited to owner read and write.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(storagePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        finally
        {
            // Removes the temp file when writing or moving failed.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }
}
