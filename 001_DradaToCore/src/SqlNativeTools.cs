namespace DradaTo.Core;

// STUB: signatures only; the issue-4 helper replaces this file.
public static class SqlNativeTools
{
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "formatsql", "sql-lineage" };
    public static ToolResult Run(string slug, string input, ToolOptions options) => throw new NotImplementedException();
}
