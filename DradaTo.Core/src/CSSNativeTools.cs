/*
 * Turns form options, each read by a string id, into CSS snippets and small text reports about
 * CSS. Run sends a slug to one private generator. Each generator reads its inputs through V and N,
 * builds text, and returns a ToolResult holding the output and a short summary. AdditionalControls
 * describes the extra textarea inputs for six slugs, and their defaults repeat the fallbacks the
 * generators pass. Calls share no state; the only static data is the Slugs set.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

public static class CSSNativeTools
{
    /// <summary>
    /// Holds the same twenty slugs as the arms of Run. A slug added here without a matching arm in
    /// Run would reach the discard arm and throw NotSupportedException.
    /// </summary>
    public static readonly HashSet<string> Slugs = ["cssvars", "cssclamp", "bezier", "cssgrid", "gradient", "flexbox", "boxshadow", "transform", "cssfilter", "keyframes", "borderradius", "clippath", "textshadow", "scrollbar", "transition", "specificity", "containerquery", "supports", "csslayers", "logicalcss"];

    /// <summary>
    /// Unknown slugs throw NotSupportedException. Bad numeric or structured input throws
    /// ArgumentException from inside the chosen generator.
    /// </summary>
    public static ToolResult Run(string slug, ToolOptions o) => slug switch
    {
        "cssvars" => Variables(o), "cssclamp" => Clamp(o), "bezier" => Bezier(o), "cssgrid" => Grid(o), "gradient" => Gradient(o), "flexbox" => Flex(o),
        "boxshadow" => BoxShadow(o), "transform" => Transform(o), "cssfilter" => Filter(o), "keyframes" => Keyframes(o), "borderradius" => BorderRadius(o),
        "clippath" => ClipPath(o), "textshadow" => TextShadow(o), "scrollbar" => Scrollbar(o), "transition" => Transition(o), "specificity" => Specificity(o),
        "containerquery" => ContainerQuery(o), "supports" => Supports(o), "csslayers" => Layers(o), "logicalcss" => Logical(o), _ => throw new NotSupportedException(),
    };

    /// <summary>
    /// Slugs without a multiline input get an empty list. Each control id must equal the key its
    /// generator reads, or the textarea's text would never be used.
    /// </summary>
    public static IReadOnlyList<ToolControlCapability> AdditionalControls(string slug)
    {
        // Each textarea's default matches the fallback the tool itself uses.
        static ToolControlCapability T(string id, string label, string value) => new(id, null, "textarea", label, null, null, null, null, Default: value);
        return slug switch
        {
            "gradient" => [T("gradient-stops", "Color stops (color position per line)", "#16a36a 0\n#1d4ed8 100")],
            "boxshadow" => [T("cs-shadow-layers", "Shadow layers (x y blur spread color opacity inset)", "0 12 30 -8 #0f172a 0.28 false")],
            "keyframes" => [T("cs-key-frames", "Frames (offset opacity x y rotate scale)", "0 0 0 16 0 0.96\n100 1 0 0 0 1")],
            "clippath" => [T("cs-clip-points", "Custom polygon points", "50% 0%, 100% 100%, 0% 100%")],
            "textshadow" => [T("cs-text-shadow-layers", "Shadow layers (x y blur color opacity)", "0 4 18 #000000 0.4")],
            "csslayers" => [T("cs-layer-list", "Layers (name | CSS rules)", "reset | *,*::before,*::after{box-sizing:border-box;}\ncomponents | .button{padding:.65rem 1rem;}\nutilities | .hidden{display:none!important;}")],
            _ => [],
        };
    }

    static string V(ToolOptions o, string id, string fallback) => o.Value(id, fallback);
    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, so "1.5" and "1e3" parse but "1,5"
    /// does not. Text that fails to parse, as well as NaN or an infinity, throws ArgumentException
    /// naming the id. The fallback is formatted invariantly so that it parses back to the same
    /// number.
    /// </summary>
    static double N(ToolOptions o, string id, double fallback)
    {
        if (!double.TryParse(V(o, id, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n)) throw new ArgumentException(id + " must be a finite number.");
        return n;
    }
    /// <summary>
    /// Prints up to six decimals, drops trailing zeros and always uses a dot: 1.0 gives "1" and 1/3
    /// gives "0.333333".
    /// </summary>
    static string F(double n) => n.ToString("0.######", CultureInfo.InvariantCulture);
    static string Name(string raw, string fallback)
    {
        // Replaces each character outside letters, digits, underscore and hyphen with a hyphen, so
        // "my anim!" becomes "my-anim-".
        var value = Regex.Replace(raw, @"[^A-Za-z0-9_-]", "-");
        if (value.Length == 0) value = fallback;
        // CSS identifiers cannot start with a digit, so a name like "3d" gets a prefix and becomes
        // "brinevia-3d".
        if (char.IsDigit(value[0])) value = "brinevia-" + value;
        return value;
    }
    static string Rgba(string hex, double alpha)
    {
        // Only six-digit #rrggbb values are converted. Named colors, #rgb and any other form are
        // returned unchanged, and the alpha is then dropped.
        if (!Regex.IsMatch(hex, "^#[0-9a-fA-F]{6}$")) return hex;
        var value = Convert.ToUInt32(hex[1..], 16);
        // For example, "#ff8000" splits into 255, 128 and 0. An alpha of 1.5 is clamped to 1.
        return $"rgba({(value >> 16) & 255}, {(value >> 8) & 255}, {value & 255}, {F(Math.Clamp(alpha, 0, 1))})";
    }

    static ToolResult Variables(ToolOptions o)
    {
        var source = V(o, "cssvars-source", ":root { --brand: #16a36a; --space: 1rem; }\n.button { color: var(--brand); margin: var(--space); }");
        // Each match takes a custom property name and its value up to the next ';', '{' or '}'. A
        // definition repeated twice is counted and listed twice.
        var definitions = Regex.Matches(source, @"--([A-Za-z0-9_-]+)\s*:\s*([^;{}]+)").Select(m => (m.Groups[1].Value, m.Groups[2].Value.Trim())).ToArray();
        // Group 2 is empty when there is no fallback. A fallback containing its own var(...) is
        // cut at the first ')'; it is read in a lookahead, so the var(...) inside it is matched too.
        var uses = Regex.Matches(source, @"var\(\s*--([A-Za-z0-9_-]+)(?=(?:\s*,\s*([^\)]+))?\))").Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToArray();
        // The ordinal set merges duplicate definitions. The unresolved and unused checks below
        // work on names only, not on values.
        var names = definitions.Select(x => x.Item1).ToHashSet(StringComparer.Ordinal);
        // Lists names referenced at least once but never defined, without duplicates and sorted. A
        // var() inside another definition's value counts as a reference.
        var unresolved = uses.Select(x => x.Item1).Distinct().Where(x => !names.Contains(x)).Order().ToArray();
        // Lists defined names that no var() refers to. With the default source, --brand and
        // --space are both used, so this prints "none".
        var unused = names.Where(x => uses.All(y => y.Item1 != x)).Order().ToArray();
        var lines = new List<string> { $"Definitions ({definitions.Length})" };
        lines.AddRange(definitions.Select(x => $"--{x.Item1}: {x.Item2};"));
        lines.Add(""); lines.Add($"References ({uses.Length})");
        lines.AddRange(uses.Select(x => $"--{x.Item1}" + (x.Item2.Length > 0 ? " · fallback " + x.Item2 : "")));
        lines.Add(""); lines.Add("Unresolved: " + (unresolved.Length == 0 ? "none" : string.Join(", ", unresolved.Select(x => "--" + x))));
        lines.Add("Unused: " + (unused.Length == 0 ? "none" : string.Join(", ", unused.Select(x => "--" + x))));
        // The reference count in the summary counts every var() occurrence, repeats included.
        return new ToolResult(string.Join(Environment.NewLine, lines), $"{definitions.Length} definition(s) · {uses.Length} reference(s) · {unresolved.Length} unresolved");
    }

    static ToolResult Clamp(ToolOptions o)
    {
        var property = V(o, "fl-clamp-property", "font-size"); var min = N(o, "fl-clamp-min", 16); var max = N(o, "fl-clamp-max", 32);
        var minVw = N(o, "fl-clamp-min-vw", 320); var maxVw = N(o, "fl-clamp-max-vw", 1440); var unit = V(o, "fl-clamp-unit", "rem"); var root = N(o, "fl-clamp-root", 16);
        // Each range must be strictly increasing and the root size positive. This also keeps the
        // slope below from dividing by zero.
        if (max <= min || maxVw <= minVw || root <= 0) throw new ArgumentException("Maximum values must exceed minimum values and the root size must be positive.");
        // Example with 16→32 over 320→1440px: slope = 16/1120*100 = 1.428571vw and intercept = 16
        // − 1.428571*3.2 = 11.428571. With rem and root 16 that gives clamp(1rem, calc(0.714286rem
        // + 1.428571vw), 2rem). Any unit other than rem keeps the pixel numbers and only changes
        // the suffix.
        var slopeVw = (max - min) / (maxVw - minVw) * 100; var intercept = min - slopeVw * minVw / 100; var divisor = unit == "rem" ? root : 1;
        var value = $"clamp({F(min / divisor)}{unit}, calc({F(intercept / divisor)}{unit} + {F(slopeVw)}vw), {F(max / divisor)}{unit})";
        return new ToolResult($"{property}: {value};\n\n/* viewport: {F(minVw)}px → {F(maxVw)}px · slope: {F(slopeVw)} */", "Generated a fluid " + property + " clamp");
    }
    static ToolResult Bezier(ToolOptions o)
    {
        var x1 = N(o, "fl-bezier-x1", .25); var y1 = N(o, "fl-bezier-y1", .1); var x2 = N(o, "fl-bezier-x2", .25); var y2 = N(o, "fl-bezier-y2", 1); var duration = N(o, "fl-bezier-duration", 900);
        // CSS allows cubic-bezier X coordinates only in 0..1. Y values are left free so curves can
        // overshoot.
        if (x1 is < 0 or > 1 || x2 is < 0 or > 1 || duration < 0) throw new ArgumentException("Bezier X control points must be between 0 and 1 and duration cannot be negative.");
        var value = $"cubic-bezier({F(x1)}, {F(y1)}, {F(x2)}, {F(y2)})";
        // Evaluates the Bézier y-polynomial, with end points (0,0) and (1,1), at the curve
        // parameter t = 0, 0.1 … 1. The label is t as a percent, and x is not solved for. Example
        // at t = 0.5 with y1 = .1 and y2 = 1: 0.0375 + 0.375 + 0.125 = 0.5375.
        var samples = Enumerable.Range(0, 11).Select(i => { var t = i / 10d; var inv = 1 - t; var y = 3 * inv * inv * t * y1 + 3 * inv * t * t * y2 + t * t * t; return $"{i * 10}%\t{F(y)}"; });
        return new ToolResult($"transition-timing-function: {value};\ntransition-duration: {F(duration)}ms;\n\nProgress samples\n{string.Join(Environment.NewLine, samples)}", "Generated " + value);
    }

    static ToolResult Grid(ToolOptions o)
    {
        // The column count is cast to an integer and kept at least 1. The minimum track width is
        // at least 1px. The gap is kept non-negative and the item count is clamped to 1..100.
        var mode = V(o, "fl-grid-mode", "auto"); var columns = Math.Max(1, (int)N(o, "fl-grid-columns", 4)); var min = Math.Max(1, N(o, "fl-grid-min", 180));
        var gap = Math.Max(0, N(o, "fl-grid-gap", 16)); var count = Math.Clamp((int)N(o, "fl-grid-items", 8), 1, 100); var align = V(o, "fl-grid-align", "stretch"); var justify = V(o, "fl-grid-justify", "stretch");
        // Only the exact mode "fixed" uses the column count. Any other mode gives an auto-fit
        // grid, where min(100%, Npx) keeps one track from being wider than a narrow container.
        var template = mode == "fixed" ? $"repeat({columns}, minmax(0, 1fr))" : $"repeat(auto-fit, minmax(min(100%, {F(min)}px), 1fr))";
        var css = $".grid {{\n  display: grid;\n  grid-template-columns: {template};\n  gap: {F(gap)}px;\n  align-items: {align};\n  justify-items: {justify};\n}}";
        var html = "<div class=\"grid\">\n" + string.Join("\n", Enumerable.Range(1, count).Select(i => $"  <article class=\"grid__item\">Item {i}</article>")) + "\n</div>";
        // An action label containing "html", in any case, returns only the markup. Any other label
        // returns the CSS followed by the markup.
        return new ToolResult(o.ActionLabel.Contains("html", StringComparison.OrdinalIgnoreCase) ? html : css + "\n\n" + html, $"Generated a {mode} grid with {count} item(s)");
    }

    static ToolResult Gradient(ToolOptions o)
    {
        var type = V(o, "fl-gradient-type", "linear"); var angle = N(o, "fl-gradient-angle", 135);
        var stops = V(o, "gradient-stops", "#16a36a 0\n#1d4ed8 100").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => { var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries); return p[0] + (p.Length > 1 && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pos) ? " " + F(Math.Clamp(pos, 0, 100)) + "%" : ""); }).ToArray();
        if (stops.Length < 2) throw new ArgumentException("Add at least two color stops.");
        // Linear gradients use the angle directly and conic ones use "from angle". Any other type
        // becomes a circle radial gradient, which ignores the angle.
        var inner = type == "linear" ? $"linear-gradient({F(angle)}deg" : type == "conic" ? $"conic-gradient(from {F(angle)}deg" : "radial-gradient(circle";
        return new ToolResult($"background: {inner}, {string.Join(", ", stops)});", $"Generated a {type} gradient with {stops.Length} stops");
    }

    static ToolResult Flex(ToolOptions o)
    {
        var direction = V(o, "cs-flex-direction", "row"); var wrap = V(o, "cs-flex-wrap", "nowrap"); var justify = V(o, "cs-flex-justify", "flex-start");
        // Keyword values are inserted as typed. Only the gap (kept non-negative) and the item
        // count (clamped to 1..100) are parsed.
        var align = V(o, "cs-flex-align", "stretch"); var content = V(o, "cs-flex-content", "stretch"); var gap = Math.Max(0, N(o, "cs-flex-gap", 16)); var count = Math.Clamp((int)N(o, "cs-flex-items", 6), 1, 100);
        var css = $".flex {{\n  display: flex;\n  flex-direction: {direction};\n  flex-wrap: {wrap};\n  justify-content: {justify};\n  align-items: {align};\n  align-content: {content};\n  gap: {F(gap)}px;\n}}";
        var html = "<div class=\"flex\">\n" + string.Join("\n", Enumerable.Range(1, count).Select(i => $"  <div class=\"flex__item\">Item {i}</div>")) + "\n</div>";
        return new ToolResult(css + "\n\n" + html, $"Generated a flex container with {count} item(s)");
    }

    static ToolResult BoxShadow(ToolOptions o)
    {
        var layers = V(o, "cs-shadow-layers", "");
        var values = new List<string>();
        // A non-empty layer textarea replaces the single-layer fields completely.
        if (layers.Trim().Length > 0)
        {
            var index = 0;
            foreach (var raw in layers.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                index++; var p = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // Tokens 0–3 and the opacity at token 5 must be numbers. The color at token 4 is
                // not checked, and a line with fewer than six tokens stops the whole run with the
                // layer's 1-based index.
                if (p.Length < 6 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var sx) || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sy) || !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var blur) || !double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var spread) || !double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
                    throw new ArgumentException($"Shadow layer {index} must contain x y blur spread color opacity [inset].");
                // Inset is added only when a seventh token is exactly "true". Negative blur is
                // raised to 0. The default line gives "0px 12px 30px -8px rgba(15, 23, 42, 0.28)".
                values.Add($"{(p.Length > 6 && p[6] == "true" ? "inset " : "")}{F(sx)}px {F(sy)}px {F(Math.Max(0, blur))}px {F(spread)}px {Rgba(p[4], opacity)}");
            }
        }
        else values.Add($"{(o.IsChecked("cs-shadow-inset", false) ? "inset " : "")}{V(o, "cs-shadow-x", "0")}px {V(o, "cs-shadow-y", "12")}px {V(o, "cs-shadow-blur", "30")}px {V(o, "cs-shadow-spread", "-8")}px {Rgba(V(o, "cs-shadow-color", "#0f172a"), N(o, "cs-shadow-opacity", .28))}");
        return new ToolResult("box-shadow: " + string.Join(",\n  ", values) + ";", $"Generated {values.Count} shadow layer(s)");
    }

    static ToolResult Transform(ToolOptions o)
    {
        // Every value is inserted as typed. The functions appear in the order translate, rotate,
        // skew, scale, and because CSS applies them in list order, reordering them changes the
        // rendered result.
        var css = $"transform: translate({V(o, "cs-transform-x", "0")}px, {V(o, "cs-transform-y", "0")}px) rotate({V(o, "cs-transform-rotate", "0")}deg) skew({V(o, "cs-transform-skew-x", "0")}deg, {V(o, "cs-transform-skew-y", "0")}deg) scale({V(o, "cs-transform-scale-x", "1")}, {V(o, "cs-transform-scale-y", "1")});\ntransform-origin: {V(o, "cs-transform-origin-x", "50")}% {V(o, "cs-transform-origin-y", "50")}% ;";
        return new ToolResult(css, "Generated CSS transform and origin");
    }

    static ToolResult Filter(ToolOptions o)
    {
        // The mode string becomes the property name. The eight functions always appear in this
        // order, and the summary's count of 8 matches the array length.
        var mode = V(o, "cs-filter-mode", "filter"); var functions = new[] { "brightness(" + V(o, "cs-filter-brightness", "100") + "%)", "contrast(" + V(o, "cs-filter-contrast", "100") + "%)", "saturate(" + V(o, "cs-filter-saturate", "100") + "%)", "grayscale(" + V(o, "cs-filter-grayscale", "0") + "%)", "sepia(" + V(o, "cs-filter-sepia", "0") + "%)", "hue-rotate(" + V(o, "cs-filter-hue", "0") + "deg)", "blur(" + V(o, "cs-filter-blur", "0") + "px)", "opacity(" + V(o, "cs-filter-opacity", "100") + "%)" };
        return new ToolResult($"{mode}: " + string.Join(' ', functions) + ";", $"Generated {mode} with 8 functions");
    }

    static ToolResult Keyframes(ToolOptions o)
    {
        // The animation name is sanitized through Name with the same fallback, and a negative
        // duration becomes 0.
        var name = Name(V(o, "cs-key-name", "brineviaMotion"), "brineviaMotion"); var duration = Math.Max(0, N(o, "cs-key-duration", 1400));
        var timing = V(o, "cs-key-timing", "ease"); var iteration = V(o, "cs-key-iteration", "1"); var frames = new List<string>();
        var index = 0;
        foreach (var raw in V(o, "cs-key-frames", "0 0 0 16 0 0.96\n100 1 0 0 0 1").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            index++; var p = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Only the offset and opacity are parsed. The x, y, rotate and scale tokens are
            // inserted verbatim, and an offset outside 0..100 is clamped, so 150 becomes 100%.
            if (p.Length < 6 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var offset) || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity)) throw new ArgumentException($"Keyframe {index} must contain offset opacity x y rotate scale.");
            frames.Add($"  {F(Math.Clamp(offset, 0, 100))}% {{ opacity: {F(opacity)}; transform: translate({p[2]}px, {p[3]}px) rotate({p[4]}deg) scale({p[5]}); }}");
        }
        // Frames are kept in input order, without sorting or merging duplicates, and at least two
        // must remain.
        if (frames.Count < 2) throw new ArgumentException("Add at least two keyframes.");
        // The shorthand has a fixed 0ms delay. The iteration value is inserted as typed, so
        // "infinite" also works.
        return new ToolResult($"@keyframes {name} {{\n" + string.Join("\n", frames) + $"\n}}\n\n.animated {{ animation: {name} {F(duration)}ms {timing} 0ms {iteration}; }}", $"Generated {frames.Count} keyframes");
    }

    static ToolResult BorderRadius(ToolOptions o)
    {
        string X(string k, string d) => V(o, "cs-radius-" + k, d);
        // The four horizontal radii come before the slash and the four vertical radii after it.
        // Each group follows the CSS corner order: top-left, top-right, bottom-right, bottom-left.
        var css = $"border-radius: {X("tlx", "18")}% {X("trx", "18")}% {X("brx", "18")}% {X("blx", "18")}% / {X("tly", "18")}% {X("try", "18")}% {X("bry", "18")}% {X("bly", "18")}% ;\nwidth: {V(o, "cs-radius-width", "280")}px;\nheight: {V(o, "cs-radius-height", "220")}px;";
        return new ToolResult(css, "Generated an eight-value border radius");
    }

    static ToolResult ClipPath(ToolOptions o)
    {
        var shape = V(o, "cs-clip-preset", "triangle"); var presets = new Dictionary<string, string> { ["triangle"] = "50% 0%, 100% 100%, 0% 100%", ["diamond"] = "50% 0%, 100% 50%, 50% 100%, 0% 50%", ["hexagon"] = "25% 0%, 75% 0%, 100% 50%, 75% 100%, 25% 100%, 0% 50%", ["star"] = "50% 0%, 61% 35%, 98% 35%, 68% 57%, 79% 91%, 50% 70%, 21% 91%, 32% 57%, 2% 35%, 39% 35%", ["chevron"] = "25% 0%, 75% 0%, 100% 50%, 75% 100%, 25% 100%, 50% 50%" };
        // The text "custom" reads the points textarea verbatim. An unknown preset name falls back
        // to the triangle points, while the summary still repeats the requested name.
        var points = shape == "custom" ? V(o, "cs-clip-points", presets["triangle"]) : presets.GetValueOrDefault(shape, presets["triangle"]);
        return new ToolResult("clip-path: polygon(" + points + ");", "Generated " + shape + " clip path");
    }

    static ToolResult TextShadow(ToolOptions o)
    {
        var layers = V(o, "cs-text-shadow-layers", ""); var values = new List<string>();
        // With an empty textarea, one layer is built from the single fields. Its offsets and blur
        // are raw strings, and only the opacity is parsed.
        if (layers.Trim().Length == 0) values.Add($"{V(o, "cs-text-x", "0")}px {V(o, "cs-text-y", "4")}px {V(o, "cs-text-blur", "18")}px {Rgba(V(o, "cs-text-shadow-color", "#000000"), N(o, "cs-text-opacity", .4))}");
        else
        {
            var index = 0;
            foreach (var raw in layers.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                index++; var p = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // Same format as the box-shadow lines but without spread: the color is token 3 and
                // the opacity token 4. The color is not checked.
                if (p.Length < 5 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) || !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var blur) || !double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity)) throw new ArgumentException($"Text shadow layer {index} must contain x y blur color opacity.");
                values.Add($"{F(x)}px {F(y)}px {F(Math.Max(0, blur))}px {Rgba(p[3], opacity)}");
            }
        }
        // The text color, background, size and weight are also emitted verbatim, so the snippet
        // previews the shadow on its own text block.
        return new ToolResult($"color: {V(o, "cs-text-color","#f7fff9")};\nbackground: {V(o,"cs-text-background","#173c2c")};\nfont-size: {V(o,"cs-text-size","64")}px;\nfont-weight: {V(o,"cs-text-weight","700")};\ntext-shadow: {string.Join(",\n  ", values)};", $"Generated {values.Count} text-shadow layer(s)");
    }

    static ToolResult Scrollbar(ToolOptions o)
    {
        // One width value sets both the width and the height of the WebKit scrollbar, so vertical
        // and horizontal bars match. The thumb border is painted in the track color, which makes
        // the thumb look inset.
        var width = V(o, "cs-scroll-width", "12"); var radius = V(o, "cs-scroll-radius", "10"); var border = V(o, "cs-scroll-border", "3"); var thumb = V(o, "cs-scroll-thumb", "#2e8b62"); var hover = V(o, "cs-scroll-hover", "#1f6f4b"); var track = V(o, "cs-scroll-track", "#e7f0eb");
        // The standard scrollbar-color rule on * is followed by the WebKit pseudo-elements, so
        // both kinds of engine get colors from the same inputs.
        return new ToolResult($"* {{ scrollbar-width: auto; scrollbar-color: {thumb} {track}; }}\n::-webkit-scrollbar {{ width: {width}px; height: {width}px; }}\n::-webkit-scrollbar-track {{ background: {track}; }}\n::-webkit-scrollbar-thumb {{ background: {thumb}; border: {border}px solid {track}; border-radius: {radius}px; }}\n::-webkit-scrollbar-thumb:hover {{ background: {hover}; }}", "Generated standards and WebKit scrollbar CSS");
    }

    static ToolResult Transition(ToolOptions o)
    {
        var props = V(o, "cs-transition-property", "transform"); var duration = V(o, "cs-transition-duration", "320"); var timing = V(o, "cs-transition-timing", "ease"); var delay = V(o, "cs-transition-delay", "0");
        var y = V(o, "cs-transition-y", "-14"); var scale = V(o, "cs-transition-scale", "1.04"); var rotate = V(o, "cs-transition-rotate", "0"); var opacity = V(o, "cs-transition-opacity", "1"); var color = V(o, "cs-transition-color", "#316bd8");
        // :focus-visible repeats the hover state for keyboard users. The reduced-motion media
        // query cuts the duration to nearly zero instead of removing the state change.
        return new ToolResult($".target {{ transition: {props} {duration}ms {timing} {delay}ms; }}\n.target:is(:hover, :focus-visible) {{ transform: translateY({y}px) scale({scale}) rotate({rotate}deg); opacity: {opacity}; background-color: {color}; }}\n@media (prefers-reduced-motion: reduce) {{ .target {{ transition-duration: 0.01ms; }} }}", "Generated transition with reduced-motion fallback");
    }

    static ToolResult Specificity(ToolOptions o)
    {
        // Each line is one selector. :where(...) is removed first because it adds no specificity.
        // IDs are #idents. Classes, attributes and single-colon pseudo-classes (with their
        // parentheses) share the middle count. Types are identifiers at the start or after
        // whitespace or a combinator, plus ::pseudo-elements. The defaults give (1,2,1) for "#app
        // .card:hover > h2" and (0,1,0) for the :where line.
        var rows = V(o, "cs-specificity-input", "#app .card:hover > h2\n:where(.shell) [data-state=open]").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(selector => { var core = Regex.Replace(selector, @":where\([^\)]*\)", ""); var ids = Regex.Matches(core, @"#[A-Za-z_][\w-]*").Count; var classes = Regex.Matches(core, @"\.[A-Za-z_][\w-]*|\[[^\]]+\]|(?<!:):(?!:)[A-Za-z_-]+(?:\([^\)]*\))?").Count; var types = Regex.Matches(core, @"(?:^|[\s>+~])([A-Za-z][\w-]*)|::[A-Za-z_-]+").Count; return (selector, ids, classes, types); }).ToList();
        // Sorts by ids, then classes, then types, all descending. LINQ ordering is stable, so
        // equal scores keep their input order.
        if (o.IsChecked("cs-specificity-sort", false)) rows = rows.OrderByDescending(x => x.ids).ThenByDescending(x => x.classes).ThenByDescending(x => x.types).ToList();
        return new ToolResult(string.Join(Environment.NewLine, rows.Select(x => $"({x.ids},{x.classes},{x.types})\t{x.selector}")), $"Calculated specificity for {rows.Count} selector(s)");
    }

    static ToolResult ContainerQuery(ToolOptions o)
    {
        // The container name is sanitized with Name. Only "max" and "range" are special; any other
        // condition gives a min-width query.
        var name = Name(V(o, "cs-container-name", "card-shell"), "card-shell"); var type = V(o, "cs-container-type", "inline-size"); var condition = V(o, "cs-container-condition", "min");
        var min = Math.Max(0, N(o, "cs-container-min", 480)); var max = Math.Max(0, N(o, "cs-container-max", 760)); var columns = Math.Max(1, (int)N(o, "cs-container-columns", 3)); var gap = Math.Max(0, N(o, "cs-container-gap", 16));
        // Only the range form uses both bounds, so only that form requires the maximum to exceed
        // the minimum.
        if (condition == "range" && max <= min) throw new ArgumentException("Range maximum must exceed minimum.");
        var query = condition == "max" ? $"(max-width: {F(max)}px)" : condition == "range" ? $"(min-width: {F(min)}px) and (max-width: {F(max)}px)" : $"(min-width: {F(min)}px)";
        return new ToolResult($".container {{ container: {name} / {type}; }}\n@container {name} {query} {{\n  .container__content {{ display: grid; grid-template-columns: repeat({columns}, minmax(0, 1fr)); gap: {F(gap)}px; }}\n}}", $"Generated a named {condition} container query");
    }

    static ToolResult Supports(ToolOptions o)
    {
        var first = $"({V(o,"cs-support-property-a","display")}: {V(o,"cs-support-value-a","grid")})"; var logic = V(o, "cs-support-logic", "none"); var second = $"({V(o,"cs-support-property-b","gap")}: {V(o,"cs-support-value-b","1rem")})";
        // "not" applies only to the first test. With a compound condition the negated test is
        // wrapped in parentheses, as @supports does not mix "not" with and/or without them.
        var condition = (o.IsChecked("cs-support-negate", false) ? logic == "none" ? "not " + first : $"(not {first})" : first) + (logic == "none" ? "" : $" {logic} {second}");
        // Indents each following line by two spaces so multi-line rules stay nested inside the
        // block. Lines must use \n, because \r is not handled here.
        var rules = V(o, "cs-support-rules", ".feature { display: grid; gap: 1rem; }").Replace("\n", "\n  ");
        return new ToolResult($"@supports {condition} {{\n  {rules}\n}}", "Generated an @supports " + (logic == "none" ? "condition" : "compound condition"));
    }

    static ToolResult Layers(ToolOptions o)
    {
        var layers = new List<(string, string)>(); var index = 0;
        foreach (var raw in V(o, "cs-layer-list", "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits only at the first '|', so rules may contain more bars. A name that comes out
            // empty falls back to layer-N, using the line's 1-based index.
            index++; var p = raw.Split('|', 2, StringSplitOptions.TrimEntries); if (p.Length != 2) throw new ArgumentException($"Layer {index} must use name | rules."); layers.Add((Name(p[0], $"layer-{index}"), p[1]));
        }
        // An empty list gives the same three layers as the textarea default in AdditionalControls.
        if (layers.Count == 0) layers.AddRange([("reset", "*,*::before,*::after{box-sizing:border-box;}"), ("components", ".button{padding:.65rem 1rem;}"), ("utilities", ".hidden{display:none!important;}")]);
        // The statement lists layers in input order. In the cascade, later layers win over earlier
        // ones whatever order the blocks below appear in.
        var order = "@layer " + string.Join(", ", layers.Select(x => x.Item1)) + ";";
        var blocks = string.Join("\n\n", layers.Select(x => $"@layer {x.Item1} {{\n  {x.Item2}\n}}"));
        return new ToolResult(order + "\n\n" + blocks, $"Generated cascade order for {layers.Count} layer(s)");
    }

    static ToolResult Logical(ToolOptions o)
    {
        var input = V(o, "cs-logical-input", "margin-left: 1rem;\npadding-right: 2rem;\nborder-top-width: 1px;"); var direction = V(o, "cs-logical-direction", "ltr");
        // Top and bottom map the same way in both directions. Only the inline sides swap, so in
        // rtl the left side becomes the inline end.
        var map = direction == "rtl"
            ? new Dictionary<string, string> { ["left"] = "inline-end", ["right"] = "inline-start", ["top"] = "block-start", ["bottom"] = "block-end" }
            : new Dictionary<string, string> { ["left"] = "inline-start", ["right"] = "inline-end", ["top"] = "block-start", ["bottom"] = "block-end" };
        var converted = input;
        // Plain text replacement of "-left", "-right", "-top" and "-bottom" wherever they occur,
        // so "border-top-width" becomes "border-block-start-width". No replacement value contains
        // another key, so the loop order does not matter.
        foreach (var pair in map) converted = converted.Replace("-" + pair.Key, "-" + pair.Value, StringComparison.Ordinal);
        // With the fallback option, the physical declarations come first and the logical copy
        // follows. Browsers that understand logical properties use the later copy, and others keep
        // the physical one.
        var result = o.IsChecked("cs-logical-fallback", false) ? input + "\n\n/* logical override */\n" + converted : converted;
        // The writing mode and direction are emitted as given, so the converted block can be read
        // in the context it was mapped for.
        return new ToolResult($"writing-mode: {V(o,"cs-logical-mode","horizontal-tb")};\ndirection: {direction};\n{result}", "Converted physical sides to logical properties");
    }
}
