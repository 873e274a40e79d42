/*
 * Runs the format and workflow tools with ToolOptions filled the way the app fills its forms, then
 * checks exact output, summaries and error sentences. Run reads the tool's capability contract and
 * gives each control that isn't an output control a starting value. It puts the input in the first
 * text control, applies named overrides and records the chosen action's id and label. Some tools,
 * such as the HTML converters, choose their direction from that action. Lines turns any line
 * ending into \n so the expected strings can be written one way.
 */
using DradaTo.Core;

namespace DradaTo.Core.Tests;

public class FormatAndWorkflowToolTests
{
    /// <summary>
    /// Runs a tool as the app does: the contract's controls with their defaults (output controls
    /// left out), the input in the first text control, and the id and label of the chosen action.
    /// </summary>
    static ToolResult Run(string slug, string input, int mode = 0, string action = "", params (string Id, string Value)[] values)
    {
        var contract = ToolCapabilityContract.For(slug);
        // Controls whose id ends in "-output" are left out; the ! assumes each control has an id.
        var controls = contract.Controls.Where(control => !control.Id!.EndsWith("-output", StringComparison.Ordinal)).ToList();
        // A control starts with its Default, else the value of its first option, else "".
        // ToDictionary throws if two controls share an id.
        var options = new ToolOptions { Mode = mode, ControlValues = controls.ToDictionary(control => control.Id!, control => control.Default ?? control.Options?.FirstOrDefault()?.Value ?? "", StringComparer.Ordinal) };
        // The first textarea or text control receives the input, which is also passed to the
        // engine as its input argument.
        options.ControlValues[controls.First(control => control.Kind is "textarea" or "text").Id!] = input;
        foreach (var (id, value) in values) options.ControlValues[id] = value;
        // An empty action picks the first action with role "execute"; otherwise the id must match
        // exactly. First throws if nothing matches.
        var chosen = contract.Actions.First(item => action.Length == 0 ? item.Role == "execute" : item.Id == action);
        (options.ActionId, options.ActionLabel) = (chosen.Id, chosen.Label);
        return ToolEngine.Run(CatalogService.Tools.First(tool => tool.Slug == slug), input, "", options);
    }

    static string Lines(string text) => text.ReplaceLineEndings("\n");

    [Fact]
    public void CsvConverterWritesSqlInsertsIntoTheDefaultTable()
    {
        // csv-target "sql" selects SQL output. The input has a quoted field that holds a comma and
        // an apostrophe, and a bare backslash.
        var result = Run("csvconverter", "name,score\n\"O'Brien, Ann\",7\nC:\\,8", values: ("csv-target", "sql"));
        // The backtick (MySQL) dialect reads a backslash as an escape, so it is doubled.
        Assert.Equal("INSERT INTO `records` (`name`, `score`) VALUES ('O''Brien, Ann', 7);\nINSERT INTO `records` (`name`, `score`) VALUES ('C:\\\\', 8);", Lines(result.Output));
        // The header row is not counted among the rows.
        Assert.Equal("Converted 2 row(s) and 2 column(s) to SQL", result.Summary);
    }

    // The two directions are told apart by the action label; tag names must match whole, so
    // <br> and <img> are not taken for <b> and <i>.
    [Theory]
    [InlineData("html2ubb-run", "Line<br><b>bold</b> <img src=\"a.png\"> <i>it</i>", "Line\n[b]bold[/b] [img]a.png[/img] [i]it[/i]")]
    [InlineData("html2ubb-to-html", "[b]<x>[/b] [url=javascript:alert(1)]go[/url]", "<strong>&lt;x&gt;</strong> <a href=\"#\">go</a>")]
    [InlineData("htmlmarkdown-run", "<p><img src=\"a.png\" alt=\"A\"> <i>it</i> <a href=\"/x\">x</a></p>", "![A](a.png) *it* [x](/x)")]
    [InlineData("htmlmarkdown-to-html", "## Title\n\n**bold** [x](javascript:y)", "<h2>Title</h2>\n<p><strong>bold</strong> <a href=\"#\">x</a></p>")]
    public void HtmlConvertersFollowTheChosenDirection(string action, string input, string expected)
    {
        // The slug is the text before the first hyphen, so "html2ubb-to-html" gives "html2ubb".
        // The to-HTML cases also show that markup in text is escaped and a javascript: link target
        // becomes "#".
        var slug = action[..action.IndexOf('-')];
        Assert.Equal(expected, Lines(Run(slug, input, action: action).Output));
    }

