/*
 * Formats SQL, minifies it, or traces its lineage, all from one regex tokenizer that drops
 * whitespace and keeps each string, quoted identifier and comment as a single token. Run picks the
 * tool by slug, and for formatting also by mode. Format rebuilds the layout from token kinds
 * alone: it breaks lines at clause phrases and indents by open parentheses, while Minify rejoins
 * the tokens with as few spaces as possible. Lineage splits the tokens into statements at
 * semicolons and passes each one to Analyze, which finds the tables read and written and the
 * top-level SELECT columns. Spaced decides spacing both for Format and for the column text built
 * by Join.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

public static class SqlNativeTools
{
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "formatsql", "sql-lineage" };

    /// <summary>
    /// Mode 1 selects Minify and any other mode formats. Lineage needs options.Dialect to be one of
    /// the detector's dialect ids.
    /// </summary>
    public static ToolResult Run(string slug, string input, ToolOptions options) => slug switch
    {
        "formatsql" => options.Mode == 1 ? Minify(options.Value("formatsql-source", input)) : Format(options.Value("formatsql-source", input)),
        "sql-lineage" => Lineage(options.Value("sql-lineage-source", input), options.Dialect),
        _ => throw new NotSupportedException("Unsupported SQL tool.")
    };

    // Strings (with an N/E/X/B prefix), quoted identifiers, comments, words, two-character operators, any other character.
    static readonly Regex Token = new(@"(?:(?<![\w$@#])[NEXB])?'(?:[^']|'')*'?|""(?:[^""]|"""")*""?|`(?:[^`]|``)*`?|\[[^\]\r\n]*\]?|--[^\n]*|/\*.*?(?:\*/|$)|[\w$@#]+|::|<=|>=|<>|!=|\|\||\S", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matched in any case. A word in this set is uppercased by Format and never counts as a name
    /// in lineage. It is also never taken for a function name when a parenthesis follows, so IN (
    /// keeps its space while count( does not.
    /// </summary>
    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "DISTINCT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "LIKE", "ILIKE", "BETWEEN", "EXISTS", "AS", "ON",
        "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "NATURAL", "GROUP", "BY", "ORDER", "HAVING", "LIMIT", "OFFSET", "FETCH",
        "UNION", "ALL", "INTERSECT", "EXCEPT", "INSERT", "INTO", "VALUES", "UPDATE", "SET", "DELETE", "MERGE", "USING", "MATCHED", "CREATE",
        "TABLE", "VIEW", "INDEX", "DROP", "ALTER", "ADD", "PRIMARY", "KEY", "FOREIGN", "REFERENCES", "DEFAULT", "UNIQUE", "CASE", "WHEN",
        "THEN", "ELSE", "END", "ASC", "DESC", "WITH", "RECURSIVE", "RETURNING", "TOP", "TRUE", "FALSE", "WINDOW", "OVER", "LATERAL",
    };
    // Clauses that start a new line; the longest phrase that matches wins.
    static readonly string[][] Clauses = new[]
    {
        "SELECT", "FROM", "WHERE", "GROUP BY", "ORDER BY", "HAVING", "LIMIT", "OFFSET", "UNION ALL", "UNION", "INTERSECT", "EXCEPT",
        "INSERT INTO", "VALUES", "UPDATE", "SET", "DELETE FROM", "MERGE INTO", "WITH", "RETURNING", "JOIN", "INNER JOIN", "LEFT JOIN",
        "LEFT OUTER JOIN", "RIGHT JOIN", "RIGHT OUTER JOIN", "FULL JOIN", "FULL OUTER JOIN", "CROSS JOIN",
    }.Select(clause => clause.Split(' ')).OrderByDescending(words => words.Length).ToArray();

    static string Require(string input) => string.IsNullOrWhiteSpace(input) ? throw new ArgumentException("Enter the SQL to process.") : input;
    /// <summary>
    /// The tokenizer matches no whitespace, so spaces and line breaks are lost and every layout
    /// choice is rebuilt from the tokens. An unclosed string or block comment runs to the end of
    /// the input as one token.
    /// </summary>
    static List<string> Tokens(string sql) => Token.Matches(sql).Select(match => match.Value).ToList();
    static bool IsComment(string token) => token.StartsWith("--", StringComparison.Ordinal) || token.StartsWith("/*", StringComparison.Ordinal);
    /// <summary>
    /// Digits start no word, so a number such as 42 is neither a word nor a name.
    /// </summary>
    static bool IsWord(string token) => char.IsLetter(token[0]) || token[0] == '_';
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a name is either a word that is not a keyword, or any
    /// token that opens with a double quote, backtick or bracket.
    /// </summary>
    static bool IsName(string token) => IsWord(token) && !Keywords.Contains(token) || token[0] is '"' or '`' or '[';
    /// <summary>
    /// Quote and bracket characters count as word-like, so Minify keeps the space in input such as
    /// a 'x' or SELECT [col].
    /// </summary>
    static bool Wordy(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' or '@' or '#' or '\'' or '"' or '`' or '[' or ']';
    /// <summary>
    /// These are the remaining symbol characters. When two of them meet they keep a space, so a -
    /// -1 does not become a--1, which would then read as a line comment.
    /// </summary>
    static bool Operator(char c) => !Wordy(c) && c is not ('(' or ')' or ',' or ';' or '.');

    /// <summary>
    /// Whether a space goes between two tokens in formatted output: none before , ; ) . :: or after ( . ::,
    /// and none between a function name (a word that is not a keyword) and its parenthesis.
    /// </summary>
    static bool Spaced(string previous, string next) =>
        next is not ("," or ";" or ")" or "." or "::") && previous is not ("(" or "." or "::") && !(next == "(" && IsWord(previous) && !Keywords.Contains(previous));

    /// <summary>
    /// Walks the tokens once and decides, at each one, whether a clause starts here, how deep to
    /// indent and whether a space comes first. The functions stack holds one entry per open
    /// parenthesis, true when that parenthesis follows a function name.
    /// </summary>
    static ToolResult Format(string input)
    {
        var tokens = Tokens(Require(input));
        var output = new StringBuilder();
        var functions = new Stack<bool>();
        // skip counts the remaining words of a multi-word clause so they are not matched again.
        // statements counts only statements that hold some token other than a comment.
        int skip = 0, statements = 0;
        bool lineStart = true, pending = false;
        string previous = "";
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            // Clauses are tried longest first, so at LEFT OUTER JOIN the three-word phrase wins
            // over LEFT JOIN. Inside a function call no clause is looked for, which keeps
            // EXTRACT(YEAR FROM x) on one line.
            var clause = skip == 0 && IsWord(token) && !(functions.Count > 0 && functions.Peek())
                ? Clauses.FirstOrDefault(words => words.Select((word, offset) => index + offset < tokens.Count && tokens[index + offset].Equals(word, StringComparison.OrdinalIgnoreCase)).All(match => match))
                : null;
            // Trace for LEFT OUTER JOIN: LEFT sets skip to 2, OUTER lowers it to 1 and JOIN to 0,
            // so JOIN does not start a line of its own.
            skip = clause is null ? Math.Max(0, skip - 1) : clause.Length - 1;
            if (clause is not null && !lineStart) { output.AppendLine(); lineStart = true; }
            // Indentation is two spaces per open parenthesis of any kind, so the clauses of a
            // subquery sit deeper than the outer ones.
            if (lineStart) output.Append(' ', functions.Count * 2);
            else if (Spaced(previous, token)) output.Append(' ');
            output.Append(IsWord(token) && Keywords.Contains(token) ? token.ToUpperInvariant() : token);
            lineStart = false;
            pending |= !IsComment(token) && token != ";";
            // This runs before previous is updated, so the entry records whether the parenthesis
            // follows a word that is not a keyword. An unmatched ) is ignored.
            if (token == "(") functions.Push(IsWord(previous) && !Keywords.Contains(previous));
            if (token == ")" && functions.Count > 0) functions.Pop();
            previous = token;
            // Line breaks are not tokens, so a -- comment must end its line here; otherwise the
            // next token would be written inside the comment.
            if (token.StartsWith("--", StringComparison.Ordinal)) { output.AppendLine(); lineStart = true; }
            // A semicolon closes the statement with a blank line and clears the stack, so
            // unbalanced parentheses do not carry indentation or function state into the next
            // statement. A run such as ;; counts one statement, not two.
            if (token == ";") { output.AppendLine().AppendLine(); lineStart = true; functions.Clear(); statements += pending ? 1 : 0; pending = false; }
        }
        // Counts a last statement that has no closing semicolon.
        statements += pending ? 1 : 0;
        // TrimEnd removes trailing spaces and any carriage return left by AppendLine before the
        // lines are joined again. The final Trim drops the blank lines after the last semicolon.
        var lines = output.ToString().Split('\n').Select(line => line.TrimEnd());
        return new(string.Join(Environment.NewLine, lines).Trim(), $"Formatted {statements} SQL statement(s)");
    }

    /// <summary>
    /// Drops comments and keeps a single space only where two word-like or two operator characters meet.
    /// </summary>
    static ToolResult Minify(string input)
    {
        var source = Require(input);
        var output = new StringBuilder();
        foreach (var token in Tokens(source).Where(token => !IsComment(token)))
        {
            // Example: SELECT a FROM t WHERE b <= -1 -- note becomes SELECT a FROM t WHERE b<= -1.
            if (output.Length > 0 && (Wordy(output[^1]) && Wordy(token[0]) || Operator(output[^1]) && Operator(token[0])))
                output.Append(' ');
            output.Append(token);
        }
        // The summary compares the input length with the output length, both in characters.
        return new(output.ToString(), $"Minified SQL from {source.Length} to {output.Length} characters");
    }

    static ToolResult Lineage(string input, string dialect)
    {
        if (string.IsNullOrWhiteSpace(dialect))
            throw new ArgumentException("Choose a SQL dialect (PostgreSQL, MySQL, SQL Server, SQLite or Oracle) before analyzing lineage.");
        // Label returns null for an id the detector does not list, and that null becomes an error
        // naming the accepted ids.
        var label = SqlDialectDetector.Label(dialect) ?? throw new ArgumentException($"Unknown SQL dialect {dialect}; choose postgresql, mysql, sqlserver, sqlite or oracle.");
        // These are the characters that open a quoted identifier in each dialect. Unquote strips
        // only these, so in PostgreSQL or Oracle a backticked or bracketed name keeps its quotes.
        var quotes = dialect switch { "mysql" => "`", "sqlserver" => "[\"", "sqlite" => "\"`[", _ => "\"" };
        var statements = new List<List<string>> { new() };
        foreach (var token in Tokens(Require(input)).Where(token => !IsComment(token)))
            if (token == ";") statements.Add([]); else statements[^1].Add(token);
        // Dropping the empty lists stops ;; or a trailing semicolon from producing a statement,
        // and guarantees the [0] token used in each heading.
        statements.RemoveAll(statement => statement.Count == 0);
        var output = new StringBuilder($"Dialect: {label}").AppendLine();
        // The totals count distinct tables across all statements, ignoring case.
        var allReads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var allWrites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var number = 0; number < statements.Count; number++)
        {
            var (reads, writes, columns) = Analyze(statements[number], quotes);
            allReads.UnionWith(reads);
            allWrites.UnionWith(writes);
            output.AppendLine().AppendLine($"Statement {number + 1} ({statements[number][0].ToUpperInvariant()})")
                .AppendLine("  Reads: " + (reads.Count == 0 ? "(none)" : string.Join(", ", reads)))
                .AppendLine("  Writes: " + (writes.Count == 0 ? "(none)" : string.Join(", ", writes)))
                .AppendLine("  Columns: " + (columns.Count == 0 ? "(none)" : string.Join(", ", columns)));
        }
        return new(output.ToString().TrimEnd(), $"{label} lineage · {statements.Count} statement(s) · {allReads.Count} table(s) read · {allWrites.Count} written");
    }

    /// <summary>
    /// Reads are the tables after FROM, JOIN and USING, leaving out CTE names and a FROM inside a function
    /// call such as EXTRACT(YEAR FROM x); the write is the target of INSERT INTO, UPDATE, DELETE FROM,
    /// MERGE INTO or CREATE TABLE ... AS; the columns are those of the outermost SELECT.
    /// </summary>
    static (List<string> Reads, List<string> Writes, List<string> Columns) Analyze(List<string> tokens, string quotes)
    {
        var reads = new List<string>();
        var writes = new List<string>();
        var columns = new List<string>();
        var ctes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The index of the parenthesis that encloses each token, or -1 at the top level.
        var owners = new int[tokens.Count];
        var opens = new Stack<int>();
        // A ) pops before its owner is recorded and a ( pushes after, so both parentheses belong
        // to the outer level. For f ( a ) the owners are -1, -1, 1, -1.
        for (var index = 0; index < tokens.Count; index++)
        {
            if (tokens[index] == ")" && opens.Count > 0) opens.Pop();
            owners[index] = opens.Count > 0 ? opens.Peek() : -1;
            if (tokens[index] == "(") opens.Push(index);
        }
        for (var index = 0; index < tokens.Count; index++)
        {
            var owner = owners[index];
            // A CTE is a top-level name after WITH (RECURSIVE) or a comma, followed by AS ( or by (columns) AS (.
            if (Is(0, "WITH") && owner < 0 && index > 0 && IsName(tokens[index]) && (Is(index - 1, "WITH") || Is(index - 1, "RECURSIVE") || tokens[index - 1] == ","))
            {
                var next = index + 1;
                // A column list after the name is skipped to its top-level closing parenthesis. If
                // none is found, the index runs past the end and the AS test below fails.
                if (next < tokens.Count && tokens[next] == "(") next = Enumerable.Range(next + 1, tokens.Count - next - 1).FirstOrDefault(at => tokens[at] == ")" && owners[at] < 0, tokens.Count) + 1;
                if (Is(next, "AS") && next + 1 < tokens.Count && tokens[next + 1] == "(") ctes.Add(Unquote(tokens[index]));
            }
            // Tokens inside a function call's parentheses are skipped for table detection. Only
            // owners above 0 are checked, since a parenthesis at index 0 cannot follow a word.
            if (owner > 0 && IsWord(tokens[owner - 1]) && !Keywords.Contains(tokens[owner - 1])) continue;
            // A FROM after DELETE is a write and falls through to a later branch. Only a FROM read
            // accepts a comma-separated list of tables.
            if (Is(index, "FROM") && !Is(index - 1, "DELETE")) Tables(index + 1, reads, true);
            else if (Is(index, "JOIN") || Is(index, "USING")) Tables(index + 1, reads, false);
            else if (Is(index, "INTO") && (Is(index - 1, "INSERT") || Is(index - 1, "IGNORE") || Is(index - 1, "MERGE"))) Tables(index + 1, writes, false);
            else if (Is(index, "FROM") || Is(index, "UPDATE") && !(Is(index - 1, "FOR") || Is(index - 1, "ON") || Is(index - 1, "KEY"))) Tables(index + 1, writes, false);
            else if (Is(index, "TABLE") && Is(0, "CREATE") && Enumerable.Range(index, tokens.Count - index).Any(at => Is(at, "AS") && owners[at] < 0))
                Tables(index + (Is(index + 1, "IF") ? 4 : 1), writes, false);
        }
        // CTE names read later in the statement are not real tables, so they are dropped from the
        // reads.
        reads.RemoveAll(ctes.Contains);
        // The -2 default makes start -1 when there is no top-level SELECT, which skips the
        // columns. An INSERT ... SELECT also yields the columns of its SELECT.
        var start = Enumerable.Range(0, tokens.Count).FirstOrDefault(index => Is(index, "SELECT") && owners[index] < 0, -2) + 1;
        if (start > 0)
        {
            if (Is(start, "DISTINCT") || Is(start, "ALL")) start++;
            // TOP ( n ) spans four tokens and TOP n spans two.
            if (Is(start, "TOP")) start += start + 1 < tokens.Count && tokens[start + 1] == "(" ? 4 : 2;
            var column = new List<string>();
            // The loop runs one past the last token so the final column is flushed. Only top-level
            // commas and clause words end a column, so a comma inside count(a, b) or inside a
            // subquery stays in it.
            for (var index = start; index <= tokens.Count; index++)
            {
                var end = index == tokens.Count || owners[index] < 0 && (tokens[index] == "," || new[] { "FROM", "INTO", "WHERE", "GROUP", "ORDER", "HAVING", "LIMIT", "UNION", "INTERSECT", "EXCEPT" }.Any(word => Is(index, word)));
                if (!end) { column.Add(Unquote(tokens[index])); continue; }
                // Example: SELECT a.id, count(*) AS n FROM t gives the columns a.id and count(*)
                // AS n.
                if (column.Count > 0) columns.Add(Join(column));
                column.Clear();
                // Any ending token other than a comma, such as FROM, ends the column list.
                if (index == tokens.Count || tokens[index] != ",") break;
            }
        }
        // A repeated table is reported once, in the order it was first seen. Columns are kept as
        // written.
        return (reads.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), writes.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), columns);

        bool Is(int index, string word) => index >= 0 && index < tokens.Count && tokens[index].Equals(word, StringComparison.OrdinalIgnoreCase);
        // Reads a (schema.)table name at index (a read name followed by a parenthesis is a function); after FROM,
        // further comma-separated tables may follow an optional alias.
        void Tables(int index, List<string> into, bool list)
        {
            // Example: FROM a x, s.b AS y WHERE reads a and s.b, stepping over the alias x, AS y
            // and the comma.
            while (index < tokens.Count && IsName(tokens[index]))
            {
                var name = new List<string> { Unquote(tokens[index++]) };
                for (; index + 1 < tokens.Count && tokens[index] == "."; index += 2) name.Add(Unquote(tokens[index + 1]));
                // Only reads stop at a parenthesis, which treats FROM f(...) as a function. A
                // write such as INSERT INTO t (a, b) still records t.
                if (into == reads && index < tokens.Count && tokens[index] == "(") return;
                into.Add(string.Join(".", name));
                if (!list) return;
                if (Is(index, "AS")) index++;
                if (index < tokens.Count && tokens[index] is not ("," or "(" or ")") && !Keywords.Contains(tokens[index])) index++;
                if (index >= tokens.Count || tokens[index] != ",") return;
                index++;
            }
        }
        // Removes the dialect's identifier quotes and undoubles the quote characters inside.
        string Unquote(string token)
        {
            // For a bracket the closing character is ], otherwise the same quote. With MySQL,
            // `a``b` becomes a`b. A string literal is left unchanged, since no dialect lists ' as
            // a quote.
            var close = token[0] == '[' ? ']' : token[0];
            return token.Length >= 2 && quotes.Contains(token[0]) && token[^1] == close ? token[1..^1].Replace(new string(close, 2), close.ToString()) : token;
        }
    }

    /// <summary>
    /// Rebuilds a column's text with the formatter's spacing rules. Callers pass only non-empty
    /// lists, since tokens[0] is read unconditionally.
    /// </summary>
    static string Join(List<string> tokens)
    {
        var text = new StringBuilder(tokens[0]);
        for (var index = 1; index < tokens.Count; index++)
            text.Append(Spaced(tokens[index - 1], tokens[index]) ? " " : "").Append(tokens[index]);
        return text.ToString();
    }
}
