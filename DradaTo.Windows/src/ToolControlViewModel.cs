/*
 * Wraps one capability-described control for binding: the constructor derives key, label and
 * starting value, and the Kind flags pick the editor the view shows. Value is the one text read
 * back, and IsChecked, SetFiles, SetValue and ReplaceOptions all go through its setter, keeping
 * checkbox state and value in step. Actions get a label and a glyph.
 */
using System.Collections.ObjectModel;
using DradaTo.Core;
namespace DradaTo.Windows;

public sealed class ToolControlViewModel : ObservableObject
{
    private string _value;
    private bool _isChecked;

    public ToolControlViewModel(ToolControlCapability capability)
    {
        Capability = capability;
        // Key falls back from id to name to kind plus label or placeholder, e.g. kind "text" with
        // only placeholder "email" gives "text-email", labelled "Email".
        Key = capability.Id ?? capability.Name ?? $"{capability.Kind}-{capability.Label ?? capability.Placeholder ?? "control"}";
        Label = capability.Label ?? Humanize(Key, capability.Id is null && capability.Name is null);
        // Default wins, else the first option's value, else empty; a first option with a null
        // value also yields empty.
        _value = capability.Default ?? capability.Options?.FirstOrDefault()?.Value ?? "";
        _isChecked = IsTrue(_value);
        Options = new ObservableCollection<ToolSelectOptionCapability>(capability.Options ?? []);
        Files = [];
    }

    public ToolControlCapability Capability { get; }
    public string Key { get; }
    public string Label { get; }
    public string Kind => Capability.Kind;
    public string Placeholder => Capability.Placeholder ?? "";
    public string Accept => Capability.Accept ?? "";
    public bool Multiple => Capability.Multiple ?? false;
    public bool Required => Capability.Required ?? false;
    /// <summary>
    /// Joins only the bounds that are set, e.g. Min 0 and Step 5 give "min 0 · step 5"; none gives
    /// an empty string.
    /// </summary>
    public string RangeHint => string.Join(" · ", new[] { Capability.Min is null ? null : $"min {Capability.Min}", Capability.Max is null ? null : $"max {Capability.Max}", Capability.Step is null ? null : $"step {Capability.Step}" }.Where(value => value is not null));
    public ObservableCollection<ToolSelectOptionCapability> Options { get; }
    public List<NativeInputFile> Files { get; }

    public string Value
    {
        get => _value;
        // A checkbox's box follows its value, so a reset shows what the engine will read.
        set { if (Set(ref _value, value ?? "") && IsBoolean) Set(ref _isChecked, IsTrue(_value), nameof(IsChecked)); }
    }

    public bool IsChecked
    {
        get => _isChecked;
        // The Value setter recomputes the same checked state from "true"/"false", so the round
        // trip ends there.
        set { if (Set(ref _isChecked, value)) Value = value ? "true" : "false"; }
    }

    public bool IsMultiline => Kind == "textarea";
    public bool IsChoice => Kind is "select" or "radio";
    public bool IsBoolean => Kind == "checkbox";
    public bool IsFile => Kind == "file";
    public bool IsSingleLine => !IsMultiline && !IsChoice && !IsBoolean && !IsFile;

    public void SetFiles(IEnumerable<NativeInputFile> files)
    {
        Files.Clear();
        Files.AddRange(files);
        // Value holds only a summary, e.g. three files give "3 files selected"; the file data
        // stays in Files.
        Value = Files.Count switch
        {
            0 => "",
            1 => Files[0].Name,
            _ => $"{Files.Count} files selected"
        };
    }

    public void SetValue(string value)
        => Value = value;

    public void ReplaceOptions(IEnumerable<ToolSelectOptionCapability> options)
    {
        Options.Clear();
        foreach (var option in options) Options.Add(option);
        // Keeps the current value if some option matches it, using the label when an option has no
        // value; otherwise the first option is chosen, and an empty list leaves Value alone.
        if (Options.Count > 0 && !Options.Any(option => (option.Value ?? option.Label) == Value))
            Value = Options[0].Value ?? Options[0].Label;
    }

    /// <summary>
    /// Only "true" ignores case; the other spellings must match exactly.
    /// </summary>
    private static bool IsTrue(string value) => value.Equals("true", StringComparison.OrdinalIgnoreCase) || value is "1" or "yes" or "on" or "checked";

    /// <summary>
    /// Drops the first dash segment only when it is the kind of a "kind-label" key: "text-user-name"
    /// and an id "user-name" both become "User Name".
    /// </summary>
    private static string Humanize(string key, bool kindFirst) => string.Join(' ', key.Split('-', StringSplitOptions.RemoveEmptyEntries).Skip(kindFirst ? 1 : 0).Select(value => char.ToUpperInvariant(value[0]) + value[1..]));
}

public sealed record ToolActionViewModel(ToolActionCapability Capability)
{
    public string Label => Capability.Label;
    public bool IsExecute => Capability.Role == "execute";
    /// <summary>
    /// Non-execute glyphs come from label words, tested copy before clear, with a diamond as
    /// fallback.
    /// </summary>
    public string Icon => IsExecute ? "▶" : Label.Contains("copy", StringComparison.OrdinalIgnoreCase) ? "⧉" : Label.Contains("clear", StringComparison.OrdinalIgnoreCase) ? "×" : "◇";
}
