/*
 * Converts one number into every unit of the same kind and returns the results as text rows. Units
 * holds each kind's table, in which Factor is the value of one unit in that kind's base unit.
 * Convert parses a number and an optional unit, resolves the source unit, and converts through the
 * base unit, or through Celsius for temperature. It then formats one tab-separated row per unit.
 * Slugs lists the thirteen kinds that Units handles.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

/// <summary>
/// Factor is the value of one unit in the base unit of its kind, for example 1000 for km among
/// lengths in metres. Temperature units carry 1 because they are converted by formula instead.
/// </summary>
public sealed record NativeUnitDefinition(string Id, string Label, string Symbol, double Factor);

public static partial class UnitConversionNativeTools
{
    /// <summary>
    /// Comparison is ordinal, so a slug must match exactly, including case.
    /// </summary>
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal)
    {
        "calcarea", "calcheat", "calcvolume", "calcpressure", "calcpower", "calclength",
        "calctemperature", "calctime", "calcspeed", "calcangle", "calcdata", "calcthickness", "calcforce"
    };

    /// <summary>
    /// An unknown slug yields an empty list. The first entry of each list is the default source
    /// unit when the input names none, and for most kinds it is also the base unit with factor 1.
    /// </summary>
    public static IReadOnlyList<NativeUnitDefinition> Units(string slug) => slug switch
    {
        "calcarea" => [U("m2", "Square metre", "m²", 1), U("km2", "Square kilometre", "km²", 1000000), U("ha", "Hectare", "ha", 10000), U("are", "Are", "a", 100), U("dm2", "Square decimetre", "dm²", 0.01), U("cm2", "Square centimetre", "cm²", 0.0001), U("mm2", "Square millimetre", "mm²", 0.000001), U("mi2", "Square mile", "mi²", 2589988.110336), U("acre", "Acre", "acre", 4046.8564224), U("rod2", "Square rod", "rod²", 25.29285264), U("yd2", "Square yard", "yd²", 0.83612736), U("ft2", "Square foot", "ft²", 0.09290304), U("in2", "Square inch", "in²", 0.00064516)],
        "calcheat" => [U("j", "Joule", "J", 1), U("kj", "Kilojoule", "kJ", 1000), U("cal", "Calorie", "cal", 4.184), U("kcal", "Kilocalorie", "kcal", 4184), U("kwh", "Kilowatt-hour", "kWh", 3600000), U("hph", "Horsepower-hour", "hp·h", 2684519.537696), U("psh", "Metric horsepower-hour", "PS·h", 2647795.5), U("kgfm", "Kilogram-force metre", "kgf·m", 9.80665), U("btu", "British thermal unit", "BTU", 1055.05585262), U("ftlb", "Foot-pound force", "ft·lbf", 1.3558179483314)],
        "calcvolume" => [U("m3", "Cubic metre", "m³", 1), U("l", "Litre", "L", 0.001), U("ml", "Millilitre", "mL", 0.000001), U("cm3", "Cubic centimetre", "cm³", 0.000001), U("mm3", "Cubic millimetre", "mm³", 0.000000001), U("km3", "Cubic kilometre", "km³", 1000000000), U("yd3", "Cubic yard", "yd³", 0.764554857984), U("ft3", "Cubic foot", "ft³", 0.028316846592), U("in3", "Cubic inch", "in³", 0.0000163870640), U("usgal", "US gallon", "US gal", 0.003785411784), U("usqt", "US quart", "US qt", 0.000946352946), U("uspt", "US pint", "US pt", 0.000473176473), U("uscup", "US cup", "US cup", 0.0002365882365), U("usfloz", "US fluid ounce", "US fl oz", 0.0000295735295625), U("ustbsp", "US tablespoon", "US tbsp", 0.00001478676478125), U("ustsp", "US teaspoon", "US tsp", 0.00000492892159375), U("impgal", "Imperial gallon", "imp gal", 0.00454609), U("impqt", "Imperial quart", "imp qt", 0.0011365225), U("imppt", "Imperial pint", "imp pt", 0.00056826125), U("impfloz", "Imperial fluid ounce", "imp fl oz", 0.0000284130625), U("barrel", "Oil barrel", "bbl", 0.158987294928), U("bushel", "US bushel", "bu", 0.03523907016688), U("acreft", "Acre-foot", "acre·ft", 1233.48183754752)],
        "calcpressure" => [U("pa", "Pascal", "Pa", 1), U("kpa", "Kilopascal", "kPa", 1000), U("mpa", "Megapascal", "MPa", 1000000), U("bar", "Bar", "bar", 100000), U("mbar", "Millibar / hectopascal", "mbar", 100), U("atm", "Standard atmosphere", "atm", 101325), U("psi", "Pound per square inch", "psi", 6894.757293168), U("torr", "Torr", "Torr", 133.3223684211), U("mmhg", "Millimetre of mercury", "mmHg", 133.322387415), U("inhg", "Inch of mercury", "inHg", 3386.389), U("kgfcm2", "Kilogram-force per cm²", "kgf/cm²", 98066.5), U("cmh2o", "Centimetre of water", "cmH₂O", 98.0665), U("mmh2o", "Millimetre of water", "mmH₂O", 9.80665)],
        "calcpower" => [U("w", "Watt", "W", 1), U("kw", "Kilowatt", "kW", 1000), U("mw", "Megawatt", "MW", 1000000), U("gw", "Gigawatt", "GW", 1000000000), U("milliwatt", "Milliwatt", "mW", 0.001), U("hp", "Mechanical horsepower", "hp", 745.699871582), U("ps", "Metric horsepower", "PS", 735.49875), U("btuh", "BTU per hour", "BTU/h", 0.2930710701722222), U("ftlbs", "Foot-pound force per second", "ft·lbf/s", 1.3558179483314)],
        "calclength" => [U("m", "Metre", "m", 1), U("km", "Kilometre", "km", 1000), U("cm", "Centimetre", "cm", 0.01), U("mm", "Millimetre", "mm", 0.001), U("um", "Micrometre", "µm", 0.000001), U("nm", "Nanometre", "nm", 0.000000001), U("mi", "Mile", "mi", 1609.344), U("yd", "Yard", "yd", 0.9144), U("ft", "Foot", "ft", 0.3048), U("in", "Inch", "in", 0.0254), U("nmi", "Nautical mile", "nmi", 1852), U("au", "Astronomical unit", "au", 149597870700), U("ly", "Light-year", "ly", 9460730472580800), U("pc", "Parsec", "pc", 30856775814913673)],
        "calctemperature" => [U("c", "Celsius", "°C", 1), U("f", "Fahrenheit", "°F", 1), U("k", "Kelvin", "K", 1), U("r", "Rankine", "°R", 1), U("re", "Réaumur", "°Ré", 1)],
        "calctime" => [U("s", "Second", "s", 1), U("ms", "Millisecond", "ms", 0.001), U("us", "Microsecond", "µs", 0.000001), U("ns", "Nanosecond", "ns", 0.000000001), U("min", "Minute", "min", 60), U("h", "Hour", "h", 3600), U("day", "Day", "d", 86400), U("week", "Week", "wk", 604800), U("fortnight", "Fortnight", "fortnight", 1209600), U("year", "Mean Gregorian year", "yr", 31556952)],
        "calcspeed" => [U("ms", "Metre per second", "m/s", 1), U("kmh", "Kilometre per hour", "km/h", 1/3.6), U("mph", "Mile per hour", "mph", 0.44704), U("knot", "Knot", "kn", 0.514444444444), U("fts", "Foot per second", "ft/s", 0.3048), U("kms", "Kilometre per second", "km/s", 1000), U("mach", "Mach at 20 °C", "Mach", 343), U("c", "Speed of light", "c", 299792458)],
        "calcangle" => [U("rad", "Radian", "rad", 1), U("deg", "Degree", "°", Math.PI / 180), U("grad", "Gradian", "gon", Math.PI / 200), U("turn", "Turn", "turn", Math.PI * 2), U("arcmin", "Arcminute", "′", Math.PI / 10800), U("arcsec", "Arcsecond", "″", Math.PI / 648000), U("mil", "NATO mil", "mil", Math.PI * 2 / 6400)],
        "calcdata" => [U("bit", "Bit", "bit", 0.125), U("byte", "Byte", "B", 1), U("kb", "Kilobyte", "kB", 1000), U("mb", "Megabyte", "MB", 1000000), U("gb", "Gigabyte", "GB", 1000000000), U("tb", "Terabyte", "TB", 1000000000000), U("kib", "Kibibyte", "KiB", 1024), U("mib", "Mebibyte", "MiB", 1048576), U("gib", "Gibibyte", "GiB", 1073741824), U("tib", "Tebibyte", "TiB", 1099511627776)],
        "calcthickness" => [U("kgm3", "Kilogram per cubic metre", "kg/m³", 1), U("gcm3", "Gram per cubic centimetre", "g/cm³", 1000), U("kgl", "Kilogram per litre", "kg/L", 1000), U("gl", "Gram per litre", "g/L", 1), U("lbft3", "Pound per cubic foot", "lb/ft³", 16.01846337396), U("lbin3", "Pound per cubic inch", "lb/in³", 27679.9047102)],
        "calcforce" => [U("n", "Newton", "N", 1), U("kn", "Kilonewton", "kN", 1000), U("mn", "Millinewton", "mN", 0.001), U("dyn", "Dyne", "dyn", 0.00001), U("kgf", "Kilogram-force", "kgf", 9.80665), U("gf", "Gram-force", "gf", 0.00980665), U("lbf", "Pound-force", "lbf", 4.4482216152605), U("kip", "Kip-force", "kip", 4448.2216152605), U("tf", "Metric ton-force", "tf", 9806.65)],
        _ => []
    };

    /// <summary>
    /// Example, with the unit taken from the text: "2 km" on calclength parses 2 and km, becomes
    /// 2000 m, and gives rows such as "Mile [mi]\t1.24274238447", which is 2000 / 1609.344.
    /// </summary>
    public static ToolResult Convert(string slug, string input, ToolOptions options)
    {
        var units = Units(slug);
        // An empty table means the slug has no converter here, so nothing further is attempted.
        if (units.Count == 0) throw new NotSupportedException("This unit converter is unavailable.");
        var text = options.Value("converter-value", input).Trim();
        var match = ValuePattern().Match(text);
        // Fails when the text does not start with a number. A matched number can still overflow,
        // for example 1e400 parses to infinity, and IsFinite then rejects it.
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            throw new ArgumentException("Enter a finite numeric value to convert.");
        // When nothing follows the number, the id of the first unit in the table is passed as the
        // default.
        var requested = options.Value("converter-unit", string.IsNullOrWhiteSpace(match.Groups[2].Value) ? units[0].Id : match.Groups[2].Value.Trim());
        // A symbol typed in its exact case wins, so mW is the milliwatt and not the megawatt id mw.
        var source = units.FirstOrDefault(unit => unit.Symbol == requested) ?? units.FirstOrDefault(unit => Matches(unit, requested))
            ?? throw new ArgumentException("Choose a supported source unit.");
        var converted = new List<(NativeUnitDefinition Unit, double Value)>();
        // Temperature scales have offsets, so plain factors cannot work; every value goes to
        // Celsius and back. Example: 212 °F gives (212 - 32) * 5 / 9 = 100 °C, then 373.15 K and
        // 671.67 °R.
        if (slug == "calctemperature")
        {
            var celsius = ToCelsius(value, source.Id);
            // Values up to 1e-9 below absolute zero pass, to absorb rounding in the formulas;
            // anything colder throws.
            if (celsius < -273.15 - 1e-9) throw new ArgumentException("Temperature cannot be below absolute zero.");
            // Every unit, including the source, gets a row, in table order.
            converted.AddRange(units.Select(unit => (unit, FromCelsius(celsius, unit.Id))));
        }
        else
        {
            // Multiplying by the source factor converts into the base unit and dividing by each
            // factor converts out. For example, 3 ft is 0.9144 m, which becomes 0.9144 / 0.0254 =
            // 36 in.
            var baseValue = value * source.Factor;
            converted.AddRange(units.Select(unit => (unit, baseValue / unit.Factor)));
        }
        var rows = new StringBuilder();
        foreach (var row in converted)
        {
            // The line break goes before every row except the first, so the text has no trailing
            // newline.
            if (rows.Length > 0) rows.AppendLine();
            // Each row reads label, symbol in brackets, a tab, then the value, e.g. "Kilometre
            // [km]\t2".
            rows.Append(row.Unit.Label).Append(" [").Append(row.Unit.Symbol).Append("]\t").Append(Format(row.Value));
        }
        // The summary count equals the number of units in the table, because every unit is
        // converted.
        return new ToolResult(rows.ToString(), $"Converted {Format(value)} {source.Symbol} to {converted.Count} unit(s)");
    }

    private static NativeUnitDefinition U(string id, string label, string symbol, double factor) => new(id, label, symbol, factor);

    /// <summary>
    /// Compares the request with the id, symbol and label, ignoring case, so "kilometre", "KM" and
    /// "km" all find the kilometre.
    /// </summary>
    private static bool Matches(NativeUnitDefinition unit, string requested) =>
        unit.Id.Equals(requested, StringComparison.OrdinalIgnoreCase)
        || unit.Symbol.Equals(requested, StringComparison.OrdinalIgnoreCase)
        || unit.Label.Equals(requested, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is the inverse of FromCelsius. Any id without a case, including c, passes the value
    /// through unchanged. Example: 80 °Ré * 5 / 4 = 100 °C.
    /// </summary>
    private static double ToCelsius(double value, string unit) => unit switch
    {
        "f" => (value - 32) * 5 / 9,
        "k" => value - 273.15,
        "r" => value * 5 / 9 - 273.15,
        "re" => value * 5 / 4,
        _ => value
    };

    /// <summary>
    /// Rankine is computed through Kelvin: 0 °C becomes 273.15 K and then 491.67 °R.
    /// </summary>
    private static double FromCelsius(double value, string unit) => unit switch
    {
        "f" => value * 9 / 5 + 32,
        "k" => value + 273.15,
        "r" => (value + 273.15) * 9 / 5,
        "re" => value * 4 / 5,
        _ => value
    };

    /// <summary>
    /// Magnitudes under 5e-15 print as 0 so floating residue does not appear. Other values use 12
    /// significant digits with invariant formatting, e.g. 1/3 prints as 0.333333333333, and very
    /// large or small values switch to exponent form.
    /// </summary>
    private static string Format(double value) => Math.Abs(value) < 5e-15 ? "0" : value.ToString("G12", CultureInfo.InvariantCulture);
    /// <summary>
    /// Group 1 is the number: an optional sign, digits with an optional fraction or a leading dot,
    /// and an optional exponent. Group 2 is the rest, with outer spaces trimmed. For example, "
    /// -1.5e3 psi " gives -1.5e3 and psi, while "5." and ".5" match but a lone "." does not.
    /// </summary>
    [GeneratedRegex(@"^\s*([+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?)\s*(.*?)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex ValuePattern();
}
