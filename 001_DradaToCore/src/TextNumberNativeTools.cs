namespace DradaTo.Core;

// STUB: signatures only; the issue-4 helper replaces this file.
public static class TextNumberNativeTools
{
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "random" };
    public static IReadOnlyList<ToolControlCapability> Controls(string slug) => throw new NotImplementedException();
    public static ToolResult Run(string slug, string input, ToolOptions options) => throw new NotImplementedException();
}