    // Repeated complex elements are unbounded, and an element with attributes keeps its text.
    [Fact]
    public void XmlToXsdGivesASchemaThatTheSourceXmlMeets()
    {
        // Two repeated item elements carry an id attribute, and price has both an attribute and
        // text.
        var xml = "<shop><item id=\"1\"><name>a</name></item><item id=\"2\"><name>b</name></item><price currency=\"USD\">12.5</price></shop>";
        var schemas = new System.Xml.Schema.XmlSchemaSet();
        // The generated schema is added with an empty target namespace. Validate calls the handler
        // for each error, and Assert.Fail turns any such error into a test failure.
        schemas.Add("", System.Xml.XmlReader.Create(new StringReader(Run("xml2xsd", xml).Output)));
        System.Xml.Schema.Extensions.Validate(System.Xml.Linq.XDocument.Parse(xml), schemas, (_, error) => Assert.Fail(error.Message));
    }

    // Valid input that the line-based checks once rejected: an array of tables, an apostrophe in
    // a plain value and a literal block scalar.
    [Theory]
    [InlineData("toml", "[[items]]\nname = \"a\"\n[[items]]\nname = \"b\"", "Valid TOML · 2 key(s)")]
    [InlineData("yamlvalidator", "note: it's fine\nbody: |\n  line one\n   line two: x\nafter: 1", "Valid YAML · 3 node(s)")]
    public void ValidatorsAcceptValidInput(string slug, string input, string summary) =>
        Assert.Equal(summary, Run(slug, input).Summary);

    /// <summary>
    /// ini-direction selects the pair. json-ini turns a nested object into a section and writes an
    /// array as JSON on one line. ini-toml quotes a bare string, keeps a quoted one, leaves a
    /// number bare and puts a blank line before a section.
    /// </summary>
    [Theory]
    [InlineData("json-ini", "{\"app\":{\"tags\":[\"a\",\"b\"]}}", "[app]\ntags=[\"a\",\"b\"]")]
    [InlineData("ini-toml", "name = app\n[server]\nhost = \"local host\"\nport = 80", "name=\"app\"\n\n[server]\nhost=\"local host\"\nport=80")]
    public void IniConverterWritesValuesInTheTargetFormat(string direction, string input, string expected) =>
        Assert.Equal(expected, Lines(Run("iniconverter", input, values: ("ini-direction", direction)).Output));

    [Fact]
    public void SchemaDiagramKeepsColumnsNamedLikeClausesAndTypesSmallIntegers()
    {
        // Type mapping: int and smallint become int, varchar and interval become string, and
        // timestamp becomes datetime. PRIMARY KEY becomes PK, and the table-level UNIQUE clause
        // adds no column.
        var result = Run("schemaviz", "CREATE TABLE files (id int PRIMARY KEY, checksum varchar(64), indexed_at timestamp, rank smallint, span interval, UNIQUE (checksum));");
        Assert.Equal("erDiagram\n  files {\n    int id PK\n    string checksum\n    datetime indexed_at\n    int rank\n    string span\n  }", Lines(result.Output));
    }

    [Fact]
    public void ReleaseNotesGroupGitLogMessagesAndSkipTheDiffLines()
    {
        // The "fix:" message goes under Fixed with its prefix removed. The path from the diff
        // header is listed once under Files Changed. Mode lines, the hunk header, context and +/-
        // lines and the no-newline marker don't appear.
        var result = Run("gitrelease", "commit 0123456789abcdef0123456789abcdef01234567\nAuthor: A <a@x>\n\n    fix: keep the cache\n\ndiff --git a/x.js b/x.js\nold mode 100644\nnew mode 100755\n--- a/x.js\n+++ b/x.js\n@@ -1,2 +1,2 @@\n keep();\n-old();\n+fresh();\n\\ No newline at end of file");
        Assert.Equal("# Release Notes\n\n## Fixed\n- keep the cache\n\n## Files Changed\n- `x.js`", Lines(result.Output));
    }

