/*
 * Generates random integers for the random tool. Controls describes its four inputs with their
 * defaults and limits, Run reads those values, and Random checks them before drawing numbers from
 * the cryptographic generator.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace DradaTo.Core;

public static class TextNumberNativeTools
{
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "random" };

    /// <summary>
    /// The controls the app shows for each tool; the contract lists the same ids.
    /// </summary>
    public static IReadOnlyList<ToolControlCapability> Controls(string slug) => slug switch
    {
        "random" =>
        [
            new("random-min", null, "number", "Minimum", null, null, null, true, "1", "-1000000000", "1000000000", "1"),
            new("random-max", null, "number", "Maximum", null, null, null, true, "100", "-1000000000", "1000000000", "1"),
            new("random-count", null, "number", "How many", null, null, null, true, "10", "1", "10000", "1"),
            new("random-unique", null, "checkbox", "Unique values", null, null, null, false, "false"),
        ],
        _ => throw new NotSupportedException("Unsupported text and number tool.")
    };

    public static ToolResult Run(string slug, string input, ToolOptions options) => slug switch
    {
        "random" => Random(options.NumberValue("random-min", 1), options.NumberValue("random-max", 100), options.NumberValue("random-count", 10), options.IsChecked("random-unique")),
        _ => throw new NotSupportedException("Unsupported text and number tool.")
    };

    /// <summary>
    /// Draws whole numbers from min to max, both included, with the cryptographic generator; unique draws
    /// repeat until count distinct values are found.
    /// </summary>
    static ToolResult Random(double min, double max, double count, bool unique)
    {
        // Whole also rejects NaN and the infinities, since their remainder by 1 is NaN. The limit
        // keeps both ends, and max + 1, inside the int range.
        if (!Whole(min, 1_000_000_000) || !Whole(max, 1_000_000_000))
            throw new ArgumentException("Enter whole numbers between -1000000000 and 1000000000 for the minimum and maximum.");
        if (!Whole(count, 10_000) || count < 1) throw new ArgumentException("Enter a count between 1 and 10000.");
        if (min > max) throw new ArgumentException("The minimum must not be above the maximum; enter a smaller minimum or a larger maximum.");
        // This is worked out in double, so the widest range, 2000000001 values, does not overflow
        // int.
        var range = max - min + 1;
        if (unique && count > range)
            throw new ArgumentException($"Only {range.ToString(CultureInfo.InvariantCulture)} unique values lie between {min.ToString(CultureInfo.InvariantCulture)} and {max.ToString(CultureInfo.InvariantCulture)}; lower the count or allow repeats.");
        var values = new List<int>();
        var seen = new HashSet<int>();
        // In unique mode a repeat is thrown away and the draw is made again. At the limit of 10000
        // unique values from a range of 10000, this takes about 98,000 draws on average.
        while (values.Count < count)
        {
            // GetInt32's upper bound is exclusive, hence max + 1. The earlier min ≤ max check
            // keeps the bounds in order.
            var value = RandomNumberGenerator.GetInt32((int)min, (int)max + 1);
            if (!unique || seen.Add(value)) values.Add(value);
        }
        return new(string.Join(Environment.NewLine, values.Select(value => value.ToString(CultureInfo.InvariantCulture))),
            $"{values.Count} {(unique ? "unique " : "")}random integer(s) from {min.ToString(CultureInfo.InvariantCulture)} to {max.ToString(CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Example: 2.5 % 1 is 0.5, so 2.5 is refused.
    /// </summary>
    static bool Whole(double value, double limit) => value % 1 == 0 && Math.Abs(value) <= limit;
}
