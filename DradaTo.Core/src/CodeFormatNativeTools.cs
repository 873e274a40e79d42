using System.Text;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

/// <summary>
/// Formats (Mode 0) or minifies (Mode 1) CSS, HTML and JavaScript in one pass over the text, without
/// a parser: strings and comments are copied as they are, and the layout follows braces, semicolons
/// and tags.
/// </summary>
public static class CodeFormatNativeTools
{
    public static readonly HashSet<string> Slugs = new(StringComparer.Ordinal) { "formatcss", "formathtml", "formatjs" };

    public static ToolResult Run(string slug, string input, ToolOptions options)
    {
        var language = slug switch { "formatcss" => "CSS", "formathtml" => "HTML", "formatjs" => "JavaScript", _ => throw new NotSupportedException("Unsupported code formatter: " + slug) };
        var source = options.Value("content", input);
        if (string.IsNullOrWhiteSpace(source)) throw new ArgumentException($"Enter the {language} code to format or minify.");
        var minify = options.Mode == 1;
        var output = slug switch { "formatcss" => Css(source, minify), "formathtml" => Html(source, minify), _ => minify ? MinifyJs(source) : FormatJs(source) };
        return new(output, $"{(minify ? "Minified" : "Formatted")} {language} · {source.Length} → {output.Length} characters");
    }

    /// <summary>
    /// Index just past the quoted text that opens at start; a backslash escapes the next character,
    /// and an unclosed quote runs to the end.
    /// </summary>
    static int QuoteEnd(string s, int start)
    {
        for (var i = start + 1; i < s.Length; i++)
        {
            if (s[i] == '\\') i++;
            else if (s[i] == s[start]) return i + 1;
        }
        return s.Length;
    }

    /// <summary>
    /// Index just past a /* */ comment (or, with lineComments, a // comment up to the line break)
    /// that opens at start, or start itself when none does.
    /// </summary>
    static int CommentEnd(string s, int start, bool lineComments)
    {
        if (s[start] != '/' || start + 1 >= s.Length) return start;
        if (s[start + 1] == '*') { var end = s.IndexOf("*/", start + 2, StringComparison.Ordinal); return end < 0 ? s.Length : end + 2; }
        if (lineComments && s[start + 1] == '/') { var end = s.IndexOf('\n', start); return end < 0 ? s.Length : end; }
        return start;
    }

    #region CSS
    enum Part { Open, Close, Rule, Comment }

