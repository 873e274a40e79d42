/*
 * Runs the datalab and datarecipe tools end to end through ToolEngine.Run, with ToolOptions built
 * the way the app builds them: an action id, control values keyed by control id and, for datalab,
 * an uploaded file under "datalab-file". The datalab tests write a throwaway CSV to the temp
 * folder and delete it in finally blocks. The recipe tests run step lists written as JSON and
 * check exact output and summaries. The store test points DataRecipeStore at a temp file through
 * StoragePathOverride and sets it back to null afterwards, so later code sees the normal location
 * again.
 */
using DradaTo.Core;

namespace DradaTo.Core.Tests;

// One class: the recipe store tests set the static DataRecipeStore.StoragePathOverride.
public sealed class DataLabAndRecipeTests
{
    /// <summary>
    /// Two steps, parse-json and then redact-secrets with a comma-separated key list. It is used
    /// both as a list of steps to run and as the starting list that recipe-add-step appends to.
    /// </summary>
    const string AppDefaultSteps = "[{\"type\":\"parse-json\",\"options\":{}},{\"type\":\"redact-secrets\",\"options\":{\"keys\":\"password, secret, token, apiKey, authorization, credential\"}}]";

    /// <summary>
    /// Looks the tool up by slug in the catalog, where First throws if the slug is absent. The
    /// secondary input is always empty because these tools read everything from the options.
    /// </summary>
    static ToolResult Run(string slug, string input, ToolOptions options) =>
        ToolEngine.Run(CatalogService.Tools.First(tool => tool.Slug == slug), input, "", options);

    /// <summary>
    /// When csvPath is null, Files is an empty ordinal dictionary, so the tool sees no upload.
    /// Otherwise the file's name and all of its bytes are read here, so the file must exist when
    /// this is called.
    /// </summary>
    static ToolOptions DataLab(string query, string? csvPath) => new()
    {
        ActionId = "datalab-run",
        ControlValues = { ["datalab-query"] = query },
        Files = csvPath is null ? new(StringComparer.Ordinal) : new(StringComparer.Ordinal) { ["datalab-file"] = [new NativeInputFile(Path.GetFileName(csvPath), File.ReadAllBytes(csvPath))] },
    };

    /// <summary>
    /// Sets every recipe control on each call, with empty strings and the operation "parse-json" as
    /// defaults. recipe-saved-list carries a stored record id for the load and delete actions.
    /// </summary>
    static ToolOptions Recipe(string actionId, string steps, string input = "", string name = "", string saved = "", string operation = "parse-json") => new()
    {
        ActionId = actionId,
        ControlValues = { ["recipe-input"] = input, ["recipe-name"] = name, ["recipe-saved-list"] = saved, ["recipe-operation"] = operation, ["recipe-steps"] = steps },
    };

