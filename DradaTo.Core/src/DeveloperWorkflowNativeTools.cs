/*
 * Dispatches six developer tools by slug: code formatting, Mermaid ER diagrams, ORM models and
 * migration SQL built from CREATE TABLE text, release notes from git diff or log text, and
 * Semantic Version checks. Each tool first reads its main text from a named option and falls back
 * to the primary or secondary argument. Each returns a ToolResult holding the output and a
 * one-line summary. The three SQL tools share one DDL parser that yields Table and Column records,
 * and one type normalizer that every generator maps from. Rejected input is mostly reported as
 * ArgumentException with a message for the user.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

public static class DeveloperWorkflowNativeTools
{
    /// <summary>
    /// Ordinal, so membership is case-sensitive and agrees with the exact strings Run switches on.
    /// </summary>
    public static readonly HashSet<string> Slugs = new(
    [
        "codeworkspace", "schemaviz", "sqlorm", "sqlmigration", "gitrelease", "semver"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Only the migration and semver tools use the secondary text, as the after-schema and the
    /// range. Any slug outside the switch throws NotSupportedException.
    /// </summary>
    public static ToolResult Run(string slug, string input, string secondary, ToolOptions options) => slug switch
    {
        "codeworkspace" => CodeWorkspace(input, options),
        "schemaviz" => SchemaVisualization(input, options),
        "sqlorm" => Orm(input, options),
        "sqlmigration" => Migration(input, secondary, options),
        "gitrelease" => ReleaseNotes(input, options),
        "semver" => SemanticVersion(input, secondary, options),
        _ => throw new NotSupportedException("Unsupported developer workflow.")
    };

    /// <summary>
    /// Tries each option id in order and returns the first non-empty value. The caller's fallback,
    /// usually the raw argument, is used only when every id is null or empty. A whitespace-only
    /// option still counts as a value here and is then rejected by Require.
    /// </summary>
    private static string Value(ToolOptions options, string fallback, params string[] ids)
    {
        foreach (var id in ids)
        {
            var value = options.Value(id);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return fallback;
    }

    /// <summary>
    /// Whitespace-only counts as empty, so every tool that calls this fails fast with the same
    /// message before any parsing.
    /// </summary>
    private static string Require(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Enter a value to process.");
        return value;
    }

    private static ToolResult CodeWorkspace(string input, ToolOptions options)
    {
        // Id and label are joined so the use-output action is recognized whether the caller sends
        // the hyphenated id or the spaced label.
        var action = (options.ActionId + " " + options.ActionLabel).ToLowerInvariant();
        // This branch returns the earlier formatted output as the new result without formatting
        // anything, and that output must not be blank.
        if (action.Contains("use-output") || action.Contains("use output"))
            return new(Require(options.Value("codework-output")), "Moved formatted output back to the source editor");

        var source = Require(Value(options, input, "codework-source"));
        // Any language not handled below, including the javascript default, goes to the JavaScript
        // formatter.
        var language = options.Value("codework-language", "javascript").ToLowerInvariant();

        string result;
        if (language == "json")
        {
            try
            {
                using var document = JsonDocument.Parse(source);
                // Serializing the parsed root re-indents the JSON. It runs inside the using block
                // so the document still exists while its element is written.
                result = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (JsonException exception)
            {
                // Parser errors become ArgumentException, the type the other tools use for bad
                // input.
                throw new ArgumentException("Invalid JSON: " + exception.Message);
            }
        }
        else if (language is "css" or "html")
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal) { ["content"] = source };
            // Only the Output text of the CSS or HTML formatter is kept; the summary is built
            // below.
            result = CodeFormatNativeTools.Run(language == "css" ? "formatcss" : "formathtml", source, new() { ControlValues = values }).Output;
        }
        else if (language is "yaml" or "markdown")
        {
            // Carriage returns are removed before splitting, so CRLF and LF input are trimmed
            // alike. Trailing spaces are cut from each row and the rows are rejoined with the
            // platform newline.
            result = string.Join(Environment.NewLine, source.Replace("\r", "", StringComparison.Ordinal).Split('\n').Select(row => row.TrimEnd()));
            // Markdown also collapses three or more line breaks into one blank line: a, four
            // breaks, b becomes a, blank line, b. The pattern allows \r because the rows were just
            // rejoined with Environment.NewLine. YAML is only trimmed at both ends.
            result = language == "markdown" ? Regex.Replace(result.Trim(), "(?:\\r?\\n){3,}", Environment.NewLine + Environment.NewLine) : result.Trim();
        }
        else
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal) { ["content"] = source };
            result = CodeFormatNativeTools.Run("formatjs", source, new() { ControlValues = values }).Output;
        }

        // Both counts split on \n after removing \r, so a three-line CRLF source reports 3.
        return new(result, $"Formatted {language} locally · {source.Replace("\r", "").Split('\n').Length} → {result.Replace("\r", "").Split('\n').Length} lines");
    }

    /// <summary>
    /// Strips backticks, double quotes, brackets and spaces from both ends, so `id`, "id" and [id]
    /// all become id.
    /// </summary>
    private static string Unquote(string value) => value.Trim('`', '"', '[', ']', ' ');

    /// <summary>
    /// Finds each CREATE TABLE header and locates its matching close parenthesis. It splits the
    /// body on top-level commas and treats each piece as a column, a table-level key or a skipped
    /// clause. Throws if a body never closes or if no table with at least one column is found.
    /// </summary>
    private static List<Table> DdlTables(string source)
    {
        var result = new List<Table>();
        // The name may be quoted and schema-qualified, and the match ends on the opening
        // parenthesis of the body.
        var header = new Regex(@"\bCREATE\s+TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?([`""\[]?[A-Za-z_][\w.$-]*(?:\.[`""\[]?[A-Za-z_][\w$-]*[`""\]]?)?[`""\]]?)\s*\(", RegexOptions.IgnoreCase);
        foreach (Match match in header.Matches(source))
        {
            // Only the last dotted part is kept, so public.users becomes users.
            var tableName = Unquote(match.Groups[1].Value.Split('.').Last());
            // The match ends with the '(' itself, so this index points at it and the scan below
            // starts from depth 0.
            var open = match.Index + match.Length - 1;
            var depth = 0;
            char? quote = null;
            var escaped = false;
            var close = -1;
            // Parentheses inside quotes are ignored, and a backslash inside quotes skips the next
            // character, so DEFAULT '(' does not upset the depth. The first ')' that brings depth
            // back to 0 ends the body.
            for (var index = open; index < source.Length; index++)
            {
                var character = source[index];
                if (quote is char active)
                {
                    if (escaped) escaped = false;
                    else if (character == '\\') escaped = true;
                    else if (character == active) quote = null;
                    continue;
                }
                if (character is '"' or '\'' or '`') { quote = character; continue; }
                if (character == '(') depth++;
                else if (character == ')' && --depth == 0) { close = index; break; }
            }
            // No balancing ')' before the end of the text means the statement is cut off.
            if (close < 0) throw new ArgumentException($"CREATE TABLE {tableName} has unbalanced parentheses.");

            var columns = new List<Column>();
            var primaryKey = new List<string>();
            var relations = new List<(string Local, string Reference, string Column)>();
            // The outer parentheses are excluded. Nested ones, as in varchar(255) or
            // numeric(10,2), stay inside a single piece.
            foreach (var segment in SplitTopLevel(source[(open + 1)..close]))
            {
                var definition = segment.Trim();
                var upper = definition.ToUpperInvariant();
                // Keywords are tested on the upper-cased copy, but names are read from the
                // original so their case is kept.
                if (upper.StartsWith("PRIMARY KEY", StringComparison.Ordinal)) primaryKey.AddRange(CapturedList(definition));
                else if (upper.StartsWith("FOREIGN KEY", StringComparison.Ordinal))
                {
                    // The first parenthesized list gives the local column. Only its first name is
                    // linked, so a composite key keeps just its leading column.
                    var local = CapturedList(definition).FirstOrDefault();
                    var reference = Regex.Match(definition, @"REFERENCES\s+([`""\[]?[\w.-]+[`""\]]?)\s*\(\s*([`""\[]?[\w$-]+[`""\]]?)", RegexOptions.IgnoreCase);
                    // A relation is recorded only when the local column and the referenced table
                    // and column were all found.
                    if (local is not null && reference.Success)
                        relations.Add((Unquote(local), Unquote(reference.Groups[1].Value.Split('.').Last()), Unquote(reference.Groups[2].Value)));
                }
                // Table-level clauses start with a whole keyword, so a column such as checksum or
                // indexed_at is still read as a column.
                else if (!Regex.IsMatch(upper, @"^(?:CONSTRAINT|UNIQUE|CHECK|KEY|INDEX)\b"))
                {
                    // A column needs a name, then whitespace, then more text. A bare word does not
                    // match and is skipped by the next line.
                    var columnMatch = Regex.Match(definition, @"^\s*([`""\[]?[A-Za-z_][\w$-]*[`""\]]?)\s+(.+)$", RegexOptions.Singleline);
                    if (!columnMatch.Success) continue;
                    var name = Unquote(columnMatch.Groups[1].Value);
                    var tail = columnMatch.Groups[2].Value;
                    // The raw type is everything before the first constraint keyword, so email
                    // varchar(255) NOT NULL DEFAULT '' yields varchar(255).
                    var boundary = Regex.Match(tail, @"\s+(?=(?:NOT\s+NULL|NULL|PRIMARY\s+KEY|UNIQUE|DEFAULT|REFERENCES|CHECK)\b)", RegexOptions.IgnoreCase);
                    var raw = (boundary.Success ? tail[..boundary.Index] : tail).Trim();
                    // The default is read lazily up to the next constraint keyword or the end, so
                    // DEFAULT 0 NOT NULL yields 0.
                    var defaultMatch = Regex.Match(tail, @"\bDEFAULT\s+(.+?)(?=\s+(?:NOT\s+NULL|NULL|PRIMARY\s+KEY|UNIQUE|REFERENCES|CHECK)\b|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    // An inline REFERENCES clause gives the column its own target, with any schema
                    // removed from the table name.
                    var reference = Regex.Match(tail, @"\bREFERENCES\s+([`""\[]?[\w.-]+[`""\]]?)\s*\(\s*([`""\[]?[\w$-]+[`""\]]?)", RegexOptions.IgnoreCase);
                    (string Table, string Column)? referenceValue = reference.Success ? (Unquote(reference.Groups[1].Value.Split('.').Last()), Unquote(reference.Groups[2].Value)) : null;
                    columns.Add(new(name, raw,
                        Regex.IsMatch(tail, @"\bNOT\s+NULL\b", RegexOptions.IgnoreCase),
                        Regex.IsMatch(tail, @"\bPRIMARY\s+KEY\b", RegexOptions.IgnoreCase),
                        defaultMatch.Success ? defaultMatch.Groups[1].Value.Trim() : null,
                        referenceValue));
                }
            }
            // Table-level keys are merged only after every column is read, because a PRIMARY KEY
            // or FOREIGN KEY clause can follow the columns it names.
            for (var index = 0; index < columns.Count; index++)
            {
                var column = columns[index];
                var primary = column.Primary || primaryKey.Contains(column.Name, StringComparer.OrdinalIgnoreCase);
                // FirstOrDefault on a value tuple returns the default tuple, whose Local is null.
                // The next line uses that to tell that no table-level foreign key names this
                // column. When one does, it replaces any inline REFERENCES.
                var relation = relations.FirstOrDefault(value => string.Equals(value.Local, column.Name, StringComparison.OrdinalIgnoreCase));
                columns[index] = column with { Primary = primary, Reference = relation.Local is null ? column.Reference : (relation.Reference, relation.Column) };
            }
            // A table whose body yields no columns is left out of the result.
            if (columns.Count > 0) result.Add(new(tableName, columns));
        }
        if (result.Count == 0) throw new ArgumentException("No CREATE TABLE statements were found.");
        return result;
    }

    /// <summary>
    /// Splits on commas outside parentheses and quotes, keeping quote characters and parentheses in
    /// the pieces. Depth never drops below 0, so a stray ')' cannot make later commas count as
    /// nested.
    /// </summary>
    private static List<string> SplitTopLevel(string value)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        char? quote = null;
        var escaped = false;
        foreach (var character in value)
        {
            if (quote is char active)
            {
                current.Append(character);
                if (escaped) escaped = false;
                else if (character == '\\') escaped = true;
                else if (character == active) quote = null;
                continue;
            }
            // The quote handling matches the scan in DdlTables, so both agree on where literals
            // start and end.
            if (character is '"' or '\'' or '`') { quote = character; current.Append(character); continue; }
            if (character == '(') { depth++; current.Append(character); }
            else if (character == ')') { depth = Math.Max(0, depth - 1); current.Append(character); }
            else if (character == ',' && depth == 0) { result.Add(current.ToString()); current.Clear(); }
            else current.Append(character);
        }
        // A trailing piece is kept only if it holds more than whitespace, so a final comma adds
        // nothing. Empty pieces between two commas are still returned.
        if (current.ToString().Trim().Length > 0) result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Reads the names inside the first parentheses: PRIMARY KEY (`a`, b) gives a and b. Text
    /// without parentheses gives nothing.
    /// </summary>
    private static IEnumerable<string> CapturedList(string text)
    {
        var match = Regex.Match(text, @"\(([^)]*)\)");
        return match.Success ? match.Groups[1].Value.Split(',').Select(Unquote) : [];
    }

    /// <summary>
    /// Replaces every character other than letters, digits and underscore with an underscore, so
    /// order-items becomes order_items and is a single token in the diagram.
    /// </summary>
    private static string Identifier(string value) => Regex.Replace(value, "[^A-Za-z0-9_]", "_");

    /// <summary>
    /// Maps a raw SQL type to one of a small fixed set of kinds that every generator switches on.
    /// For example, varchar(255) is string, timestamp with time zone is datetime and numeric(10,2)
    /// is decimal.
    /// </summary>
    private static string NormalizedType(string raw)
    {
        var lower = raw.ToLowerInvariant();
        // Order matters: "bigint" is checked before the int test, which would also match it, and
        // "datetime" must come after "int" is ruled out. The int test takes int, integer, int4,
        // smallint, tinyint and mediumint as whole words, so "point" and "interval" do not hit it.
        if (lower.Contains("bigint", StringComparison.Ordinal)) return "bigint";
        if (Regex.IsMatch(lower, @"\b(?:small|tiny|medium)?int(?:eger|\d+)?\b")) return "int";
        // The remaining tests are plain substring checks, so the first kind whose word appears
        // anywhere in the type wins.
        if (lower.Contains("bool", StringComparison.Ordinal)) return "boolean";
        if (lower.Contains("decimal", StringComparison.Ordinal) || lower.Contains("numeric", StringComparison.Ordinal)) return "decimal";
        if (lower.Contains("float", StringComparison.Ordinal) || lower.Contains("double", StringComparison.Ordinal)) return "float";
        if (lower.Contains("json", StringComparison.Ordinal)) return "json";
        // Both timestamp and time match here through the time substring.
        if (lower.Contains("date", StringComparison.Ordinal) || lower.Contains("time", StringComparison.Ordinal)) return "datetime";
        if (lower.Contains("blob", StringComparison.Ordinal) || lower.Contains("binary", StringComparison.Ordinal)) return "bytes";
        if (lower.Contains("uuid", StringComparison.Ordinal)) return "uuid";
        return "string";
    }

    /// <summary>
    /// Writes one block per table with normalized types and PK marks, then one relation line for
    /// each column that references another table.
    /// </summary>
    private static ToolResult SchemaVisualization(string input, ToolOptions options)
    {
        var tables = DdlTables(Require(Value(options, input, "schemaviz-source")));
        var output = new List<string> { "erDiagram" };
        var relations = 0;
        foreach (var table in tables)
        {
            output.Add("  " + Identifier(table.Name) + " {");
            output.AddRange(table.Columns.Select(column => $"    {NormalizedType(column.RawType)} {Identifier(column.Name)}{(column.Primary ? " PK" : "")}"));
            output.Add("  }");
        }
        // Relations are written in a second pass, so every entity block comes before any
        // relationship line.
        foreach (var table in tables)
        {
            foreach (var column in table.Columns)
            {
                // Columns without a reference are skipped. The referenced column's name is not
                // used in the diagram.
                if (column.Reference is not { Table: var name })
                {
                    continue;
                }

                // The referenced table is the one side and the referencing table the many side,
                // labeled by the column: orders.user_id REFERENCES users(id) gives users ||--o{
                // orders : "user_id". The doubled brace is a literal brace in the interpolated
                // string.
                output.Add($"  {Identifier(name)} ||--o{{ {Identifier(table.Name)} : \"{Identifier(column.Name)}\"");
                relations++;
            }
        }
        return new(string.Join(Environment.NewLine, output), $"Generated Mermaid ER diagram · {tables.Count} table(s), {relations} relation(s)");
    }

    /// <summary>
    /// Splits on runs of non-alphanumerics and upper-cases the first letter of each piece, leaving
    /// the rest as written: order_items becomes OrderItems and user-ID becomes UserID.
    /// </summary>
    private static string Pascal(string value) => string.Concat(Regex.Split(value, "[^A-Za-z0-9]+").Where(x => x.Length > 0).Select(x => char.ToUpperInvariant(x[0]) + x[1..]));
    /// <summary>
    /// Lower-cases only the first letter of the Pascal form, so order_items becomes orderItems. If
    /// Pascal yields nothing, as for ___, the original value is returned.
    /// </summary>
    private static string Camel(string value) => Pascal(value) is var p && p.Length > 0 ? char.ToLowerInvariant(p[0]) + p[1..] : value;

    /// <summary>
    /// Both decimal and float map to Decimal, and uuid falls through to String.
    /// </summary>
    private static string PrismaType(Column c) => NormalizedType(c.RawType) switch { "int" => "Int", "bigint" => "BigInt", "boolean" => "Boolean", "decimal" or "float" => "Decimal", "datetime" => "DateTime", "json" => "Json", "bytes" => "Bytes", _ => "String" };
    /// <summary>
    /// All numeric kinds become number, and json becomes unknown.
    /// </summary>
    private static string TsType(Column c) => NormalizedType(c.RawType) switch { "int" or "bigint" or "decimal" or "float" => "number", "boolean" => "boolean", "datetime" => "Date", "json" => "unknown", "bytes" => "Buffer", _ => "string" };

    private static ToolResult Orm(string input, ToolOptions options)
    {
        var tables = DdlTables(Require(Value(options, input, "sqlorm-source")));
        // Any target other than the three named in the next line produces Prisma output.
        var target = options.Value("sqlorm-target", "prisma").ToLowerInvariant();
        var output = target switch { "drizzle" => Drizzle(tables), "typeorm" => TypeOrm(tables), "sqlalchemy" => SqlAlchemy(tables), _ => Prisma(tables) };
        return new(output, $"Generated {tables.Count} {target} model(s)");
    }

    /// <summary>
    /// Models are separated by a blank line, and lines inside a model are joined with \n on every
    /// platform.
    /// </summary>
    private static string Prisma(IEnumerable<Table> tables) => string.Join("\n\n", tables.Select(table =>
    {
        var lines = new List<string> { "model " + Pascal(table.Name) + " {" };
        // A field is optional unless it is NOT NULL or primary. When the camelCase name differs
        // from the column, @map keeps the database name, so created_at becomes createdAt
        // @map("created_at").
        foreach (var column in table.Columns) lines.Add($"  {Camel(column.Name)} {PrismaType(column)}{(column.Required || column.Primary ? "" : "?")}{(column.Primary ? " @id" : "")}{(Camel(column.Name) != column.Name ? " @map(\"" + column.Name + "\")" : "")}");
        // The leading \n leaves one blank line before @@map, which keeps the table's own name
        // while the model uses the Pascal form.
        lines.Add("\n  @@map(\"" + table.Name + "\")"); lines.Add("}"); return string.Join('\n', lines);
    }));

    /// <summary>
    /// Emits Postgres table builders. uuid and bytes columns fall back to text, and every column
    /// line ends with a comma.
    /// </summary>
    private static string Drizzle(IEnumerable<Table> tables) => "import { pgTable, text, integer, bigint, boolean, numeric, timestamp, jsonb } from 'drizzle-orm/pg-core';\n\n" + string.Join("\n\n", tables.Select(table => $"export const {Camel(table.Name)} = pgTable('{table.Name}', {{\n" + string.Join("\n", table.Columns.Select(c => $"  {Camel(c.Name)}: {(NormalizedType(c.RawType) switch { "int" => "integer", "bigint" => "bigint", "boolean" => "boolean", "decimal" or "float" => "numeric", "datetime" => "timestamp", "json" => "jsonb", _ => "text" })}('{c.Name}'){(c.Primary ? ".primaryKey()" : "")}{(c.Required ? ".notNull()" : "")},")) + "\n});"));
    /// <summary>
    /// The type written is the normalized kind name. nullable is true only when the column is
    /// neither NOT NULL nor primary.
    /// </summary>
    private static string TypeOrm(IEnumerable<Table> tables) => "import { Entity, PrimaryColumn, Column } from 'typeorm';\n\n" + string.Join("\n\n", tables.Select(table => $"@Entity({{ name: '{table.Name}' }})\nexport class {Pascal(table.Name)} {{\n" + string.Join("\n\n", table.Columns.Select(c => $"  @{(c.Primary ? "PrimaryColumn" : "Column")}({{ name: '{c.Name}', type: '{NormalizedType(c.RawType)}', nullable: {(!c.Required && !c.Primary).ToString().ToLowerInvariant()} }})\n  {Camel(c.Name)}!: {TsType(c)};")) + "\n}"));
    /// <summary>
    /// C# formats the bools put into primary_key and nullable as True and False, which are also the
    /// Python literals. Nullable columns get the | None annotation, matching nullable=True.
    /// </summary>
    private static string SqlAlchemy(IEnumerable<Table> tables) => "from datetime import datetime\nfrom sqlalchemy.orm import DeclarativeBase, Mapped, mapped_column\nfrom sqlalchemy import BigInteger, Integer, String, Boolean, Numeric, DateTime, JSON, LargeBinary\n\nclass Base(DeclarativeBase):\n    pass\n\n" + string.Join("\n\n", tables.Select(table => $"class {Pascal(table.Name)}(Base):\n    __tablename__ = \"{table.Name}\"\n" + string.Join("\n", table.Columns.Select(c => { var (n, a) = NormalizedType(c.RawType) switch { "int" => ("int", "Integer"), "bigint" => ("int", "BigInteger"), "boolean" => ("bool", "Boolean"), "decimal" or "float" => ("float", "Numeric"), "datetime" => ("datetime", "DateTime"), "json" => ("dict", "JSON"), "bytes" => ("bytes", "LargeBinary"), _ => ("str", "String") }; return $"    {c.Name}: Mapped[{n}{(c.Required || c.Primary ? "" : " | None")}] = mapped_column({a}, primary_key={c.Primary}, nullable={!c.Required && !c.Primary})".Replace("True","True",StringComparison.Ordinal).Replace("False","False",StringComparison.Ordinal); }))));

    /// <summary>
    /// Compares two DDL snapshots by table and column name, ignoring case, and writes forward SQL.
    /// Drops appear only as commented-out statements.
    /// </summary>
    private static ToolResult Migration(string input, string secondary, ToolOptions options)
    {
        var previous = DdlTables(Require(Value(options, input, "sqlmigration-before")));
        var fresh = DdlTables(Require(Value(options, secondary, "sqlmigration-after")));
        // Only the exact value mysql switches the dialect; anything else, including MySQL in other
        // cases, gets Postgres syntax.
        var mysql = options.Value("sqlmigration-dialect", "postgres") == "mysql";
        var quote = mysql ? "`" : "\"";
        // Doubles any embedded quote character, so the name a"b is written as "a""b" in Postgres
        // mode.
        string Q(string value) => $"{quote}{value.Replace(quote, quote + quote, StringComparison.Ordinal)}{quote}";
        // ToDictionary throws ArgumentException if one snapshot names the same table twice,
        // ignoring case.
        var previousMap = previous.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase); var freshMap = fresh.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        var statements = new List<string>(); int additions = 0, changes = 0, destructive = 0;
        // Tables are visited in name order, so the same inputs always give the same output.
        foreach (var table in freshMap.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The columns of a new table are written from name, raw type, NOT NULL and PRIMARY
            // KEY.
            if (!previousMap.TryGetValue(table.Name, out var old)) { statements.Add($"-- Added table: {table.Name}\nCREATE TABLE {Q(table.Name)} (\n  " + string.Join(",\n  ", table.Columns.Select(c => $"{Q(c.Name)} {c.RawType}{(c.Required ? " NOT NULL" : "")}{(c.Primary ? " PRIMARY KEY" : "")}")) + "\n);"); additions++; continue; }
            var oldColumns = old.Columns.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase); var nextColumns = table.Columns.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var column in nextColumns.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) if (oldColumns.TryGetValue(column.Name, out var original)) {
                // Types compare without case, so a change from INT to int is no change. MySQL's
                // MODIFY COLUMN restates the type and NOT NULL, while Postgres changes only the
                // type.
                if (!string.Equals(original.RawType, column.RawType, StringComparison.OrdinalIgnoreCase)) { statements.Add(mysql ? $"ALTER TABLE {Q(table.Name)} MODIFY COLUMN {Q(column.Name)} {column.RawType}{(column.Required ? " NOT NULL" : "")};" : $"ALTER TABLE {Q(table.Name)} ALTER COLUMN {Q(column.Name)} TYPE {column.RawType};"); changes++; }
                // Nullability is a separate check, so a column whose type and NOT NULL both change
                // yields two statements and counts as two changes.
                if (original.Required != column.Required) { statements.Add(mysql ? $"ALTER TABLE {Q(table.Name)} MODIFY COLUMN {Q(column.Name)} {column.RawType}{(column.Required ? " NOT NULL" : " NULL")};" : $"ALTER TABLE {Q(table.Name)} ALTER COLUMN {Q(column.Name)} {(column.Required ? "SET" : "DROP")} NOT NULL;"); changes++; }
            } else { statements.Add($"ALTER TABLE {Q(table.Name)} ADD COLUMN {Q(column.Name)} {column.RawType}{(column.Required ? " NOT NULL" : "")};"); additions++; }
            // Removed columns count as destructive but are written as SQL comments, so running the
            // script drops nothing.
            foreach (var column in oldColumns.Values.Where(c => !nextColumns.ContainsKey(c.Name))) { statements.Add($"-- DESTRUCTIVE: review before enabling this statement.\n-- ALTER TABLE {Q(table.Name)} DROP COLUMN {Q(column.Name)};"); destructive++; }
        }
        // Removed tables are appended after every added or changed table and are also commented
        // out.
        foreach (var table in previousMap.Values.Where(x => !freshMap.ContainsKey(x.Name))) { statements.Add("-- DESTRUCTIVE: review before enabling this statement.\n-- DROP TABLE " + Q(table.Name) + ";"); destructive++; }
        // A run with no differences still returns one comment line, so the output is never blank.
        if (statements.Count == 0) statements.Add("-- No structural changes were found between these CREATE TABLE snapshots.");
        return new(string.Join("\n\n", statements) + "\n", $"Migration: {additions} added, {changes} changed, {destructive} destructive change(s)");
    }

    /// <summary>
    /// Builds Markdown release notes from pasted diff or log text. It collects file paths from diff
    /// headers, a breaking-change flag, and subject lines grouped by conventional-commit type.
    /// </summary>
    private static ToolResult ReleaseNotes(string input, ToolOptions options)
    {
        var diff = Require(Value(options, input, "gitrelease-source"));
        // The b/ path is kept, so a renamed file is listed under its new name. The set drops
        // repeats.
        var files = Regex.Matches(diff, @"^diff --git a/(.+?) b/(.+)$", RegexOptions.Multiline).Select(x => x.Groups[2].Value).ToHashSet(StringComparer.Ordinal);
        // The flag is set by BREAKING CHANGE or BREAKING-CHANGE anywhere, or by any line that has
        // !: followed by whitespace, such as feat(api)!: drop v1.
        var breaking = Regex.IsMatch(diff, "BREAKING[ -]CHANGE|^[^\\n]*!:\\s", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal) { ["Added"] = [], ["Fixed"] = [], ["Changed"] = [], ["Security"] = [], ["Other"] = [] };
        // Every non-empty line is a candidate subject; the indent git log gives a message and an
        // optional 7–40 hex hash prefix are dropped, and the conventional type, scope and "!" are
        // optional.
        var hunk = false;
        // Group 1 is the type, group 2 the bang and group 3 the subject. A line with no known type
        // still matches, with group 1 empty. For example, a1b2c3d fix(parser): handle empty input
        // gives type fix and subject handle empty input.
        var commitPattern = new Regex(@"^[ \t]*(?:[a-f0-9]{7,40}\s+)?(?:(feat|fix|docs|refactor|perf|test|build|ci|chore|security)(?:\([^)]+\))?(!)?\s*:\s*)?([^\n]+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        foreach (Match match in commitPattern.Matches(diff))
        {
            // Diff headers (file modes included), hunk lines, added, removed and unchanged context
            // lines, "\ No newline" markers and git log metadata are skipped, so only message-like
            // lines remain. A hunk runs from its @@ line to the next diff or commit header.
            if (match.Value.StartsWith("@@", StringComparison.Ordinal)) hunk = true; else if (match.Value.StartsWith("diff --git", StringComparison.Ordinal) || match.Value.StartsWith("commit ", StringComparison.Ordinal)) hunk = false;
            // The hunk test looks at the untrimmed line, where context lines start with a space.
            // The other tests run on the subject after the indent, hash and type are removed.
            var subject = match.Groups[3].Value.Trim(); if (subject.Length == 0 || (hunk && match.Value[0] is ' ' or '\\') || Regex.IsMatch(subject, "^(?:(?:new|deleted) file mode|old mode|new mode) ") || subject.StartsWith("diff --git", StringComparison.Ordinal) || subject.StartsWith("index ", StringComparison.Ordinal) || subject.StartsWith("+++", StringComparison.Ordinal) || subject.StartsWith("---", StringComparison.Ordinal) || subject.StartsWith("@@", StringComparison.Ordinal) || subject.StartsWith("+", StringComparison.Ordinal) || subject.StartsWith("-", StringComparison.Ordinal) || subject.StartsWith("Author:", StringComparison.Ordinal) || subject.StartsWith("Date:", StringComparison.Ordinal) || subject.StartsWith("commit ", StringComparison.Ordinal)) continue;
            // Only feat, fix and security get their own sections. Other known types go to Changed
            // and untyped lines go to Other.
            var kind = match.Groups[1].Value.ToLowerInvariant(); var bucket = kind switch { "feat" => "Added", "fix" => "Fixed", "security" => "Security", "perf" or "docs" or "test" or "refactor" or "build" or "chore" or "ci" => "Changed", _ => "Other" };
            // Within a section an exact repeat is kept once, in the order first seen.
            if (!groups[bucket].Contains(subject, StringComparer.Ordinal)) groups[bucket].Add(subject);
        }
        // The breaking section is one reminder line and does not list which commits carried the
        // marker.
        var output = new List<string> { "# Release Notes" }; if (breaking) output.AddRange(["", "## Breaking Changes", "- Review BREAKING CHANGE markers before release."]);
        // Sections always print in this fixed order, and empty sections are left out.
        foreach (var heading in new[] { "Added", "Fixed", "Changed", "Security", "Other" }) if (groups[heading].Count > 0) { output.Add(""); output.Add("## " + heading); output.AddRange(groups[heading].Select(x => "- " + x)); }
        if (files.Count > 0) { output.Add(""); output.Add("## Files Changed"); output.AddRange(files.Order().Select(x => "- `" + x + "`")); }
        // The change count is the sum of the deduplicated subjects across all sections.
        var notes = string.Join(Environment.NewLine, output); return new(notes, $"Generated release notes · {groups.Values.Sum(x => x.Count)} change(s), {files.Count} file(s){(breaking ? ", breaking change" : "")}");
    }

    /// <summary>
    /// Required comes only from NOT NULL; primary-key status is kept apart, and the generators
    /// treat primary columns as non-nullable. Reference holds the target table and column with any
    /// schema removed.
    /// </summary>
    private sealed record Column(string Name, string RawType, bool Required, bool Primary, string? DefaultValue, (string Table, string Column)? Reference);
    private sealed record Table(string Name, List<Column> Columns);

    /// <summary>
    /// Accepts one optional leading v or V followed by a strict Semantic Version. Core numbers may
    /// not have leading zeros, a dotted prerelease follows -, and build metadata follows +. For
    /// example, v2.4.1-beta.2+build.19 gives 2, 4, 1, [beta, 2] and [build, 19].
    /// </summary>
    private static VersionValue ParseVersion(string raw)
    {
        var match = Regex.Match(Regex.Replace(raw.Trim(), "^[vV]", ""), "^(0|[1-9]\\d*)\\.(0|[1-9]\\d*)\\.(0|[1-9]\\d*)(?:-([0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*))?(?:\\+([0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*))?$");
        if (!match.Success) throw new ArgumentException("Enter a valid Semantic Version such as 2.4.1-beta.2+build.19.");
        // A core number too large for int makes int.Parse throw OverflowException instead of the
        // ArgumentException above.
        return new(int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), int.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture), match.Groups[4].Success ? match.Groups[4].Value.Split('.') : [], match.Groups[5].Success ? match.Groups[5].Value.Split('.') : []);
    }

    /// <summary>
    /// Returns null when there is nothing to check (empty, * or latest), otherwise whether any
    /// ||-separated alternative passes. Inside one alternative every whitespace-separated
    /// comparator must pass, so &gt;=1.2.0 &lt;2.0.0 works as an AND.
    /// </summary>
    private static bool? Matches(VersionValue version, string range)
    {
        var input = range.Trim();
        if (input.Length == 0 || input == "*" || input.Equals("latest", StringComparison.OrdinalIgnoreCase)) return null;
        foreach (var option in input.Split("||", StringSplitOptions.TrimEntries))
        {
            var passes = true;
            foreach (var token in option.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
            {
                // The operator must touch its version. A lone >= is its own token, and its
                // leftover = fails to parse as a version.
                var match = Regex.Match(token, @"^(<=|>=|<|>|=|\^|~)?(.+)$"); if (!match.Success) throw new ArgumentException("Unsupported SemVer range token: " + token);
                // A bare version means equality. Build metadata is ignored in the comparison, so
                // =1.0.0 matches 1.0.0+abc.
                var op = match.Groups[1].Success ? match.Groups[1].Value : "="; var value = ParseVersion(match.Groups[2].Value); var cmp = version.CompareTo(value);
                // Caret raises the leftmost nonzero part: ^1.2.3 allows versions below 2.0.0,
                // ^0.2.3 below 0.3.0 and ^0.0.3 below 0.0.4. Tilde raises the minor part, so
                // ~1.2.3 stops before 1.3.0.
                if (op == "^") { var upper = value.Major > 0 ? new VersionValue(value.Major + 1, 0, 0, [], []) : value.Minor > 0 ? new(0, value.Minor + 1, 0, [], []) : new(0, 0, value.Patch + 1, [], []); passes &= cmp >= 0 && version.CompareTo(upper) < 0; }
                else if (op == "~") { var upper = new VersionValue(value.Major, value.Minor + 1, 0, [], []); passes &= cmp >= 0 && version.CompareTo(upper) < 0; }
                else passes &= op switch { ">" => cmp > 0, ">=" => cmp >= 0, "<" => cmp < 0, "<=" => cmp <= 0, _ => cmp == 0 };
            }
            // The first alternative that passes ends the search.
            if (passes) return true;
        }
        return false;
    }

    /// <summary>
    /// The version must not be blank, but the range may be. A blank range makes Matches return
    /// null, which leaves the range lines out.
    /// </summary>
    private static ToolResult SemanticVersion(string input, string secondary, ToolOptions options)
    {
        var raw = Require(Value(options, input, "semver-version")); var range = Value(options, secondary, "semver-range"); var version = ParseVersion(raw); var result = Matches(version, range);
        // Version shows the input as typed, while Normalized drops the v prefix and any
        // surrounding spaces.
        var lines = new List<string> { "Version: " + raw, "Normalized: " + version.Normalized, $"Components: {version.Major}.{version.Minor}.{version.Patch}", "Release: " + (version.Pre.Length == 0 ? "stable" : "prerelease (" + string.Join('.', version.Pre) + ")") };
        if (version.Build.Length > 0) lines.Add("Build: " + string.Join('.', version.Build)); if (result is not null) { lines.Add("Range: " + range); lines.Add("Range result: " + (result.Value ? "PASS" : "FAIL")); }
        return new(string.Join(Environment.NewLine, lines), "Inspected SemVer " + version.Normalized + (result is null ? "" : " · range " + (result.Value ? "PASS" : "FAIL")));
    }

    /// <summary>
    /// Ordering follows Semantic Version precedence on the core and prerelease parts. Build is
    /// carried only for display.
    /// </summary>
    private sealed record VersionValue(int Major, int Minor, int Patch, string[] Pre, string[] Build) : IComparable<VersionValue>
    {
        /// <summary>
        /// Rebuilt from the parts, so it never has the v prefix; build metadata is kept.
        /// </summary>
        public string Normalized => $"{Major}.{Minor}.{Patch}" + (Pre.Length == 0 ? "" : "-" + string.Join('.', Pre)) + (Build.Length == 0 ? "" : "+" + string.Join('.', Build));
        public int CompareTo(VersionValue? other)
        {
            if (other is null) return 1; var core = Major != other.Major ? Major.CompareTo(other.Major) : Minor != other.Minor ? Minor.CompareTo(other.Minor) : Patch.CompareTo(other.Patch); if (core != 0) return core;
            // With equal cores, a release ranks above any of its prereleases, so 1.0.0 is greater
            // than 1.0.0-rc.1.
            if (Pre.Length == 0 || other.Pre.Length == 0) return Pre.Length == other.Pre.Length ? 0 : Pre.Length == 0 ? 1 : -1;
            // Identifiers are compared in pairs. All-digit ones compare as numbers, digits rank
            // below letters, and the rest compare ordinally. A shorter list that matches so far
            // ranks lower, so alpha < alpha.1 < beta.2 < beta.11. NumberStyles.None accepts digits
            // only, and a digit run too large for int is compared as text.
            for (var i = 0; i < Math.Max(Pre.Length, other.Pre.Length); i++) { if (i >= Pre.Length) return -1; if (i >= other.Pre.Length) return 1; if (Pre[i] == other.Pre[i]) continue; var leftNumber = int.TryParse(Pre[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var left); var rightNumber = int.TryParse(other.Pre[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var right); if (leftNumber && rightNumber) return left.CompareTo(right); if (leftNumber != rightNumber) return leftNumber ? -1 : 1; return string.CompareOrdinal(Pre[i], other.Pre[i]); }
            // Reached only when both lists have the same length and every identifier is equal.
            return 0;
        }
    }
}
