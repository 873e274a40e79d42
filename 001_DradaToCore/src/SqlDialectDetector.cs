namespace DradaTo.Core;

// STUB: signatures only; the issue-4 helper replaces this file.
public sealed record SqlDialectDetection(string Dialect, string Label);

public static class SqlDialectDetector
{
    public static IReadOnlyList<string> OptionLabels { get; } = ["Auto-detect dialect", "PostgreSQL", "MySQL", "SQL Server", "SQLite", "Oracle"];
    public static SqlDialectDetection? Detect(string sql) => throw new NotImplementedException();
    public static int ModeIndex(string dialect) => throw new NotImplementedException();
    public static string? DialectForMode(int index) => throw new NotImplementedException();
}
