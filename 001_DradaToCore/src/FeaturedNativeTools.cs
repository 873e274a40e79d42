namespace DradaTo.Core;

// STUB: signatures only; the issue-4 helper replaces this file.
public static class FeaturedNativeTools
{
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "json", "jsondiff", "jwt", "regex", "base64", "env", "logparser", "uuid", "tokencounter", "httprequest" };
    public static ToolResult Run(string slug, string input, string secondary, ToolOptions options) => throw new NotImplementedException();
}
