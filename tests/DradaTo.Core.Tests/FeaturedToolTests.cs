/*
 * Runs the featured native tools through ToolEngine.Run with each tool's catalog entry and checks
 * exact output, summaries and error messages. Mode selects a tool's sub-function, Number carries
 * the numeric option (for example a count), the secondary string is a second input such as a diff
 * target or a regex, and ControlValues holds named controls. Output that spans lines is split on
 * Environment.NewLine or has CRLF replaced, so the expected strings hold on any platform. The last
 * theory fixes which bad inputs come back as an ArgumentException with a readable sentence.
 */
using System.Text.RegularExpressions;
using DradaTo.Core;

namespace DradaTo.Core.Tests;

public class FeaturedToolTests
{
    /// <summary>
    /// Shared samples; the pretty-printed form of JsonSample is the expected output of json mode 0.
    /// </summary>
    const string JsonSample = "{\"name\":\"DradaTo\",\"local\":true,\"tools\":315}";
    const string DefaultSample = "DradaTo processes this input locally on Windows.";

    // As MainViewModel.RunTool calls the engine: tool from the catalog, the app's numeric option as Number.
    static ToolResult Run(string slug, string input, string secondary = "", int mode = 0, double number = 10, Dictionary<string, string>? values = null) =>
        ToolEngine.Run(CatalogService.Tools.First(tool => tool.Slug == slug), input, secondary, new ToolOptions { Mode = mode, Number = number, ControlValues = values ?? new(StringComparer.Ordinal) });

    [Fact]
    public void EveryFeaturedToolIsInTheCatalogWithAnExecuteAction()
    {
        // Every featured slug must appear in the catalog, and its capability contract must have
        // exactly one executable action.
        foreach (var slug in FeaturedNativeTools.Slugs)
        {
            Assert.Contains(CatalogService.Tools, tool => tool.Slug == slug);
            Assert.Single(ToolCapabilityContract.For(slug).ExecutableActions);
        }
    }

    [Theory]
    [InlineData(0, JsonSample, "{\n  \"name\": \"DradaTo\",\n  \"local\": true,\n  \"tools\": 315\n}")]
    [InlineData(1, "{ \"a\" : [1, 2] }", "{\"a\":[1,2]}")]
    [InlineData(2, "say \"hi\"\n", "\"say \\\"hi\\\"\\n\"")]
    [InlineData(3, "{\\\"a\\\":\\\"caf\\u00e9\\\"}", "{\"a\":\"café\"}")]
    [InlineData(4, "{\"q\":\"a b&c\",\"n\":1.5,\"on\":true,\"none\":null}", "q=a%20b%26c&n=1.5&on=true&none=")]
    [InlineData(5, "Hé", "\\u0048\\u00e9")]
    [InlineData(6, "\\u0048\\u00e9!", "Hé!")]
    public void JsonModesFollowTheAppsModeList(int mode, string input, string expected)
        => Assert.Equal(expected, Run("json", input, mode: mode).Output.Replace("\r\n", "\n"));

    [Fact]
    public void JsonDiffListsChangedAddedAndRemovedPaths()
    {
        // A single changed value gives one line: "~", the JSONPath, then the old value → the new
        // value.
        Assert.Equal("~ $.tools: 315 → 316", Run("jsondiff", JsonSample, "{\"name\":\"DradaTo\",\"local\":true,\"tools\":316}").Output);
        // Here b changes from a number to a string, list loses its last element, old is removed
        // and "my key" is added. n goes from 1.0 to 1 and is not reported, so numbers compare by
        // value. A key containing a space is written in bracket notation.
        var result = Run("jsondiff", "{\"a\":{\"b\":1},\"list\":[1,2],\"old\":true,\"n\":1.0}", "{\"a\":{\"b\":\"1\"},\"list\":[1],\"my key\":{\"z\":0},\"n\":1}");
        Assert.Equal(["~ $.a.b: 1 → \"1\"", "- $.list[1]: 2", "- $.old: true", "+ $[\"my key\"]: {\"z\":0}"], result.Output.Split(Environment.NewLine));
        // The summary gives counts by kind, here 1 added, 2 removed and 1 changed.
        Assert.Equal("1 added · 2 removed · 1 changed", result.Summary);
    }