    [Fact]
    public void CodeWorkspaceFormatsCssThroughTheCodeFormatter()
    {
        // codeworkspace with codework-language "css" gives the same layout as the CSS formatter.
        // Its summary reports the line count before and after, 1 → 4.
        var result = Run("codeworkspace", ".a{color:red;margin:0}", values: ("codework-language", "css"));
        Assert.Equal(".a {\n  color: red;\n  margin: 0;\n}", Lines(result.Output));
        Assert.Equal("Formatted css locally · 1 → 4 lines", result.Summary);
    }

    // Mode 0 is Format and Mode 1 is Minify. Strings, comments and regular expressions holding
    // braces or semicolons stay whole, and a line break that ends a statement without a semicolon
    // survives minifying.
    [Theory]
    [InlineData("formatcss", 0, "/* c */\n@media (max-width:600px){a::after , b{content:\";{\";color : red}}",
        "/* c */\n@media (max-width:600px) {\n  a::after , b {\n    content: \";{\";\n    color: red;\n  }\n}")]
    [InlineData("formatcss", 1, "/* c */\na > b , c { margin : 0 auto ; font-family : \"A , B\" , serif ; }",
        "a>b,c{margin:0 auto;font-family:\"A , B\",serif}")]
    [InlineData("formathtml", 0, "<!DOCTYPE html><main id=\"m\"><p>Hi <b>there</b></p><br><pre> a\n b</pre></main>",
        "<!DOCTYPE html>\n<main id=\"m\">\n  <p>\n    Hi\n    <b>\n      there\n    </b>\n  </p>\n  <br>\n  <pre> a\n b</pre>\n</main>")]
    [InlineData("formathtml", 1, "<main>\n  <!-- note -->\n  <p title=\"a  b\">Hi   <b>there</b></p>\n</main>",
        "<main><p title=\"a  b\">Hi <b>there</b></p></main>")]
    [InlineData("formatjs", 0, "function run(v){if(v){return \"{;}\".split(/[;{]/);}else{for(i=0;i<2;i++){x()}}}",
        "function run(v) {\n  if (v) {\n    return \"{;}\".split(/[;{]/);\n  } else {\n    for (i=0;i<2;i++) {\n      x()\n    }\n  }\n}")]
    [InlineData("formatjs", 1, "// c\nlet a = 1\nlet b = a + +2; /* d */\nreturn `x ${a}`;",
        "let a=1\nlet b=a+ +2;return`x ${a}`;")]
    public void CodeFormattersFormatAndMinify(string slug, int mode, string input, string expected)
    {
        // Mode is passed straight through: 0 formats and 1 minifies.
        var result = Run(slug, input, mode);
        Assert.Equal(expected, Lines(result.Output));
        // The first word of the summary follows the mode.
        Assert.StartsWith(mode == 0 ? "Formatted" : "Minified", result.Summary);
    }

    [Theory]
    [InlineData("formatcss", "   ", "Enter the CSS code to format or minify.")]
    [InlineData("formatjs", "", "Enter the JavaScript code to format or minify.")]
    [InlineData("codeworkspace", "", "Enter a value to process.")]
    [InlineData("csvconverter", "name\n\"open", "Delimited data contains an unterminated quoted field.")]
    [InlineData("xml2xsd", "<a><b></a>", "Invalid XML: ")]
    [InlineData("semver", "1.02.0", "Enter a valid Semantic Version such as 2.4.1-beta.2+build.19.")]
    public void BadInputIsRejectedWithASentence(string slug, string input, string message)
    {
        // StartsWith lets a message carry detail after the sentence, such as the XML parser's text
        // after "Invalid XML: ". Whitespace-only CSS counts as empty, and a leading zero in "02"
        // makes the version invalid.
        var error = Assert.Throws<ArgumentException>(() => Run(slug, input));
        Assert.StartsWith(message, error.Message);
    }
}
