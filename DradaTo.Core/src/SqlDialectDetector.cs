using System.Text.RegularExpressions;

namespace DradaTo.Core;

public sealed record SqlDialectDetection(string Dialect, string Label);

public static class SqlDialectDetector
{
    /// <summary>
    /// Each dialect with the marks that only it uses; the order gives the app's mode indexes 1 to 5.
    /// </summary>
    static readonly (string Id, string Label, Regex Marks)[] Dialects =
    [
        ("postgresql", "PostgreSQL", Marks(@"::\s*[a-z_]", @"\bILIKE\b", @"\bRETURNING\b", @"\bSERIAL\b", @"\bJSONB\b")),
        ("mysql", "MySQL", Marks(@"`[^`\r\n]+`", @"\bAUTO_INCREMENT\b", @"\bENGINE\s*=", @"\bUNSIGNED\b")),
        ("sqlserver", "SQL Server", Marks(@"(?<![\w\]])\[[a-z_][\w ]*\]", @"\bTOP\s*\(\s*\d+|\bTOP\s+\d+", @"\bGETDATE\s*\(", @"\bNVARCHAR\b", @"\bIDENTITY\s*\(")),
        ("sqlite", "SQLite", Marks(@"\bAUTOINCREMENT\b", @"\bPRAGMA\b", @"\bWITHOUT\s+ROWID\b")),
        ("oracle", "Oracle", Marks(@"\bNVL\s*\(", @"\bROWNUM\b", @"\bVARCHAR2\b", @"\bFROM\s+DUAL\b", @"\bSYSDATE\b")),
    ];
    // String literals and comments are blanked first so that their text counts for no dialect.
    static readonly Regex LiteralsAndComments = new(@"'(?:[^']|'')*'?|--[^\n]*|/\*.*?(?:\*/|$)", RegexOptions.Singleline);

    public static IReadOnlyList<string> OptionLabels { get; } = ["Auto-detect dialect", .. Dialects.Select(dialect => dialect.Label)];

    /// <summary>
    /// Counts each dialect's marks and answers only when one dialect has more than every other.
    /// </summary>
    public static SqlDialectDetection? Detect(string sql)
    {
        var text = LiteralsAndComments.Replace(sql ?? "", " ");
        var scores = Dialects.Select(dialect => (dialect.Id, dialect.Label, Score: dialect.Marks.Matches(text).Count)).OrderByDescending(item => item.Score).ToList();
        return scores[0].Score > scores[1].Score ? new(scores[0].Id, scores[0].Label) : null;
    }

    /// <summary>
    /// The mode index for a dialect id, or 0 (auto-detect) for an unknown id.
    /// </summary>
    public static int ModeIndex(string dialect) => Array.FindIndex(Dialects, item => item.Id == dialect) + 1;
    public static string? DialectForMode(int index) => index >= 1 && index <= Dialects.Length ? Dialects[index - 1].Id : null;
    internal static string? Label(string dialect) => ModeIndex(dialect) is > 0 and var index ? Dialects[index - 1].Label : null;

    static Regex Marks(params string[] patterns) => new(string.Join("|", patterns), RegexOptions.IgnoreCase);
}