    static string Css(string source, bool minify)
    {
        var parts = new List<(Part Kind, string Text)>();
        var text = new StringBuilder();
        void Add(Part kind) { var value = text.ToString().Trim(); text.Clear(); if (value.Length > 0 || kind != Part.Rule) parts.Add((kind, value)); }
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            if (c is '"' or '\'') { var end = QuoteEnd(source, i); text.Append(source, i, end - i); i = end - 1; }
            else if (CommentEnd(source, i, false) is var commentEnd && commentEnd > i) { parts.Add((Part.Comment, source[i..commentEnd])); i = commentEnd - 1; }
            else if (char.IsWhiteSpace(c)) { if (text.Length > 0 && text[^1] != ' ') text.Append(' '); }
            else if (c == '{') Add(Part.Open);
            else if (c == '}') { Add(Part.Rule); parts.Add((Part.Close, "")); }
            else if (c == ';') Add(Part.Rule);
            else text.Append(c);
        }
        Add(Part.Rule);
        if (minify)
        {
            // Comments are dropped, and the last declaration of a block loses its semicolon.
            var output = new StringBuilder();
            for (var p = 0; p < parts.Count; p++)
                output.Append(parts[p].Kind switch
                {
                    Part.Open => Tight(parts[p].Text, ",>+~") + "{",
                    Part.Close => "}",
                    Part.Rule => Declaration(parts[p].Text, true) + (p + 1 < parts.Count && parts[p + 1].Kind != Part.Close ? ";" : ""),
                    _ => ""
                });
            return output.ToString();
        }
        var lines = new List<string>();
        var depth = 0;
        foreach (var (kind, value) in parts)
        {
            if (kind == Part.Close) depth = Math.Max(0, depth - 1);
            lines.Add(new string(' ', depth * 2) + kind switch { Part.Open => value.Length == 0 ? "{" : value + " {", Part.Close => "}", Part.Rule => Declaration(value, false) + ";", _ => value });
            if (kind == Part.Open) depth++;
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// "color : red" becomes "color: red", or "color:red" when minifying; at-rules such as @import
    /// keep their text.
    /// </summary>
    static string Declaration(string rule, bool minify)
    {
        var colon = rule.StartsWith('@') ? -1 : rule.IndexOf(':');
        if (colon < 0) return minify ? Tight(rule, ",") : rule;
        var value = rule[(colon + 1)..].Trim();
        return rule[..colon].Trim() + (minify ? ":" + Tight(value, ",") : ": " + value);
    }

    /// <summary>
    /// Drops the single spaces next to any of the given characters, outside quotes.
    /// </summary>
    static string Tight(string text, string characters)
    {
        var output = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is '"' or '\'') { var end = QuoteEnd(text, i); output.Append(text, i, end - i); i = end - 1; }
            else if (text[i] != ' ' || (output.Length == 0 || !characters.Contains(output[^1])) && (i + 1 >= text.Length || !characters.Contains(text[i + 1]))) output.Append(text[i]);
        }
        return output.ToString();
    }
    #endregion

    #region HTML
    static readonly HashSet<string> VoidTags = new(StringComparer.OrdinalIgnoreCase) { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "track", "wbr" };
    static readonly HashSet<string> RawTags = new(StringComparer.OrdinalIgnoreCase) { "script", "style", "pre", "textarea" };

    /// <summary>
    /// Formatting puts every tag, comment and run of text on its own line, indented by nesting;
    /// minifying drops comments and the whitespace runs that hold a line break. Script, style, pre
    /// and textarea elements are kept whole with their content untouched.
    /// </summary>
    static string Html(string source, bool minify)
    {
        var lines = new List<string>();
        var output = new StringBuilder();
        var depth = 0;
        void Add(string item, int change = 0)
        {
            if (change < 0) depth = Math.Max(0, depth - 1);
            if (minify) output.Append(item); else lines.Add(new string(' ', depth * 2) + item);
            if (change > 0) depth++;
        }
        for (var i = 0; i < source.Length;)
        {
            if (source.AsSpan(i).StartsWith("<!--", StringComparison.Ordinal))
            {
                var end = source.IndexOf("-->", i + 4, StringComparison.Ordinal);
                end = end < 0 ? source.Length : end + 3;
                if (!minify) Add(source[i..end]);
                i = end;
            }
            else if (source[i] == '<' && i + 1 < source.Length && (char.IsLetter(source[i + 1]) || source[i + 1] is '/' or '!' or '?'))
            {
                var end = i + 1;
                while (end < source.Length && source[end] != '>') end = source[end] is '"' or '\'' ? QuoteEnd(source, end) : end + 1;
                end = Math.Min(end + 1, source.Length);
                // Whitespace inside the tag collapses to one space outside quoted attribute values.
                var tag = Regex.Replace(Regex.Replace(source[i..end], @"""[^""]*""|'[^']*'|\s+", m => m.Value[0] is '"' or '\'' ? m.Value : " "), @"\s+(/?>)$", "$1");
                var name = Regex.Match(tag, @"^</?([\w:-]+)").Groups[1].Value;
                i = end;
                if (tag.StartsWith("</", StringComparison.Ordinal)) Add(tag, -1);
                else if (RawTags.Contains(name))
                {
                    var close = source.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                    if (close < 0) close = source.Length;
                    var closeEnd = source.IndexOf('>', close);
                    closeEnd = closeEnd < 0 ? source.Length : closeEnd + 1;
                    Add(tag + source[i..closeEnd]);
                    i = closeEnd;
                }
                else Add(tag, name.Length == 0 || VoidTags.Contains(name) || tag.EndsWith("/>", StringComparison.Ordinal) ? 0 : 1);
            }
            else
            {
                var stop = source.IndexOf('<', i + 1);
                if (stop < 0) stop = source.Length;
                var text = Regex.Replace(Regex.Replace(source[i..stop], @"^\s*\n\s*|\s*\n\s*$", ""), @"\s+", " ");
                if (!minify) text = text.Trim();
                if (text.Length > 0) Add(text);
                i = stop;
            }
        }
        return minify ? output.ToString() : string.Join(Environment.NewLine, lines);
    }
    #endregion

    #region JavaScript
    /// <summary>
    /// Index just past the string, template or regular-expression literal that opens at start, or
    /// start itself when none does. A slash opens a regular expression only where a value is
    /// expected, that is after an operator, an opening bracket or at the start.
    /// </summary>
    static int JsLiteralEnd(string s, int start, char previous)
    {
        var c = s[start];
        if (c is '"' or '\'' or '`') return QuoteEnd(s, start);
        if (c != '/' || start + 1 < s.Length && s[start + 1] is '/' or '*' || previous != '\0' && !"(,=:[!&|?{};+-*%<>~^".Contains(previous)) return start;
        var inClass = false;
        for (var i = start + 1; i < s.Length && s[i] != '\n'; i++)
        {
            if (s[i] == '\\') i++;
            else if (s[i] == '[') inClass = true;
            else if (s[i] == ']') inClass = false;
            else if (s[i] == '/' && !inClass) { i++; while (i < s.Length && char.IsLetter(s[i])) i++; return i; }
        }
        return start;
    }

    /// <summary>
    /// A line ends after "{", before "}", after a ";" outside brackets and where the source breaks
    /// a line outside brackets (so code relying on automatic semicolons keeps its meaning).
    /// </summary>
    static string FormatJs(string s)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        var blocks = new Stack<int>();
        int depth = 0, brackets = 0;
        var previous = '\0';
        void Flush() { var text = line.ToString().Trim(); line.Clear(); if (text.Length > 0) lines.Add(new string(' ', depth * 2) + text); }
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (CommentEnd(s, i, true) is var commentEnd && commentEnd > i) { line.Append(s, i, commentEnd - i); if (s[i + 1] == '/') Flush(); i = commentEnd - 1; }
            else if (JsLiteralEnd(s, i, previous) is var end && end > i) { line.Append(s, i, end - i); i = end - 1; previous = s[i]; }
            else if (char.IsWhiteSpace(c)) { if (c == '\n' && brackets == 0) Flush(); else if (line.Length > 0 && line[^1] != ' ') line.Append(' '); }
            else
            {
                previous = c;
                if (c == '{') { line.Append(line.Length == 0 || line[^1] == ' ' ? "{" : " {"); Flush(); depth++; blocks.Push(brackets); brackets = 0; }
                else if (c == '}') { Flush(); depth = Math.Max(0, depth - 1); brackets = blocks.Count > 0 ? blocks.Pop() : 0; line.Append('}'); }
                else if (c == ';' && brackets == 0) { line.Append(';'); Flush(); }
                else
                {
                    if (c is '(' or '[') brackets++;
                    else if (c is ')' or ']') brackets = Math.Max(0, brackets - 1);
                    if (c == '(' && Regex.IsMatch(line.ToString(), @"\b(if|for|while|switch|catch)$") || char.IsLetter(c) && line.ToString() == "}") line.Append(' ');
                    line.Append(c);
                }
            }
        }
        Flush();
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Comments go; a whitespace run becomes nothing, one space where two words (or "+ +", "- -")
    /// would otherwise join, or a line break where it held one and the previous character could end
    /// a statement, so automatic semicolons still apply.
    /// </summary>
    static string MinifyJs(string s)
    {
        static bool Word(char c) => char.IsLetterOrDigit(c) || c is '_' or '$' || c > 127;
        var output = new StringBuilder();
        var previous = '\0';
        for (var i = 0; i < s.Length; i++)
        {
            if (CommentEnd(s, i, true) is var commentEnd && commentEnd > i) i = commentEnd - 1;
            else if (JsLiteralEnd(s, i, previous) is var end && end > i) { output.Append(s, i, end - i); i = end - 1; previous = s[i]; }
            else if (!char.IsWhiteSpace(s[i])) { output.Append(s[i]); previous = s[i]; }
            else
            {
                var start = i;
                while (i + 1 < s.Length && char.IsWhiteSpace(s[i + 1])) i++;
                var next = i + 1 < s.Length ? s[i + 1] : '\0';
                if (s.AsSpan(start, i - start + 1).Contains('\n') && previous != '\0' && !";{},([=:?&|+-*/<>!".Contains(previous)) output.Append('\n');
                else if (Word(previous) && Word(next) || previous == next && previous is '+' or '-') output.Append(' ');
            }
        }
        return output.ToString().Trim();
    }
    #endregion
}