    [Fact]
    public void DataLabRunsTheQueryOverAnUploadedCsv()
    {
        // The GUID in the name keeps repeated or parallel runs from sharing a temp file.
        var path = Path.Combine(Path.GetTempPath(), "datalab-test-" + Guid.NewGuid().ToString("N") + ".csv");
        // Row 1 quotes a field that contains a comma and row 2 leaves score empty. This checks
        // that quoting survives the round trip and that an empty cell comes back empty.
        File.WriteAllText(path, "id,tool,score\n1,\"JSON, Formatter\",10\n2,JWT,\n3,Lab,30\n");
        try
        {
            // ORDER BY id restores the file's row order. The summary counts the 3 data rows and
            // not the header.
            var result = Run("datalab", "", DataLab("SELECT tool, score FROM data ORDER BY id", path));
            Assert.Equal("tool,score\n\"JSON, Formatter\",10\nJWT,\nLab,30", result.Output.ReplaceLineEndings("\n"));
            Assert.Equal("Query returned 3 row(s) and 2 column(s)", result.Summary);
            // The output is a CSV header followed by the value: count(*) aliased as n over 3 rows
            // gives "n\n3".
            Assert.Equal("n\n3", Run("datalab", "", DataLab("SELECT count(*) AS n FROM data", path)).Output.ReplaceLineEndings("\n"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DataLabErrorsTellTheUserWhatToDo()
    {
        // With no file, even a valid query fails with the "Choose a CSV" message.
        Assert.Contains("Choose a CSV", Assert.Throws<ArgumentException>(() => Run("datalab", "", DataLab("SELECT 1", null))).Message);
        var path = Path.Combine(Path.GetTempPath(), "datalab-test-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(path, "a\n1\n");
        try
        {
            // The query engine's own syntax-error wording is passed on inside the
            // ArgumentException.
            Assert.Contains("syntax error at or near \"SELEC\"", Assert.Throws<ArgumentException>(() => Run("datalab", "", DataLab("SELEC a FROM data", path))).Message);
            // A query that is only whitespace counts as empty.
            Assert.Contains("Enter a SQL query", Assert.Throws<ArgumentException>(() => Run("datalab", "", DataLab(" ", path))).Message);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RecipeRunOfTheAppDefaultStepsRedactsTheExampleToken()
    {
        // "token" is in the redact list. The output is re-indented JSON in which only that value
        // is replaced and the key order is kept.
        var result = Run("datarecipe", "", Recipe("recipe-run", AppDefaultSteps, "{\"service\":\"dradato\",\"token\":\"local-example\",\"requests\":[{\"id\":1}]}"));
        Assert.Equal("{\n  \"service\": \"dradato\",\n  \"token\": \"[REDACTED]\",\n  \"requests\": [\n    {\n      \"id\": 1\n    }\n  ]\n}", result.Output.ReplaceLineEndings("\n"));
        // The summary counts the steps and joins their types with arrows in run order.
        Assert.Equal("Ran 2 step(s): parse-json → redact-secrets", result.Summary);
    }

    /// <summary>
    /// sort-json orders keys at every depth, including inside arrays, but keeps array order.
    /// jsonpath prints a string match without quotes. json-to-csv uses the union of keys as header,
    /// and null and missing both become empty cells. The redact key "secret" matches
    /// "ClientSecret", so matching ignores case and accepts part of a key. The last case ends CRLF
    /// and lone CR lines as LF, the Base64 round trip leaves the text unchanged, and trim removes
    /// the outer spaces.
    /// </summary>
    [Theory]
    [InlineData("[{\"type\":\"sort-json\"}]", "{\"b\":{\"d\":1,\"c\":[{\"z\":1,\"a\":2}]},\"a\":0}", "{\n  \"a\": 0,\n  \"b\": {\n    \"c\": [\n      {\n        \"a\": 2,\n        \"z\": 1\n      }\n    ],\n    \"d\": 1\n  }\n}")]
    [InlineData("[{\"type\":\"jsonpath\",\"options\":{\"path\":\"$.requests[1].id\"}}]", "{\"requests\":[{\"id\":1},{\"id\":\"b\"}]}", "b")]
    [InlineData("[{\"type\":\"json-to-csv\"}]", "[{\"a\":1,\"b\":\"x,y\"},{\"a\":null,\"c\":true}]", "a,b,c\n1,\"x,y\",\n,,true")]
    [InlineData("[{\"type\":\"json-to-yaml\"}]", "{\"name\":\"d: x\",\"list\":[1,{\"k\":null}],\"e\":{}}", "name: \"d: x\"\nlist:\n  - 1\n  - k: null\ne: {}")]
    [InlineData("[{\"type\":\"yaml-to-json\"}]", "# c\nservice:\n  name: 'it''s' # note\n  port: 8080\ntags:\n- a\n- true\n", "{\n  \"service\": {\n    \"name\": \"it's\",\n    \"port\": 8080\n  },\n  \"tags\": [\n    \"a\",\n    true\n  ]\n}")]
    [InlineData("[{\"type\":\"redact-secrets\",\"options\":{\"keys\":\"secret\"}}]", "[{\"id\":1,\"inner\":{\"ClientSecret\":\"x\"}}]", "[\n  {\n    \"id\": 1,\n    \"inner\": {\n      \"ClientSecret\": \"[REDACTED]\"\n    }\n  }\n]")]
    [InlineData("[{\"type\":\"normalize-lines\"},{\"type\":\"regex-replace\",\"options\":{\"pattern\":\"(\\\\w+)@\",\"replacement\":\"<$1>\"}},{\"type\":\"base64-encode\"},{\"type\":\"base64-decode\"},{\"type\":\"trim\"}]", " bob@x\r\nb\rc ", "<bob>x\nb\nc")]
    public void RecipeOperationsTransformTheText(string steps, string input, string expected) =>
        Assert.Equal(expected, Run("datarecipe", "", Recipe("recipe-run", steps, input)).Output.ReplaceLineEndings("\n"));

    [Fact]
    public void RecipeStepErrorsNameTheStep()
    {
        // Steps are numbered from 1. The message is compared whole, so any rewording breaks this
        // assertion.
        Assert.Equal("Step 2 has the unknown operation \"shuffle\". Use one of the operations listed under Step to add.",
            Assert.Throws<ArgumentException>(() => Run("datarecipe", "", Recipe("recipe-run", "[{\"type\":\"trim\"},{\"type\":\"shuffle\"}]", "x"))).Message);
        // A failing step's message starts with its number and type, followed by the operation's
        // own error text.
        Assert.StartsWith("Step 1 (jsonpath) failed: Nothing in the JSON matches $.a[3].",
            Assert.Throws<ArgumentException>(() => Run("datarecipe", "", Recipe("recipe-run", "[{\"type\":\"jsonpath\",\"options\":{\"path\":\"$.a[3]\"}}]", "{\"a\":[1]}"))).Message);
    }

    [Fact]
    public void RecipesAreAddedToSavedLoadedAndDeletedThroughTheStore()
    {
        // The GUID-named file means the store starts empty, so Assert.Single below counts only
        // this test's save.
        var store = Path.Combine(Path.GetTempPath(), "recipes-test-" + Guid.NewGuid().ToString("N") + ".json");
        DataRecipeStore.StoragePathOverride = store;
        try
        {
            // recipe-add-step returns the whole recipe document, with its format marker, and the
            // chosen operation appended last with empty options.
            var added = Run("datarecipe", "", Recipe("recipe-add-step", AppDefaultSteps, name: "Scrub", operation: "trim")).Output;
            Assert.Contains("\"format\": \"dradato-data-recipe\"", added);
            Assert.EndsWith("\"type\": \"trim\",\n      \"options\": {}\n    }\n  ]\n}", added.ReplaceLineEndings("\n"));
            // Takes only the steps array out of the document, because recipe-save is given a step
            // list.
            var steps = System.Text.Json.Nodes.JsonNode.Parse(added)!["steps"]!.ToJsonString();

            // The name has spaces around it; both the summary and the stored record show it
            // trimmed.
            var saved = Run("datarecipe", "", Recipe("recipe-save", steps, name: " Scrub "));
            Assert.Equal("Saved recipe Scrub", saved.Summary);
            var record = Assert.Single(DataRecipeStore.All());
            // The stored payload equals exactly what the save returned as output.
            Assert.Equal(("Scrub", saved.Output), (record.Name, record.Payload));

            Assert.Equal(saved.Output, Run("datarecipe", "", Recipe("recipe-load", "", saved: record.Id)).Output);
            Assert.Equal("Deleted the recipe \"Scrub\".", Run("datarecipe", "", Recipe("recipe-delete", "", saved: record.Id)).Output);
            Assert.Empty(DataRecipeStore.All());
            // Once the record is deleted, loading the same id is a user error.
            Assert.Throws<ArgumentException>(() => Run("datarecipe", "", Recipe("recipe-load", "", saved: record.Id)));

            // A file that can't be read is left as it is: saving fails instead of replacing it.
            File.WriteAllText(store, "[{\"Id\":");
            // The store now holds truncated JSON. Any exception type passes; what matters is the
            // check that follows, that the file's content is left untouched.
            Assert.ThrowsAny<Exception>(() => Run("datarecipe", "", Recipe("recipe-save", steps, name: "Other")));
            Assert.Equal("[{\"Id\":", File.ReadAllText(store));
        }
        finally
        {
            // Reset in finally so a failed assertion doesn't leave the store pointing at this temp
            // file.
            DataRecipeStore.StoragePathOverride = null;
            File.Delete(store);
        }
    }
}
