/*
 * Runs the data tools in two ways. A SQL query can run over an uploaded file through a native
 * DuckDB session. Or a recipe can run, whose JSON steps each turn the current text into the next
 * text. RunDataRecipe first handles the editing and storage actions; for any other action it runs
 * the steps in order over the source and wraps a failing step's error with the step's number.
 * RecipeStep hands each operation to JSON, CSV, YAML, Base64, URL, regex or redaction helpers. The
 * YAML reader is a set of recursive functions that share one line list and a position cursor
 * passed by ref.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

/// <summary>
/// Data Lab runs SQL over one uploaded file through DuckDB; Data Recipe runs a list of text
/// operations over a source and keeps recipes in DataRecipeStore.
/// </summary>
public static partial class ToolEngine
{
    /// <summary>
    /// The steps the app shows in a new Data Recipe; also the fallback when no steps are sent.
    /// </summary>
    const string DefaultRecipeSteps = "[{\"type\":\"parse-json\",\"options\":{}},{\"type\":\"redact-secrets\",\"options\":{\"keys\":\"password, secret, token, apiKey, authorization, credential\"}}]";

    /// <summary>
    /// Only the first uploaded file is used. Its lowercased extension names the temporary copy and
    /// is passed to Materialize.
    /// </summary>
    static ToolResult RunDataLab(string input, ToolOptions options)
    {
        var query = options.Value("datalab-query", input);
        if (!options.Files.TryGetValue("datalab-file", out var files) || files.Count == 0)
            throw new ArgumentException("Choose a CSV, TSV, TXT, JSON, NDJSON, JSONL or Parquet file to query.");
        if (string.IsNullOrWhiteSpace(query)) throw new ArgumentException("Enter a SQL query over the table data, for example SELECT * FROM data LIMIT 200;");
        var extension = Path.GetExtension(files[0].Name).TrimStart('.').ToLowerInvariant();
        // The folder is created for the current user only, and is removed with the file after the run.
        var folder = Directory.CreateTempSubdirectory("dradato-datalab-");
        DuckDbTable table;
        try
        {
            var path = Path.Combine(folder.FullName, "data." + extension);
            File.WriteAllBytes(path, files[0].Data);
            // The using var scope ends with the try block, so the session is disposed before the
            // finally deletes the folder.
            using var session = new DuckDbNativeSession();
            session.Materialize(path, extension);
            // table is assigned inside try but read after it. If any step throws, the folder is
            // still deleted and the exception propagates.
            table = session.Query(query);
        }
        finally { folder.Delete(true); }
        // Null cells become empty strings, and a header row of column names is put before the data
        // rows.
        var lines = table.Rows.Select(row => string.Join(",", row.Select(cell => DataFormatNativeTools.CsvCell(cell ?? ""))));
        return new(string.Join(Environment.NewLine, lines.Prepend(string.Join(",", table.Columns.Select(DataFormatNativeTools.CsvCell)))),
            $"Query returned {table.Rows.Count} row(s) and {table.Columns.Count} column(s)");
    }

    static ToolResult RunDataRecipe(string input, ToolOptions options)
    {
        var name = options.Value("recipe-name").Trim();
        var selected = options.Value("recipe-saved-list");
        switch (options.ActionId)
        {
            case "recipe-add-step":
                // An unmatched id leaves the default entry, whose null Operation is refused. The
                // new step gets an empty options object.
                var operation = DataRecipeStore.Operations.FirstOrDefault(item => item.Operation == options.Value("recipe-operation", "parse-json"));
                if (operation.Operation is null) throw new ArgumentException("Choose an operation to add as a step.");
                var steps = RecipeSteps(options);
                steps.Add(new JsonObject { ["type"] = operation.Operation, ["options"] = new JsonObject() });
                // Returns the whole recipe document with the step appended; steps are numbered
                // from 1.
                return new(RecipeDocument(name, steps), $"Added step {steps.Count}: {operation.Label}");
            case "recipe-save":
                var saved = DataRecipeStore.Save(name, RecipeDocument(name, RecipeSteps(options)), selected);
                return new(saved.Payload, $"Saved recipe {saved.Name}");
            case "recipe-load":
                var loaded = DataRecipeStore.Load(selected);
                return new(loaded.Payload, $"Loaded recipe {loaded.Name}");
            case "recipe-delete":
                var deleted = DataRecipeStore.Delete(selected);
                return new($"Deleted the recipe \"{deleted.Name}\".", "Recipe deleted");
            case "recipe-export":
                return new(RecipeDocument(name, RecipeSteps(options)), "Recipe exported as JSON");
        }
        // The source is an uploaded file read as UTF-8; failing that, a non-empty recipe-input
        // value; failing that, the tool input. Any ActionId not handled above reaches this point.
        var text = options.Files.TryGetValue("recipe-source-file", out var files) && files.Count > 0
            ? Encoding.UTF8.GetString(files[0].Data)
            : options.Value("recipe-input") is { Length: > 0 } typed ? typed : input;
        if (text.Length == 0) throw new ArgumentException("Enter the source text or choose a source file to run the recipe on.");
        var run = RecipeSteps(options);
        var types = new List<string>();
        for (var index = 0; index < run.Count; index++)
        {
            // A step that is not an object, or whose type is not a string, gets the empty type. It
            // then fails the check below, with its step number.
            var type = (run[index] as JsonObject)?["type"] is JsonValue value && value.TryGetValue<string>(out var found) ? found : "";
            if (!DataRecipeStore.Operations.Any(item => item.Operation == type))
                throw new ArgumentException($"Step {index + 1} has the unknown operation \"{type}\". Use one of the operations listed under Step to add.");
            var stepOptions = (run[index] as JsonObject)?["options"] as JsonObject;
            // Each step's output becomes the next step's input. A missing option, or a step with
            // no options object, takes the default that RecipeStep gives.
            try { text = RecipeStep(type, text, (key, fallback) => stepOptions?[key]?.ToString() ?? fallback); }
            catch (Exception exception) when (exception is ArgumentException or JsonException or FormatException or InvalidOperationException or RegexMatchTimeoutException)
            {
                // Only the listed exception types are wrapped again with the step number and type,
                // keeping the original as the inner exception. Other exceptions propagate
                // unchanged.
                throw new ArgumentException($"Step {index + 1} ({type}) failed: {exception.Message}", exception);
            }
            types.Add(type);
        }
        return new(text, types.Count == 0 ? "Recipe has no steps · source unchanged" : $"Ran {types.Count} step(s): {string.Join(" → ", types)}");
    }

    /// <summary>
    /// The steps textarea holds a JSON array; an empty one is a recipe without steps.
    /// </summary>
    static JsonArray RecipeSteps(ToolOptions options)
    {
        var steps = options.Value("recipe-steps", DefaultRecipeSteps);
        if (string.IsNullOrWhiteSpace(steps)) return [];
        // A valid document that is not an array, such as an object or the literal null, is refused
        // in the same way as invalid JSON.
        try { return JsonNode.Parse(steps) as JsonArray ?? throw new JsonException(); }
        catch (JsonException) { throw new ArgumentException("Enter the recipe steps as a JSON array such as [{\"type\":\"trim\",\"options\":{}}]."); }
    }

    /// <summary>
    /// RecipeSteps parses a fresh array on each call. This matters here because a JsonNode can have
    /// only one parent.
    /// </summary>
    static string RecipeDocument(string name, JsonArray steps) =>
        new JsonObject { ["format"] = "dradato-data-recipe", ["name"] = name, ["steps"] = steps }.ToJsonString(FeaturedNativeTools.Indented);

    /// <summary>
    /// Maps the current text to the next through one operation. The JSON operations parse the text
    /// first and write a JSON null result as null. base64-decode trims its input first, url-decode
    /// also turns + into a space, and normalize-lines replaces CRLF before a lone CR, so each CRLF
    /// yields one line feed, not two.
    /// </summary>
    static string RecipeStep(string type, string text, Func<string, string, string> option) => type switch
    {
        "parse-json" => ParseJson(text)?.ToJsonString(FeaturedNativeTools.Indented) ?? "null",
        "sort-json" => SortJson(ParseJson(text))?.ToJsonString(FeaturedNativeTools.Indented) ?? "null",
        "jsonpath" => JsonPath(ParseJson(text), option("path", "$")),
        "json-to-csv" => JsonToCsv(ParseJson(text)),
        "csv-to-json" => DataFormatNativeTools.Run("csvconverter", text, new ToolOptions()).Output,
        "json-to-yaml" => string.Join(Environment.NewLine, YamlLines(ParseJson(text), "")),
        "yaml-to-json" => YamlToJson(text)?.ToJsonString(FeaturedNativeTools.Indented) ?? "null",
        "base64-encode" => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)),
        "base64-decode" => Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim())),
        "url-encode" => Uri.EscapeDataString(text),
        "url-decode" => WebUtility.UrlDecode(text),
        "regex-replace" => Regex.Replace(text, option("pattern", "") is { Length: > 0 } pattern ? pattern : throw new ArgumentException("Enter a pattern option for the step."), option("replacement", "")),
        "redact-secrets" => Redact(ParseJson(text), option("keys", "password, secret, token, apiKey, authorization, credential")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))?.ToJsonString(FeaturedNativeTools.Indented) ?? "null",
        "trim" => text.Trim(),
        "normalize-lines" => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'),
        _ => throw new ArgumentException("Unknown operation " + type)
    };

    /// <summary>
    /// Throws JsonException on invalid text, which the recipe loop wraps again with the step
    /// number.
    /// </summary>
    static JsonNode? ParseJson(string text) => JsonNode.Parse(text);

    /// <summary>
    /// Object keys are sorted ordinally at every depth, while array order is kept. Scalars are
    /// deep-cloned because a node already attached to the input tree cannot be added to the new
    /// one.
    /// </summary>
    static JsonNode? SortJson(JsonNode? node) => node switch
    {
        JsonObject value => new JsonObject(value.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => KeyValuePair.Create(pair.Key, SortJson(pair.Value)))),
        JsonArray value => new JsonArray([.. value.Select(SortJson)]),
        _ => node?.DeepClone()
    };

    /// <summary>
    /// Reads $.name.other[0] paths; a string result is returned as plain text, anything else as JSON.
    /// </summary>
    static string JsonPath(JsonNode? root, string path)
    {
        // The whole path is checked first. $.requests[0].id splits into .requests, [0] and .id,
        // and $ alone returns the root.
        if (!Regex.IsMatch(path, @"^\$(?:\.[^.\[\]]+|\[\d+\])*$")) throw new ArgumentException($"Enter the path option as a dot and index path such as $.requests[0].id, not {path}.");
        var node = root;
        foreach (Match part in Regex.Matches(path, @"\.([^.\[\]]+)|\[(\d+)\]"))
        {
            // A missing key, a node of the wrong kind or an index past the end stops with an
            // error. A property holding null leaves node null, so any further part then fails.
            if (part.Groups[1].Success && node is JsonObject obj && obj.TryGetPropertyValue(part.Groups[1].Value, out var child)) node = child;
            else if (part.Groups[2].Success && node is JsonArray array && int.TryParse(part.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var at) && at < array.Count) node = array[at];
            else throw new ArgumentException($"Nothing in the JSON matches {path}.");
        }
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString(FeaturedNativeTools.Indented) ?? "null";
    }

    static string JsonToCsv(JsonNode? root)
    {
        if (root is not JsonArray rows || rows.Any(row => row is not JsonObject))
            throw new ArgumentException("Enter a JSON array of objects to convert to CSV.");
        // Headers are every key of every row, in the order first seen. For [{"a":1},{"b":"x"}] the
        // output is a,b then 1, then ,x.
        var headers = rows.SelectMany(row => ((JsonObject)row!).Select(pair => pair.Key)).Distinct(StringComparer.Ordinal).ToList();
        // A missing key or a JSON null gives an empty cell, a string gives its raw text, and
        // anything else gives compact JSON.
        string Cell(JsonNode? node) => node is null ? "" : node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node.ToJsonString(FeaturedNativeTools.Compact);
        return string.Join(Environment.NewLine, rows.Select(row => string.Join(",", headers.Select(header => DataFormatNativeTools.CsvCell(Cell(((JsonObject)row!)[header])))))
            .Prepend(string.Join(",", headers.Select(DataFormatNativeTools.CsvCell))));
    }

    /// <summary>
    /// Strings are written as JSON string literals, which YAML reads as double-quoted scalars.
    /// </summary>
    static IEnumerable<string> YamlLines(JsonNode? node, string pad)
    {
        // Empty objects and arrays are written inline as {} and [], not as blocks.
        static bool Nested(JsonNode? child) => child is JsonObject { Count: > 0 } or JsonArray { Count: > 0 };
        static string Scalar(JsonNode? child) => child is null ? "null" : child is JsonObject ? "{}" : child is JsonArray ? "[]" : child.ToJsonString(FeaturedNativeTools.Compact);
        if (node is JsonObject { Count: > 0 } obj)
            foreach (var (key, value) in obj)
            {
                // A key that is not a plain identifier, such as a b or 1x, is written as a quoted
                // JSON string.
                var label = Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_-]*$") ? key : JsonSerializer.Serialize(key, FeaturedNativeTools.Compact);
                if (!Nested(value)) { yield return pad + label + ": " + Scalar(value); continue; }
                yield return pad + label + ":";
                foreach (var line in YamlLines(value, pad + "  ")) yield return line;
            }
        else if (node is JsonArray { Count: > 0 } array)
            foreach (var item in array)
            {
                if (!Nested(item)) { yield return pad + "- " + Scalar(item); continue; }
                var first = true;
                foreach (var line in YamlLines(item, pad + "  "))
                {
                    // The first line of the nested block has its pad + 2 indent replaced by the
                    // dash. For example, [{"a":1,"b":2}] gives "- a: 1" and then "  b: 2".
                    yield return first ? pad + "- " + line[(pad.Length + 2)..] : line;
                    first = false;
                }
            }
        else yield return pad + Scalar(node);
    }

    /// <summary>
    /// Reads block YAML: mappings, lists (of scalars, mappings or lists) and scalars. Flow values
    /// are read only when they are also valid JSON.
    /// </summary>
    static JsonNode? YamlToJson(string text)
    {
        var lines = new List<(int Indent, string Content, int Number)>();
        var source = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var index = 0; index < source.Length; index++)
        {
            // Comments and trailing spaces are removed first. Blank lines and the --- and ...
            // markers are skipped, the indent counts leading spaces only, and 1-based line numbers
            // are kept for error messages.
            var content = YamlComment(source[index]).TrimEnd();
            if (content.Trim() is "" or "---" or "...") continue;
            lines.Add((content.Length - content.TrimStart(' ').Length, content.TrimStart(' '), index + 1));
        }
        if (lines.Count == 0) throw new ArgumentException("Enter YAML to convert.");
        var position = 0;
        var result = YamlBlock(lines, ref position, lines[0].Indent);
        if (position < lines.Count) throw new ArgumentException($"Line {lines[position].Number}: unexpected indentation.");
        return result;
    }

    /// <summary>
    /// Cuts a # comment that starts the line or follows a space, outside a quoted scalar.
    /// </summary>
    static string YamlComment(string line)
    {
        var quote = '\0';
        for (var index = 0; index < line.Length; index++)
        {
            // A quote opens only at the start of the line or after a space, [, { or comma, and
            // closes at the next matching character. A # inside such a quote is kept, and so is a
            // # that does not follow a space, as in a#b.
            if (quote != '\0') { if (line[index] == quote) quote = '\0'; }
            else if (line[index] is '"' or '\'' && (index == 0 || line[index - 1] is ' ' or '[' or '{' or ',')) quote = line[index];
            else if (line[index] == '#' && (index == 0 || line[index - 1] == ' ')) return line[..index];
        }
        return line;
    }

    static bool YamlItem(string content) => content == "-" || content.StartsWith("- ", StringComparison.Ordinal);

    static JsonNode? YamlBlock(List<(int Indent, string Content, int Number)> lines, ref int position, int indent)
    {
        if (YamlItem(lines[position].Content))
        {
            var list = new JsonArray();
            // List items are read while lines keep this exact indent and start with a dash. A line
            // with less or more indent ends the list.
            while (position < lines.Count && lines[position].Indent == indent && YamlItem(lines[position].Content))
            {
                var item = lines[position].Content[1..].TrimStart();
                // itemIndent is the column where the item's content starts. "- name: a" at indent
                // 2 gives 2 + 1 + 1 = 4, so a following "age: 3" at indent 4 joins the same
                // mapping.
                var itemIndent = indent + 1 + (lines[position].Content.Length - 1 - item.Length);
                // A bare dash takes the more indented block below it as its value, or null if
                // there is none.
                if (item.Length == 0) { position++; list.Add(YamlChild(lines, ref position, indent)); }
                else if (YamlItem(item) || YamlKey(item) is not null)
                {
                    // The item's content starts a block at its own column, e.g. "- name: a" or "- - 1".
                    lines[position] = (itemIndent, item, lines[position].Number);
                    list.Add(YamlBlock(lines, ref position, itemIndent));
                }
                else { list.Add(YamlScalar(item)); position++; }
            }
            return list;
        }
        if (YamlKey(lines[position].Content) is null)
            return lines.Count - position == 1 ? YamlScalar(lines[position++].Content) : throw new ArgumentException($"Line {lines[position].Number}: expected key: value.");
        var map = new JsonObject();
        while (position < lines.Count && lines[position].Indent == indent)
        {
            var (key, rest) = YamlKey(lines[position].Content) ?? throw new ArgumentException($"Line {lines[position].Number}: expected key: value.");
            // Duplicate keys are refused rather than overwritten.
            if (map.ContainsKey(key)) throw new ArgumentException($"Line {lines[position].Number}: duplicate key {key}.");
            position++;
            // A list under a key may sit at the key's own indent.
            map[key] = rest.Length > 0 ? YamlScalar(rest)
                : position < lines.Count && lines[position].Indent == indent && YamlItem(lines[position].Content) ? YamlBlock(lines, ref position, indent)
                : YamlChild(lines, ref position, indent);
        }
        return map;
    }

    /// <summary>
    /// Only a more indented next line is a child, and its own indent becomes the block's indent.
    /// Otherwise the value is null, as for key: at the end of the input.
    /// </summary>
    static JsonNode? YamlChild(List<(int Indent, string Content, int Number)> lines, ref int position, int indent) =>
        position < lines.Count && lines[position].Indent > indent ? YamlBlock(lines, ref position, lines[position].Indent) : null;

    static (string Key, string Value)? YamlKey(string content)
    {
        var match = Regex.Match(content, @"^(""(?:[^""\\]|\\.)*""|'(?:[^']|'')*'|[^""'#\[\]{}:][^:]*?)\s*:(?:\s+(.*))?$");
        if (!match.Success) return null;
        var key = match.Groups[1].Value;
        // Quoted keys are decoded through YamlScalar. A plain key such as true or 123 decodes to
        // something other than a string, so it keeps its raw text.
        return (YamlScalar(key) is JsonValue value && value.TryGetValue<string>(out var text) ? text : key, match.Groups[2].Value.Trim());
    }

    static JsonNode? YamlScalar(string value)
    {
        // Double-quoted scalars are read as JSON strings, so escapes follow JSON rules and an
        // invalid one throws.
        if (value.StartsWith('"')) return JsonValue.Create(JsonSerializer.Deserialize<string>(value));
        if (value.StartsWith('\'') && value.EndsWith('\'') && value.Length > 1) return JsonValue.Create(value[1..^1].Replace("''", "'", StringComparison.Ordinal));
        if (value is "~" or "null" or "Null" or "NULL") return null;
        if (value is "true" or "True" or "TRUE" or "false" or "False" or "FALSE") return JsonValue.Create(value.Equals("true", StringComparison.OrdinalIgnoreCase));
        if (long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole)) return JsonValue.Create(whole);
        // Integers that fit in long are taken first; larger or fractional numbers fall through to
        // double. A non-finite result, such as NaN, stays a string because JSON cannot hold it.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)) return JsonValue.Create(number);
        // Flow collections must be valid JSON, since JsonNode.Parse throws otherwise.
        if (value.StartsWith('[') || value.StartsWith('{')) return JsonNode.Parse(value);
        return JsonValue.Create(value);
    }

    /// <summary>
    /// Any property whose name contains one of the keys, in any case and at any depth, gets the
    /// value "[REDACTED]".
    /// </summary>
    static JsonNode? Redact(JsonNode? node, string[] keys)
    {
        // The keys are copied to a list first, because assigning obj[key] while enumerating the
        // object would change it during the loop.
        if (node is JsonObject obj)
            foreach (var key in obj.Select(pair => pair.Key).ToList())
            {
                // Matching is by substring in any case, so token also redacts accessToken. The
                // whole value is replaced, even an object, and is not searched further.
                if (keys.Any(secret => key.Contains(secret, StringComparison.OrdinalIgnoreCase))) obj[key] = "[REDACTED]";
                else Redact(obj[key], keys);
            }
        else if (node is JsonArray array)
            foreach (var item in array) Redact(item, keys);
        // The input tree is changed in place and returned.
        return node;
    }
}
