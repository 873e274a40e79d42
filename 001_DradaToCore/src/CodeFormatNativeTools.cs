namespace DradaTo.Core;

public static class CodeFormatNativeTools
{
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "formatcss", "formathtml", "formatjs" };

    public static ToolResult Run(string slug, string input, ToolOptions options) => throw new NotImplementedException();
}