    [Fact]
    public void JwtDecodesTheAppSampleAndShowsTimeClaimsInUtc()
    {
        // An unsigned token with an empty third part; the header and payload are shown as indented
        // JSON.
        var sample = Run("jwt", "eyJhbGciOiJub25lIiwidHlwIjoiSldUIn0.eyJzdWIiOiJraXZ0b29scyIsImxvY2FsIjp0cnVlfQ.");
        Assert.Contains("\"alg\": \"none\"", sample.Output);
        Assert.Contains("\"sub\": \"kivtools\"", sample.Output);
        Assert.Equal("Decoded JWT · alg none · signature not verified", sample.Summary);
        // Builds a base64url segment: standard Base64 with the padding stripped and + and /
        // swapped for - and _.
        static string Part(string json) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // exp is iat plus 3600, so the two printed times are exactly one hour apart. nbf is a
        // string, not a number, so no time line appears for it. The signature segment is not
        // empty, yet the output still says it is not verified.
        var signed = Run("jwt", Part("{\"alg\":\"HS256\"}") + "." + Part("{\"exp\":1700003600,\"iat\":1700000000,\"nbf\":\"later\"}") + ".c2ln").Output;
        Assert.Contains("exp: 2023-11-14 23:13:20 UTC", signed);
        Assert.Contains("iat: 2023-11-14 22:13:20 UTC", signed);
        Assert.DoesNotContain("nbf:", signed);
        Assert.Contains("not verified", signed);
    }

    [Fact]
    public void RegexListsEachMatchWithIndexAndGroups()
    {
        // The index is a zero-based character offset: "Error " is six characters, so 500 starts at
        // 6.
        Assert.Equal("Match 1 at index 6 (length 3): 500", Run("regex", "Error 500 at /api/tools\nRequest completed", "\\b\\d{3}\\b").Output);
        var result = Run("regex", "ana@a.com bo@b.org", "(?<user>\\w+)@(\\w+)");
        // .NET numbers unnamed groups before named ones, so (\w+) after @ is Group 1 and is listed
        // before Group user. Each group line is indented two spaces under its match.
        Assert.Equal(["Match 1 at index 0 (length 5): ana@a", "  Group 1: a", "  Group user: ana", "Match 2 at index 10 (length 4): bo@b", "  Group 1: b", "  Group user: bo"], result.Output.Split(Environment.NewLine));
        // When nothing matches, the output is a sentence rather than empty text.
        Assert.Equal("No matches.", Run("regex", "abc", "\\d").Output);
    }

    [Fact]
    public void Base64RoundTripsUtf8Text()
    {
        // Mode 0 encodes the UTF-8 bytes and mode 1 decodes them, so the sample round-trips.
        var encoded = Run("base64", DefaultSample).Output;
        Assert.Equal("RHJhZGFUbyBwcm9jZXNzZXMgdGhpcyBpbnB1dCBsb2NhbGx5IG9uIFdpbmRvd3Mu", encoded);
        Assert.Equal(DefaultSample, Run("base64", encoded, mode: 1).Output);
    }

    [Fact]
    public void EnvParsesVariablesAndReportsProblemsByLine()
    {
        Assert.Equal("2 variable(s) · 0 problem(s)", Run("env", "APP_ENV=production\nAPI_URL=https://workbench.example").Summary);
        // The input covers a comment line, an export prefix, double quotes with a trailing
        // comment, a blank line, single quotes, a duplicate key, a line that isn't an assignment
        // and an unclosed quote. In the output, quotes, inline comments and export are removed.
        // PORT stays at the position where it was first set but takes the later value. Problem
        // line numbers count every input line from 1, comments and blanks included.
        var output = Run("env", "# comment\nexport HOST=\"db.local\" # primary\n\nPORT=5432 # default\nNAME='my app'\nPORT=6543\nnot a line\nBAD=\"open").Output;
        Assert.Equal(["Variables (3)", "HOST=db.local", "PORT=6543", "NAME=my app", "", "Problems (3)",
            "Line 6: duplicate key PORT (first set on line 4); the later value is used.", "Line 7: expected KEY=VALUE.", "Line 8: the value of BAD has no closing quote."],
            output.Split(Environment.NewLine));
    }

    [Fact]
    public void LogParserCountsLevelsAndKeepsPlainLines()
    {
        // A line with neither a timestamp nor a level counts as plain.
        Assert.Equal("1 line(s) · 0 parsed · 1 plain", Run("logparser", DefaultSample).Summary);
        // The five lines are: an ISO timestamp with a level; a comma-millisecond timestamp with a
        // bracketed WARNING; an "error:" prefix with no timestamp; a timestamp with no level; and
        // plain text.
        var output = Run("logparser", "2024-05-01T10:00:00Z INFO Started\n2024-05-01 10:00:01,123 [WARNING] Slow query\nerror: disk full\n2024-05-01T10:00:03Z cache warmed\n--- restarting ---").Output;
        // Levels are upper-cased, WARNING becomes WARN, and the levels are listed alphabetically
        // with their counts.
        Assert.StartsWith("Levels: ERROR 1 · INFO 1 · WARN 1", output);
        Assert.Contains("Line 2 · 2024-05-01 10:00:01,123 · WARN · Slow query", output);
        // A missing level is shown as "-".
        Assert.Contains("Line 4 · 2024-05-01T10:00:03Z · - · cache warmed", output);
        // Unparsed lines come last under their own heading, with their original line numbers.
        Assert.EndsWith("Plain messages (1)" + Environment.NewLine + "Line 5: --- restarting ---", output);
    }

