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
        var controls = contract.Controls.Where(control => !control.Id!.EndsWith("-output", StringComparison.Ordinal)).ToList();
        var options = new ToolOptions { Mode = mode, ControlValues = controls.ToDictionary(control => control.Id!, control => control.Default ?? control.Options?.FirstOrDefault()?.Value ?? "", StringComparer.Ordinal) };
        options.ControlValues[controls.First(control => control.Kind is "textarea" or "text").Id!] = input;
        foreach (var (id, value) in values) options.ControlValues[id] = value;
        var chosen = contract.Actions.First(item => action.Length == 0 ? item.Role == "execute" : item.Id == action);
        (options.ActionId, options.ActionLabel) = (chosen.Id, chosen.Label);
        return ToolEngine.Run(CatalogService.Tools.First(tool => tool.Slug == slug), input, "", options);
    }

    static string Lines(string text) => text.ReplaceLineEndings("\n");

    [Fact]
    public void CsvConverterWritesSqlInsertsIntoTheDefaultTable()
    {
        var result = Run("csvconverter", "name,score\n\"O'Brien, Ann\",7", values: ("csv-target", "sql"));
        Assert.Equal("INSERT INTO `records` (`name`, `score`) VALUES ('O''Brien, Ann', 7);", result.Output);
        Assert.Equal("Converted 1 row(s) and 2 column(s) to SQL", result.Summary);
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
        var slug = action[..action.IndexOf('-')];
        Assert.Equal(expected, Lines(Run(slug, input, action: action).Output));
    }

    [Fact]
    public void CodeWorkspaceFormatsCssThroughTheCodeFormatter()
    {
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
        var result = Run(slug, input, mode);
        Assert.Equal(expected, Lines(result.Output));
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
        var error = Assert.Throws<ArgumentException>(() => Run(slug, input));
        Assert.StartsWith(message, error.Message);
    }
}
