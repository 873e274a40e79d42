using DradaTo.Core;
namespace DradaTo.Windows;

/// <summary>
/// One workspace group as My Workspace shows it: its name and the catalog tools it holds.
/// </summary>
public sealed class WorkspaceGroupView(string name, IEnumerable<ToolDefinition> tools)
{
    public string Name { get; } = name;
    public IReadOnlyList<ToolDefinition> Tools { get; } = tools.ToList();
}