    /// <summary>
    /// Number is the count: 10 stays 10, while 5000 is clamped to 1000. Mode 1 switches the hex to
    /// upper case.
    /// </summary>
    [Theory]
    [InlineData(10, 0, 10)]
    [InlineData(5000, 1, 1000)]
    public void UuidGeneratesTheClampedCountOfVersion4Values(double number, int mode, int expected)
    {
        var lines = Run("uuid", "", number: number, mode: mode).Output.Split(Environment.NewLine);
        Assert.Equal(expected, lines.Length);
        // The pattern pins the version digit to 4 and the variant digit to 8, 9, a or b.
        Assert.All(lines, line => Assert.Matches(mode == 1 ? "^[0-9A-F]{8}-[0-9A-F]{4}-4[0-9A-F]{3}-[89AB][0-9A-F]{3}-[0-9A-F]{12}$" : "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", line));
    }

    [Fact]
    public void TokenCounterStatesCountsAndItsRule()
    {
        // 48 characters at one token per four characters gives 48 / 4 = 12 estimated tokens.
        var output = Run("tokencounter", DefaultSample).Output;
        Assert.StartsWith(string.Join(Environment.NewLine, "Characters: 48", "Words: 7", "Lines: 1", "Estimated tokens: 12"), output);
        Assert.Contains("Rule: one token per four characters", output);
    }

    [Fact]
    public void HttpRequestBuildsRawCurlAndFetchWithoutSending()
    {
        // With only a URL, the method defaults to GET. The output holds a raw HTTP request, a curl
        // command and a fetch call.
        var sample = Run("httprequest", "https://api.example.com/v1/tools").Output;
        Assert.Contains("GET /v1/tools HTTP/1.1" + Environment.NewLine + "Host: api.example.com", sample);
        Assert.Contains("curl -X GET 'https://api.example.com/v1/tools'", sample);
        // The method "post" is upper-cased. The fragment #top is dropped from the request line and
        // from the fetch URL, and Host keeps the port.
        var post = Run("httprequest", "http://localhost:8080/a?q=1#top", "{\"n\":\"O'B\"}", values: new() { ["httprequest-method"] = "post", ["httprequest-headers"] = "Content-Type: application/json" }).Output;
        // Content-Length is the body's UTF-8 byte count, 11 for this body.
        Assert.Contains("POST /a?q=1 HTTP/1.1" + Environment.NewLine + "Host: localhost:8080" + Environment.NewLine + "Content-Type: application/json" + Environment.NewLine + "Content-Length: 11", post);
        // curl wraps the body in single quotes, so the apostrophe is written as '\'' (close the
        // quote, escape the apostrophe, reopen).
        Assert.Contains("--data-raw '{\"n\":\"O'\\''B\"}'", post);
        Assert.Contains("fetch(\"http://localhost:8080/a?q=1\", {", post);
        // fetch gets the body as a JSON string literal with its quotes escaped.
        Assert.Contains("\"body\": \"{\\\"n\\\":\\\"O'B\\\"}\"", post);
    }

    [Theory]
    [InlineData("json", "{\"a\":1,}", "", "Invalid JSON:", "BytePositionInLine: 7")]
    [InlineData("jsondiff", "{}", "{", "Invalid JSON in the second input:", "BytePositionInLine: 1")]
    [InlineData("base64", "abc$", "", "Enter valid Base64 text", "")]
    [InlineData("base64", "/w==", "", "not UTF-8 text", "")]
    [InlineData("regex", "abc", "(a", "Invalid regular expression:", "Not enough )'s")]
    [InlineData("jwt", "header.payload", "", "three dot-separated parts", "")]
    [InlineData("jwt", "a!.b.c", "", "header is not valid base64url", "")]
    [InlineData("httprequest", "ftp://example.com/file", "", "absolute http:// or https:// URL", "")]
    [InlineData("httprequest", "https://example.com", "body", "GET request carries no body", "")]
    public void UserMistakesAreArgumentExceptions(string slug, string input, string secondary, string message, string detail)
    {
        // Every case uses mode 1, which means minify for json and decode for base64. Contains("")
        // is always true, so cases with an empty detail check only the message. In the json case,
        // index 7 of {"a":1,} is the brace that follows the trailing comma.
        var exception = Assert.Throws<ArgumentException>(() => Run(slug, input, secondary, mode: 1));
        Assert.Contains(message, exception.Message);
        Assert.Contains(detail, exception.Message);
    }
}
