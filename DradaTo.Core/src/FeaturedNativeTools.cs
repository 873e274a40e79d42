/*
 * Runs the dashboard tools listed in Slugs: Run maps each slug to one static method, which returns
 * a ToolResult holding the output text and a one-line summary. Bad input is reported as an
 * ArgumentException whose message is shown to the user; Require and Parse produce most of these.
 * JSON work goes through JsonDocument and the shared Indented and Compact options. No tool keeps
 * state between calls, and HttpRequest only builds text.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

/// <summary>
/// The dashboard's featured tools. The input and secondary arguments are the tool's first two text
/// controls; the mode is the index into the app's mode list for the slug.
/// </summary>
public static class FeaturedNativeTools
{
    /// <summary>
    /// Ordinal comparison, so a slug must match case exactly, and each entry needs a case in Run or
    /// it reaches the NotSupportedException.
    /// </summary>
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "json", "jsondiff", "jwt", "regex", "base64", "env", "logparser", "uuid", "tokencounter", "httprequest" };

    /// <summary>
    /// The uuid count is clamped before the cast, so 0 yields one UUID and 5000 yields 1000.
    /// </summary>
    public static ToolResult Run(string slug, string input, string secondary, ToolOptions options) => slug switch
    {
        "json" => Json(input, options.Mode),
        "jsondiff" => JsonDiff(input, secondary),
        "jwt" => Jwt(input),
        "regex" => RegexTest(input, secondary),
        "base64" => Base64(input, options.Mode),
        "env" => Env(input),
        "logparser" => Logs(input),
        "uuid" => Uuids((int)Math.Clamp(options.Number, 1, 1000), options.Mode == 1),
        "tokencounter" => Tokens(input),
        "httprequest" => HttpRequest(input, secondary, options.Value("httprequest-method", "GET"), options.Value("httprequest-headers", "")),
        _ => throw new NotSupportedException("Unsupported featured tool: " + slug)
    };

    // Relaxed escaping keeps non-ASCII text readable in the output; quotes and control characters
    // are still escaped.
    internal static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Used for minified output, for the values in diff lines and for quoting odd property names.
    /// </summary>
    internal static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Whitespace-only input counts as empty; a valid value is returned untrimmed.
    /// </summary>
    static string Require(string value, string what) => string.IsNullOrWhiteSpace(value) ? throw new ArgumentException($"Enter {what} to process.") : value;

    /// <summary>
    /// The caller owns the returned document and disposes it, which is why every caller holds it in
    /// a using declaration.
    /// </summary>
    static JsonDocument Parse(string text, string what = "Invalid JSON")
    {
        try { return JsonDocument.Parse(text); }
        // JsonException's message carries the line and byte position of the fault.
        catch (JsonException exception) { throw new ArgumentException(what + ": " + exception.Message); }
    }

    static ToolResult Json(string input, int mode)
    {
        // Only the wording of the prompt changes; every mode rejects empty or whitespace-only
        // input.
        var text = Require(input, mode is 2 or 5 ? "text" : "JSON");
        switch (mode)
        {
            // Re-serialising the parsed root without WriteIndented drops all insignificant
            // whitespace, so { "a" : 1 } becomes {"a":1}.
            case 1: { using var document = Parse(text); return new(JsonSerializer.Serialize(document.RootElement, Compact), "Minified JSON"); }
            // Serialising a .NET string yields a quoted JSON literal, so Hi "x" becomes "Hi
            // \"x\"".
            case 2: return new(JsonSerializer.Serialize(text, Compact), "Escaped text as a JSON string");
            case 3:
            {
                // A whole "..." literal loses its quotes; the escapes are decoded either way, so
                // {\"a\":1} gives {"a":1}.
                var trimmed = text.Trim();
                if (trimmed.Length > 1 && trimmed[0] == '"' && trimmed[^1] == '"') text = trimmed[1..^1];
                return new(Regex.Replace(text, @"\\(?:u([0-9a-fA-F]{4})|([""\\/bfnrt]))", match => match.Groups[1].Success
                    ? ((char)int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString()
                    : match.Groups[2].Value switch { "b" => "\b", "f" => "\f", "n" => "\n", "r" => "\r", "t" => "\t", var other => other }), "Unescaped JSON string");
            }
            case 4:
            {
                using var document = Parse(text);
                // A query string needs names, so a root array or scalar is refused here.
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("Enter a JSON object such as {\"a\":1,\"b\":2} to build query parameters.");
                // Strings contribute their decoded text, null an empty value and numbers or
                // booleans their raw JSON, so {"q":"a b","n":1,"x":null} gives q=a%20b&n=1&x=.
                var pairs = document.RootElement.EnumerateObject().Select(property => Uri.EscapeDataString(property.Name) + "=" + Uri.EscapeDataString(property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString()!,
                    JsonValueKind.Null => "",
                    JsonValueKind.Object or JsonValueKind.Array => throw new ArgumentException($"Query parameters need a flat JSON object; \"{property.Name}\" holds an object or array."),
                    _ => property.Value.GetRawText()
                })).ToList();
                return new(string.Join("&", pairs), $"Built {pairs.Count} query parameter(s)");
            }
            case 5: return new(string.Concat(text.Select(character => "\\u" + ((int)character).ToString("x4", CultureInfo.InvariantCulture))), $"Escaped {text.Length} UTF-16 unit(s)");
            case 6:
            {
                var count = 0;
                // The lambda increments count on each match for the summary; other backslash
                // escapes are left as they are.
                var output = Regex.Replace(text, @"\\u([0-9a-fA-F]{4})", match => { count++; return ((char)int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString(); });
                return new(output, $"Decoded {count} \\u escape(s)");
            }
            // Mode 0, and any mode not listed above, pretty-prints.
            default: { using var document = Parse(text); return new(JsonSerializer.Serialize(document.RootElement, Indented), "Formatted JSON"); }
        }
    }

    static ToolResult JsonDiff(string input, string secondary)
    {
        // Both inputs are parsed before comparing, so an error message names the input that
        // failed.
        using var left = Parse(Require(input, "the original JSON"), "Invalid JSON in the first input");
        using var right = Parse(Require(secondary, "the changed JSON in the second input"), "Invalid JSON in the second input");
        var lines = new List<string>();
        int added = 0, removed = 0, changed = 0;
        // Compare appends to lines and raises the counters through the closure, starting from the
        // root path "$".
        Compare("$", left.RootElement, right.RootElement);
        return new(lines.Count == 0 ? "The two JSON documents are equal." : string.Join(Environment.NewLine, lines), $"{added} added · {removed} removed · {changed} changed");

        // A change of kind or of a scalar value falls to the last branch and becomes one change
        // line; DeepEquals keeps equal subtrees silent.
        void Compare(string path, JsonElement before, JsonElement after)
        {
            if (before.ValueKind == JsonValueKind.Object && after.ValueKind == JsonValueKind.Object)
            {
                var afterNames = after.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
                // Properties found on both sides recurse, and those found only in before count as
                // removed.
                foreach (var property in before.EnumerateObject())
                    if (after.TryGetProperty(property.Name, out var value)) Compare(Child(path, property.Name), property.Value, value);
                    else { removed++; lines.Add($"- {Child(path, property.Name)}: {Show(property.Value)}"); }
                foreach (var property in after.EnumerateObject().Where(property => !before.TryGetProperty(property.Name, out _)))
                { added++; lines.Add($"+ {Child(path, property.Name)}: {Show(property.Value)}"); }
            }
            else if (before.ValueKind == JsonValueKind.Array && after.ValueKind == JsonValueKind.Array)
            {
                // Arrays are matched by position, so [1,2] against [0,1,2] reports $[0] 1 → 0,
                // $[1] 2 → 1 and + $[2]: 2.
                var (first, second) = (before.EnumerateArray().ToList(), after.EnumerateArray().ToList());
                for (var index = 0; index < Math.Max(first.Count, second.Count); index++)
                    if (index >= second.Count) { removed++; lines.Add($"- {path}[{index}]: {Show(first[index])}"); }
                    else if (index >= first.Count) { added++; lines.Add($"+ {path}[{index}]: {Show(second[index])}"); }
                    else Compare($"{path}[{index}]", first[index], second[index]);
            }
            else if (!JsonElement.DeepEquals(before, after)) { changed++; lines.Add($"~ {path}: {Show(before)} → {Show(after)}"); }
        }
        // Identifier-like names use dot notation and others a JSON-quoted bracket: $.a, but $["b
        // c"].
        static string Child(string path, string name) => Regex.IsMatch(name, @"^[A-Za-z_$][\w$]*$") ? path + "." + name : path + "[" + JsonSerializer.Serialize(name, Compact) + "]";
        static string Show(JsonElement value) => JsonSerializer.Serialize(value, Compact);
    }

    static ToolResult Jwt(string input)
    {
        // An empty third part is allowed, so a token ending in a dot passes the count check.
        var parts = Require(input, "a JWT").Trim().Split('.');
        if (parts.Length != 3) throw new ArgumentException("Enter a JWT with three dot-separated parts: header.payload.signature.");
        using var header = Parse(Base64Url(parts[0], "header"), "The JWT header is not JSON");
        using var payload = Parse(Base64Url(parts[1], "payload"), "The JWT payload is not JSON");
        var lines = new List<string> { "Header", JsonSerializer.Serialize(header.RootElement, Indented), "", "Payload", JsonSerializer.Serialize(payload.RootElement, Indented) };
        // Dates outside 0001–9999 are left out rather than shown wrong.
        var times = new[] { "exp", "iat", "nbf" }.Where(claim => payload.RootElement.ValueKind == JsonValueKind.Object && payload.RootElement.TryGetProperty(claim, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var seconds) && seconds is >= -62135596800 and <= 253402300799)
            .Select(claim => $"{claim}: {DateTimeOffset.FromUnixTimeSeconds(payload.RootElement.GetProperty(claim).GetInt64()).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC").ToList();
        if (times.Count > 0) lines.AddRange(["", .. times]);
        lines.Add("");
        lines.Add(parts[2].Length == 0 ? "Signature: none (unsigned token)." : "Signature: present but not verified; DradaTo only decodes the token.");
        // ToString gives the raw text when alg is not a string; a missing alg shows "?".
        var algorithm = header.RootElement.ValueKind == JsonValueKind.Object && header.RootElement.TryGetProperty("alg", out var alg) ? alg.ToString() : "?";
        return new(string.Join(Environment.NewLine, lines), $"Decoded JWT · alg {algorithm} · signature not verified");
    }

    static string Base64Url(string part, string name)
    {
        // Padding rounds up to a multiple of four: length 10 gets (4 - 2) % 4 = 2 '=' and length 8
        // gets none.
        var text = part.Replace('-', '+').Replace('_', '/');
        try { return Strict.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='))); }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException) { throw new ArgumentException($"The JWT {name} is not valid base64url UTF-8 text."); }
    }

    /// <summary>
    /// With throwOnInvalidBytes set, bad UTF-8 throws DecoderFallbackException instead of decoding
    /// to U+FFFD, which the callers report as an error.
    /// </summary>
    static readonly UTF8Encoding Strict = new(false, true);

    static ToolResult RegexTest(string input, string pattern)
    {
        // Only the pattern is required; an empty input simply yields no matches or empty matches.
        if (string.IsNullOrEmpty(pattern)) throw new ArgumentException("Enter a regular expression in the second input.");
        Regex regex;
        try { regex = new Regex(pattern); }
        catch (ArgumentException exception) { throw new ArgumentException("Invalid regular expression: " + exception.Message); }
        var matches = regex.Matches(input);
        var lines = new List<string>();
        for (var number = 1; number <= matches.Count; number++)
        {
            var match = matches[number - 1];
            lines.Add($"Match {number} at index {match.Index} (length {match.Length}): {match.Value}");
            // Group 0 is the whole match, so it is skipped; unnamed groups are listed under their
            // numbers.
            foreach (Group group in match.Groups.Cast<Group>().Skip(1))
                lines.Add($"  Group {group.Name}: {(group.Success ? group.Value : "(no match)")}");
        }
        return new(matches.Count == 0 ? "No matches." : string.Join(Environment.NewLine, lines), $"{matches.Count} match(es)");
    }

    static ToolResult Base64(string input, int mode)
    {
        if (mode != 1) return new(Convert.ToBase64String(Encoding.UTF8.GetBytes(Require(input, "text"))), "Encoded UTF-8 text as Base64");
        // The input is trimmed before decoding, so surrounding line breaks from a paste are
        // accepted.
        try { return new(Strict.GetString(Convert.FromBase64String(Require(input, "Base64 text").Trim())), "Decoded Base64 as UTF-8 text"); }
        catch (FormatException) { throw new ArgumentException("Enter valid Base64 text: only A–Z, a–z, 0–9, + and /, padded with = to a multiple of four characters."); }
        catch (DecoderFallbackException) { throw new ArgumentException("The Base64 text decodes to bytes that are not UTF-8 text."); }
    }

    static ToolResult Env(string input)
    {
        // Removing \r lets CRLF files split cleanly; problems use index + 1 as the line number.
        var lines = Require(input, ".env content").Replace("\r", "").Split('\n');
        var variables = new Dictionary<string, (int Line, string Value)>(StringComparer.Ordinal);
        var problems = new List<string>();
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith("export ", StringComparison.Ordinal)) line = line[7..].TrimStart();
            var equals = line.IndexOf('=');
            // A line without '=' gets an empty key, which fails the pattern and is reported.
            var key = equals < 0 ? "" : line[..equals].Trim();
            if (!Regex.IsMatch(key, @"^[A-Za-z_][A-Za-z0-9_.]*$")) { problems.Add($"Line {index + 1}: expected KEY=VALUE."); continue; }
            var value = line[(equals + 1)..].Trim();
            // A quoted value ends at the first matching quote with no escape handling, and
            // anything after that quote is dropped.
            if (value.Length > 0 && value[0] is '"' or '\'')
            {
                var close = value.IndexOf(value[0], 1);
                if (close < 0) { problems.Add($"Line {index + 1}: the value of {key} has no closing quote."); continue; }
                value = value[1..close];
            }
            // An unquoted value ends at a " #" comment.
            else if (value.IndexOf(" #", StringComparison.Ordinal) is var comment and >= 0) value = value[..comment].TrimEnd();
            if (variables.TryGetValue(key, out var first)) problems.Add($"Line {index + 1}: duplicate key {key} (first set on line {first.Line}); the later value is used.");
            variables[key] = (first.Line > 0 ? first.Line : index + 1, value);
        }
        var output = $"Variables ({variables.Count}){Environment.NewLine}" + string.Join(Environment.NewLine, variables.Select(pair => pair.Key + "=" + pair.Value.Value));
        if (problems.Count > 0) output += $"{Environment.NewLine}{Environment.NewLine}Problems ({problems.Count}){Environment.NewLine}" + string.Join(Environment.NewLine, problems);
        return new(output, $"{variables.Count} variable(s) · {problems.Count} problem(s)");
    }

    // An optional ISO-8601 timestamp (possibly in brackets), then an optional level word (possibly in
    // brackets), then the message.
    static readonly Regex LogLine = new(@"^\[?(?<time>\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:[.,]\d+)?(?:Z|[+-]\d{2}:?\d{2})?)?\]?\s*[\[(]?(?<level>TRACE|DEBUG|INFORMATION|INFO|NOTICE|WARNING|WARN|ERROR|ERR|FATAL|CRITICAL|CRIT)?\b[\])]?\s*[:|-]?\s*(?<message>.*)$", RegexOptions.IgnoreCase);

    static ToolResult Logs(string input)
    {
        var entries = new List<string>();
        var plain = new List<string>();
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var lines = Require(input, "log lines").Replace("\r", "").Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            // Blank lines are skipped but still counted, so the reported line numbers match the
            // input.
            if (lines[index].Trim().Length == 0) continue;
            var match = LogLine.Match(lines[index].Trim());
            var (time, level) = (match.Groups["time"], match.Groups["level"]);
            // A line with neither a timestamp nor a level word goes to the plain list unparsed.
            if (!time.Success && !level.Success) { plain.Add($"Line {index + 1}: {lines[index].Trim()}"); continue; }
            // Aliases are folded so WARNING and WARN, or ERR and ERROR, share one count.
            var name = !level.Success ? "-" : level.Value.ToUpperInvariant() switch { "WARNING" => "WARN", "ERR" => "ERROR", "INFORMATION" => "INFO", "CRIT" => "CRITICAL", var other => other };
            // The ordinal SortedDictionary lists the levels alphabetically in the summary line.
            if (level.Success) counts[name] = counts.GetValueOrDefault(name) + 1;
            entries.Add($"Line {index + 1} · {(time.Success ? time.Value : "-")} · {name} · {match.Groups["message"].Value}");
        }
        var output = new List<string> { "Levels: " + (counts.Count == 0 ? "none found" : string.Join(" · ", counts.Select(pair => $"{pair.Key} {pair.Value}"))) };
        if (entries.Count > 0) output.AddRange(["", $"Entries ({entries.Count})", .. entries]);
        if (plain.Count > 0) output.AddRange(["", $"Plain messages ({plain.Count})", .. plain]);
        return new(string.Join(Environment.NewLine, output), $"{entries.Count + plain.Count} line(s) · {entries.Count} parsed · {plain.Count} plain");
    }

    static ToolResult Uuids(int count, bool upper)
    {
        // Guid.NewGuid produces random (version 4) UUIDs.
        var values = Enumerable.Range(0, count).Select(_ => Guid.NewGuid().ToString("D"));
        // Format D is lowercase with hyphens; upper only changes the case.
        return new(string.Join(Environment.NewLine, upper ? values.Select(value => value.ToUpperInvariant()) : values), $"Generated {count} version-4 UUID(s)");
    }

    static ToolResult Tokens(string input)
    {
        var text = Require(input, "text");
        // Runes count code points, so an emoji made of a surrogate pair counts once.
        var characters = text.EnumerateRunes().Count();
        var words = Regex.Matches(text, @"\S+").Count;
        // Each line break adds a line, so text ending in a newline counts one more.
        var lines = text.Replace("\r", "").Split('\n').Length;
        // This is integer ceiling division: 10 characters give (10 + 3) / 4 = 3 tokens.
        var tokens = (characters + 3) / 4;
        return new(string.Join(Environment.NewLine, $"Characters: {characters}", $"Words: {words}", $"Lines: {lines}", $"Estimated tokens: {tokens}", "", "Rule: one token per four characters (Unicode code points), rounded up. Real tokenizers differ by model and language."), $"≈ {tokens} token(s) · {words} word(s)");
    }

    static ToolResult HttpRequest(string input, string body, string methodValue, string headerText)
    {
        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Enter an absolute http:// or https:// URL.");
        var method = methodValue.Trim().ToUpperInvariant();
        // This check runs before the headers are parsed, so it reports first.
        if (body.Length > 0 && method is "GET" or "HEAD") throw new ArgumentException($"A {method} request carries no body; choose POST, PUT or PATCH, or clear the body.");
        var headers = new List<(string Name, string Value)>();
        var headerLines = headerText.Replace("\r", "").Split('\n');
        for (var index = 0; index < headerLines.Length; index++)
        {
            if (headerLines[index].Trim().Length == 0) continue;
            var colon = headerLines[index].IndexOf(':');
            // A missing colon, or a colon at the start with no name, is rejected; the line number
            // also counts blank lines.
            if (colon <= 0) throw new ArgumentException($"Write header line {index + 1} as Name: value.");
            headers.Add((headerLines[index][..colon].Trim(), headerLines[index][(colon + 1)..].Trim()));
        }
        // PathAndQuery leaves the fragment out, and Authority keeps a non-default port in Host.
        var raw = new List<string> { $"{method} {uri.PathAndQuery} HTTP/1.1", "Host: " + uri.Authority };
        raw.AddRange(headers.Select(header => header.Name + ": " + header.Value));
        // Content-Length counts UTF-8 bytes, so a body of é gives 2.
        if (body.Length > 0) raw.Add("Content-Length: " + Encoding.UTF8.GetByteCount(body).ToString(CultureInfo.InvariantCulture));
        raw.Add("");
        // The body follows the blank line; with an empty body, TrimEnd below removes the trailing
        // empty lines.
        raw.Add(body);
        // The fragment stays in the browser, so curl and fetch get the URL up to its query.
        var target = uri.GetLeftPart(UriPartial.Query);
        var curl = new List<string> { $"curl -X {method} {Shell(target)}" };
        curl.AddRange(headers.Select(header => "  -H " + Shell(header.Name + ": " + header.Value)));
        if (body.Length > 0) curl.Add("  --data-raw " + Shell(body));
        var init = new Dictionary<string, object> { ["method"] = method };
        // Headers whose names differ only in case are merged under the first spelling, with their
        // values joined by ", ".
        if (headers.Count > 0) init["headers"] = headers.GroupBy(header => header.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => string.Join(", ", group.Select(header => header.Value)));
        if (body.Length > 0) init["body"] = body;
        var fetch = $"fetch({JsonSerializer.Serialize(target, Compact)}, {JsonSerializer.Serialize(init, Indented)});";
        return new(string.Join(Environment.NewLine, "Raw HTTP request", string.Join(Environment.NewLine, raw).TrimEnd(), "", "curl", string.Join(" \\" + Environment.NewLine, curl), "", "fetch()", fetch),
            $"Built {method} request for {uri.Host} · nothing was sent");

        // Wraps the value in single quotes and writes each embedded quote as '\'', so it's becomes
        // 'it'\''s'.
        static string Shell(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }
}
