/*
 * Tests SQL formatting, SQL dialect detection, SQL lineage and the random-number tool. Run takes a
 * ToolOptions directly, so each test sets only the Mode, Dialect or ControlValues it needs. The
 * detection theory checks that Detect returns null unless one dialect clearly leads. It also
 * checks that the returned label equals the entry in OptionLabels at ModeIndex, tying the detector
 * to the app's list of dialects.
 */
using DradaTo.Core;

namespace DradaTo.Core.Tests;

public class SqlAndRandomToolTests
{
    // The app's SampleFor text for formatsql and sql-lineage.
    const string Sample = "SELECT id, email FROM users WHERE active = 1;";
    /// <summary>
    /// Looks the tool up in the catalog by slug; the secondary input is always empty.
    /// </summary>
    static ToolResult Run(string slug, string input, ToolOptions options) => ToolEngine.Run(CatalogService.Tools.First(tool => tool.Slug == slug), input, "", options);

    /// <summary>
    /// Mode 0 puts each clause on its own line. Mode 1 removes the spaces around the comma and =.
    /// The output isn't normalised here, so the expected \n becomes Environment.NewLine.
    /// </summary>
    [Theory]
    [InlineData(0, "SELECT id, email\nFROM users\nWHERE active = 1;")]
    [InlineData(1, "SELECT id,email FROM users WHERE active=1;")]
    public void FormatSqlFormatsAndMinifiesTheSample(int mode, string expected) =>
        Assert.Equal(expected.Replace("\n", Environment.NewLine), Run("formatsql", Sample, new ToolOptions { Mode = mode }).Output);

    [Fact]
    public void SqlLineageRunsOnTheSampleWithTheChosenDialect()
    {
        // No mark in the sample, so the app waits for a chosen dialect and passes it with its mode.
        var output = Run("sql-lineage", Sample, new ToolOptions { Mode = 1, Dialect = SqlDialectDetector.DialectForMode(1)! }).Output;
        Assert.Contains("Reads: users", output);
        Assert.Contains("Writes: (none)", output);
        // Selected columns are listed in query order.
        Assert.Contains("Columns: id, email", output);
    }

    [Fact]
    public void RandomDrawsDefaultAndUniqueValues()
    {
        // With no controls set, the defaults give 10 values in 1..100 inclusive, and each line
        // must parse as an int.
        var values = Run("random", "", new ToolOptions()).Output.Split(Environment.NewLine).Select(int.Parse).ToList();
        Assert.Equal(10, values.Count);
        Assert.All(values, value => Assert.InRange(value, 1, 100));
        var options = new ToolOptions { ControlValues = { ["random-min"] = "1", ["random-max"] = "5", ["random-count"] = "5", ["random-unique"] = "true" } };
        // Five unique values drawn from 1..5 must be each number exactly once; the order is
        // random, so it is sorted before the comparison.
        Assert.Equal([1, 2, 3, 4, 5], Run("random", "", options).Output.Split(Environment.NewLine).Select(int.Parse).Order());
    }

    [Theory]
    [InlineData(Sample, null)]
    [InlineData("SELECT id::text FROM users WHERE name ILIKE 'a%' RETURNING id", "postgresql")]
    [InlineData("CREATE TABLE `users` (id INT AUTO_INCREMENT PRIMARY KEY)", "mysql")]
    [InlineData("SELECT TOP 5 [id] FROM [dbo].[users] WHERE created < GETDATE()", "sqlserver")]
    [InlineData("PRAGMA foreign_keys = ON; CREATE TABLE t (id INTEGER PRIMARY KEY AUTOINCREMENT)", "sqlite")]
    [InlineData("SELECT NVL(name, '-') FROM users WHERE ROWNUM < 5", "oracle")]
    [InlineData("SELECT `id` FROM users WHERE name ILIKE 'a%'", null)]
    [InlineData("SELECT id FROM users WHERE note = 'x::int [y] ROWNUM' -- ILIKE", null)]
    public void DetectionAnswersOnlyWhenOneDialectLeads(string sql, string? dialect)
    {
        var detection = SqlDialectDetector.Detect(sql);
        Assert.Equal(dialect, detection?.Dialect);
        // A null detection has no label to check.
        if (detection is not null)
            Assert.Equal(detection.Label, SqlDialectDetector.OptionLabels[SqlDialectDetector.ModeIndex(detection.Dialect)]);
    }

    [Theory]
    [InlineData("postgresql", "WITH r AS (SELECT user_id FROM \"sales\".\"orders\") INSERT INTO report (id) SELECT EXTRACT(YEAR FROM d) FROM r JOIN users u ON u.id = r.user_id", "sales.orders, users", "report")]
    [InlineData("mysql", "UPDATE `shop`.`items` i JOIN stock s ON s.id = i.id SET i.qty = s.qty WHERE i.id IN (SELECT id FROM `flags`)", "stock, flags", "shop.items")]
    [InlineData("sqlserver", "MERGE INTO [dbo].[target] t USING [staging] s ON t.id = s.id WHEN MATCHED THEN DELETE", "staging", "dbo.target")]
    [InlineData("sqlite", "DELETE FROM sessions WHERE user_id IN (SELECT id FROM users, banned)", "users, banned", "sessions")]
    [InlineData("oracle", "CREATE TABLE archive AS SELECT * FROM \"Orders\" o", "Orders", "archive")]
    public void SqlLineageListsReadsAndWritesWithoutTheDialectsQuotes(string dialect, string sql, string reads, string writes)
    {
        var output = Run("sql-lineage", sql, new ToolOptions { Dialect = dialect }).Output;
        // The trailing NewLine makes the whole list match, not just a prefix of it.
        Assert.Contains("Reads: " + reads + Environment.NewLine, output);
        Assert.Contains("Writes: " + writes + Environment.NewLine, output);
    }

    [Fact]
    public void SqlLineageAsksForADialectWhenNoneIsSet() =>
        Assert.Contains("Choose a SQL dialect", Assert.Throws<ArgumentException>(() => Run("sql-lineage", Sample, new ToolOptions())).Message);

    [Theory]
    [InlineData("10", "1", "5", "false")]
    [InlineData("1", "5", "6", "true")]
    public void RandomRejectsAnInvertedRangeAndTooManyUniqueValues(string min, string max, string count, string unique) =>
        Assert.Throws<ArgumentException>(() => Run("random", "", new ToolOptions { ControlValues = { ["random-min"] = min, ["random-max"] = max, ["random-count"] = count, ["random-unique"] = unique } }));
}
