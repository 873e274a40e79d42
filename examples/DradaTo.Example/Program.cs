// Runs one catalog tool through ToolEngine, as the desktop app does:
// dotnet run --project examples/DradaTo.Example -- SLUG [INPUT] [--secondary TEXT] [--mode N] [--dialect ID] [--set ID=VALUE]... [--file ID=PATH]... [--action ID]
using System.Globalization;
using DradaTo.Core;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: SLUG [INPUT] [--secondary TEXT] [--mode N] [--dialect ID] [--set ID=VALUE]... [--file ID=PATH]... [--action ID]");
    return 1;
}
try
{
    // The slug must match exactly, case included; no match ends in exit code 1.
    var tool = CatalogService.Tools.FirstOrDefault(item => item.Slug == args[0])
        ?? throw new ArgumentException($"No tool has the slug {args[0]}.");
    var options = new ToolOptions();
    string input = "", secondary = "";
    for (var index = 1; index < args.Length; index++)
    {
        // The value is the next argument, or empty when the option comes last; a final --mode then
        // fails int.Parse and the program exits with 1.
        var (name, value) = (args[index], index + 1 < args.Length ? args[index + 1] : "");
        // Each bare argument replaces the last one, so only the last bare argument becomes the
        // input.
        if (!name.StartsWith("--", StringComparison.Ordinal)) { input = name; continue; }
        index++;
        // Splits at the first '=': "w=10=px" gives id "w" and text "10=px", and no '=' gives the
        // whole value as id with empty text. Only --set and --file use this split.
        var (id, text) = value.IndexOf('=') is var at and >= 0 ? (value[..at], value[(at + 1)..]) : (value, "");
        switch (name)
        {
            case "--secondary": secondary = value; break;
            case "--mode": options.Mode = int.Parse(value, CultureInfo.InvariantCulture); break;
            // An unknown action id is still set, but with an empty label.
            case "--action": (options.ActionId, options.ActionLabel) = (value, ToolCapabilityContract.For(tool.Slug).Actions.FirstOrDefault(action => action.Id == value)?.Label ?? ""); break;
            // This also sets Mode, so between --dialect and --mode, whichever comes later wins.
            case "--dialect": options.Dialect = value; options.Mode = SqlDialectDetector.ModeIndex(value); break;
            case "--set": options.ControlValues[id] = text; break;
            case "--file":
                // Repeated --file options with the same id collect in order; a missing file throws
                // an IOException and the program exits with 1.
                if (!options.Files.TryGetValue(id, out var files)) options.Files[id] = files = [];
                files.Add(new NativeInputFile(Path.GetFileName(text), File.ReadAllBytes(text)));
                break;
            default: throw new ArgumentException($"Unknown option {name}.");
        }
    }
    var result = ToolEngine.Run(tool, input, secondary, options);
    Console.WriteLine(result.Output);
    Console.WriteLine(result.Summary);
    return 0;
}
catch (Exception exception) when (exception is ArgumentException or NotSupportedException or IOException or FormatException or InvalidOperationException)
{
    // Only these exception types turn into a message and exit code 1; other exceptions propagate.
    Console.Error.WriteLine(exception.Message);
    return 1;
}
