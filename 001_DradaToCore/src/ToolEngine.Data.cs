namespace DradaTo.Core;

// STUB: the issue-3 helper replaces this file.
public static partial class ToolEngine
{
    static ToolResult RunDataLab(string input, ToolOptions options) => throw new NotImplementedException();
    static ToolResult RunDataRecipe(string input, ToolOptions options) => throw new NotImplementedException();
}
