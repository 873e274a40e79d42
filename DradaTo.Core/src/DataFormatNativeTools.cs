/*
 * Runs a set of text-format tools chosen by a slug: TOML and YAML checks, XSD inference from XML,
 * INI conversion to and from JSON, YAML and TOML, CSV conversion, profiling and pivoting, Source
 * Map v3 lookups, and HTML conversion to and from CSV, UBB and Markdown. Run picks the handler for
 * the slug and passes it text read from ToolOptions, with the raw input as the fallback. Each
 * handler checks its input through Require and returns a ToolResult of output text plus a one-line
 * summary. Bad input is reported by throwing ArgumentException. The shared helpers at the end keep
 * no state, so handlers can run in any order.
 */
using System.Globalization;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DradaTo.Core;

public static class DataFormatNativeTools
{
    /// <summary>
    /// Ordinal set of the twelve slugs that Run's switch handles, so a caller can test membership
    /// before calling Run, which throws for any other slug.
    /// </summary>
    public static readonly HashSet<string> Slugs = new(new[] { "toml", "yamlvalidator", "xml2xsd", "iniconverter",
        "csvconverter", "csvprofiler", "csvpivot", "sourcemap", "htmlfromcsv", "htmltable", "html2ubb",
        "htmlmarkdown" }, StringComparer.Ordinal);
    /// <summary>
    /// Most arms read their text from a tool-specific option and pass the raw input as that
    /// option's fallback. csvprofiler and csvpivot go through Source, so an uploaded file can take
    /// the place of pasted text. html2ubb and htmlmarkdown convert into HTML only when the action
    /// id or label names that direction, in words or with the arrow; otherwise they convert from
    /// HTML. The source-map line and column default to 1 and 0 and are truncated to int.
    /// </summary>
    public static ToolResult Run(string slug, string input, ToolOptions o) => slug switch
    {
        "toml" => Toml(o.Value("toml-source", input)),
        "yamlvalidator" => ValidateYaml(o.Value("yaml-source", input)),
        "xml2xsd" => XmlToXsd(o.Value("xml-source", input)),
        "iniconverter" => ConvertIni(o.Value("ini-source", input), o.Value("ini-direction", "ini-json")),
        "csvconverter" => ConvertCsv(o.Value("csv-source", input), o.Value("csv-target", "json"), o.Value("csv-table", "records"), o.Value("csv-delimiter", "auto")),
        "csvprofiler" => ProfileCsv(Source(o, ["cp-input", "cp-file"], input), o.Value("cp-delimiter", "auto")),
        "csvpivot" => PivotCsv(Source(o, ["pv-input", "pv-file"], input), o),
        "sourcemap" => InspectSourceMap(o.Value("sourcemap-source", input), (int)o.NumberValue("sourcemap-line", 1), (int)o.NumberValue("sourcemap-column", 0)),
        "htmlfromcsv" => CsvToHtml(o.Value("content", input)),
        "htmltable" => HtmlTable(o),
        "html2ubb" => HtmlUbb(o.Value("content", input), Action(o).Contains("ubb to html", StringComparison.Ordinal) || Action(o).Contains("ubb → html", StringComparison.Ordinal)),
        "htmlmarkdown" => HtmlMarkdown(o.Value("content", input), Action(o).Contains("markdown to html", StringComparison.Ordinal) || Action(o).Contains("markdown → html", StringComparison.Ordinal)),
        _ => throw new ArgumentException("Unsupported data-format tool: " + slug)
    };
    /// <summary>
    /// Id and label are joined with a space and lower-cased, so the phrase checks in Run match text
    /// in either one, whatever its letter case.
    /// </summary>
    static string Action(ToolOptions o) => (o.ActionId + " " + o.ActionLabel).ToLowerInvariant();
    /// <summary>
    /// Null, empty or whitespace-only text throws; any other text is returned unchanged, not
    /// trimmed.
    /// </summary>
    static string Require(string input) => string.IsNullOrWhiteSpace(input) ? throw new ArgumentException("Enter a value to process.") : input;
    /// <summary>
    /// Ids are tried in order, and for each id an uploaded file is checked before the text option.
    /// The first file's bytes are decoded as UTF-8, and a non-empty option value comes next. For
    /// ["cp-input","cp-file"], text in cp-input is returned before cp-file is looked at, and the
    /// fallback is used only when every id yields nothing.
    /// </summary>
    static string Source(ToolOptions o, string[] ids, string fallback)
    { foreach (var id in ids) { if (o.Files.TryGetValue(id, out var f) && f.Count > 0) return System.Text.Encoding.UTF8.GetString(f[0].Data); var v = o.Value(id, ""); if (v.Length > 0) return v; } return fallback; }
    #region TOML
    /// <summary>
    /// Checks TOML line by line and does not build a document. It tracks the current table header
    /// and every table-qualified key, and writes the lines back out with "key = value" spacing.
    /// </summary>
    static ToolResult Toml(string input) {
        // Carriage returns are removed first, so CRLF and LF input split into the same lines.
        var text = Require(input); var lines = text.Replace("\r", "").Split('\n');
        // table holds the current header name, keys holds each table-qualified key seen so far for
        // duplicate detection, and count counts assignments only.
        var table = ""; var keys = new HashSet<string>(StringComparer.Ordinal); var normalized = new List<string>(); int count=0;
        for (int index=0; index<lines.Length; index++) {
            // Runs of blank lines collapse into one. A blank first line is kept as one blank,
            // because LastOrDefault of an empty list is null, not "".
            var line=lines[index].Trim(); if(line.Length==0){ if(normalized.LastOrDefault()!="") normalized.Add(""); continue; }
            // Only whole-line comments are recognised here. A # after a value stays part of that
            // value.
            if(line.StartsWith('#')) { normalized.Add(line); continue; }
            // A header must end with ']' and be at least three characters long, so "[]" fails as
            // invalid while "[ ]" fails as an empty name. Brackets and spaces are trimmed from the
            // name, so "[[ a ]]" gives "a". A repeated [name] header is not reported, but a key
            // repeated under it is.
            if(line.StartsWith('[')) { if(!line.EndsWith(']')||line.Length<3) throw new ArgumentException($"Invalid TOML table header on line {index+1}."); table=line.Trim('[',']',' '); if(table.Length==0) throw new ArgumentException($"Empty TOML table name on line {index+1}."); var array=line.StartsWith("[[",StringComparison.Ordinal);
                // Each [[name]] header starts a new element of an array of tables, whose keys start afresh.
                if(array) keys.RemoveWhere(k=>k.StartsWith(table+".",StringComparison.Ordinal)); normalized.Add(array?"[["+table+"]]":"["+table+"]"); continue; }
            // The first '=' outside quotes splits the line, so in "\"a=b\" = 1" the split falls at
            // index 6.
            var eq=UnquotedIndex(line,'='); if(eq<0) throw new ArgumentException($"Expected key = value on line {index+1}.");
            // The key is kept exactly as written, quotes and dots included; dotted keys are not
            // split into tables.
            var key=line[..eq].Trim(); var value=line[(eq+1)..].Trim(); if(key.Length==0||value.Length==0) throw new ArgumentException($"Invalid TOML assignment on line {index+1}.");
            // Under [server], "port = 80" is stored as "server.port", so the same key under a
            // later [server] header throws. A value that opens a quote, bracket or brace and does
            // not close it on the same line fails the Balanced check.
            var full=table.Length==0?key:table+"."+key; if(!keys.Add(full)) throw new ArgumentException($"Duplicate TOML key '{full}' on line {index+1}."); if(!Balanced(value)) throw new ArgumentException($"Unterminated TOML value on line {index+1}.");
            normalized.Add(key+" = "+value); count++;
        }
        while(normalized.LastOrDefault()=="") normalized.RemoveAt(normalized.Count-1);
        // The summary count covers assignments only, not comments or headers.
        return new(string.Join(Environment.NewLine,normalized),$"Valid TOML · {count} key(s)");
    }
    #endregion
    #region YAML
    /// <summary>
    /// Checks YAML structure line by line and does not parse values. Problems are collected and
    /// returned as the output; only empty input throws.
    /// </summary>
    static ToolResult ValidateYaml(string input) {
        // Each stack entry pairs a mapping's indent with the keys seen at that level. The bottom
        // entry at indent -1 is never popped. block holds the indent of an open block scalar, or
        // -1 when none is open.
        var text=Require(input); var lines=text.Replace("\r","").Split('\n'); var stack=new List<(int,HashSet<string>)>{(-1,new HashSet<string>(StringComparer.Ordinal))}; var problems=new List<string>(); int nodes=0; int block=-1;
        // Every non-blank line counts as a node. Lines with tabs are reported and then skipped
        // without further checks. An odd indent is reported but the line is still processed. The
        // blank or more indented lines under a literal (|) or folded (>) block scalar are its text.
        for(int lineIndex=0;lineIndex<lines.Length;lineIndex++){ var raw=lines[lineIndex]; if(block>=0){ if(raw.Trim().Length==0||raw.TakeWhile(c=>c==' ').Count()>block) continue; block=-1; } if(raw.Contains('\t')){problems.Add($"Line {lineIndex+1}: tabs are not valid YAML indentation.");continue;} var line=StripComment(raw); var trim=line.Trim(); if(trim.Length==0||trim=="---"||trim=="...") continue; var indent=line.TakeWhile(c=>c==' ').Count(); if(indent%2!=0) problems.Add($"Line {lineIndex+1}: indentation is not a multiple of two."); var colon=UnquotedIndex(trim,':'); if(!trim.StartsWith('-')&&colon<0) { problems.Add($"Line {lineIndex+1}: expected a mapping key or sequence item."); continue;}
            while(stack.Count>1&&indent<stack[^1].Item1) stack.RemoveAt(stack.Count-1);
            // Keys are compared only within the frame at exactly this indent, and a new frame is
            // pushed when the top frame's indent differs. For "a:" at 0, "  b: 1" at 2, then "c:
            // 2" at 0, the indent-2 frame is popped and c is checked against a. Lines starting
            // with '-' get no key checks. Only values that start with a quote, '[' or '{' are
            // checked for balance.
            if(colon>=0 && !trim.StartsWith('-')) { var key=trim[..colon].Trim(); if(stack[^1].Item1!=indent) stack.Add((indent,new HashSet<string>(StringComparer.Ordinal))); if(!stack[^1].Item2.Add(key)) problems.Add($"Line {lineIndex+1}: duplicate key '{key}'."); var value=trim[(colon+1)..].TrimStart(); if(value.Length>0&&"\"'[{".Contains(value[0])&&!Balanced(value)) problems.Add($"Line {lineIndex+1}: unterminated quoted or flow value."); }
            // Matches a key or list item whose value is only '|' or '>' plus optional chomping or
            // indent markers. For "text: |-" at indent 2, block becomes 2, so the lines that
            // follow and are indented more than 2, or are blank, are skipped.
            if(Regex.IsMatch(trim,@"(?:^-|:)\s*[|>][-+0-9]*$")) block=indent;
            nodes++; }
        // With no problems, the output reports the node count; otherwise it lists one problem per
        // line and gives no count.
        return problems.Count==0? new($"YAML is structurally valid.{Environment.NewLine}Nodes: {nodes}",$"Valid YAML · {nodes} node(s)") : new(string.Join(Environment.NewLine,problems),$"YAML validation found {problems.Count} issue(s)");
    }
    #endregion
    #region XML / XSD
    /// <summary>
    /// Parses the XML and infers an XSD by walking the tree from the root. The nested xs:element
    /// markup comes from XsdElement and is wrapped in a schema header.
    /// </summary>
    static ToolResult XmlToXsd(string input) {
        // Require runs inside the try block, so empty input is also reported as "Invalid XML: "
        // followed by Require's message.
        XDocument doc; try { doc=XDocument.Parse(Require(input),LoadOptions.PreserveWhitespace); } catch(Exception ex){throw new ArgumentException("Invalid XML: "+ex.Message);}
        // names collects the sanitized local name of every element visited, so the summary counts
        // distinct element names. Namespaces are dropped because only LocalName is used.
        if(doc.Root==null) throw new ArgumentException("XML has no root element."); var names=new HashSet<string>(StringComparer.Ordinal); var schema=XsdElement(doc.Root,names,1);
        return new($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>{Environment.NewLine}<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" elementFormDefault=\"qualified\">{Environment.NewLine}{schema}{Environment.NewLine}</xs:schema>",$"Generated XSD from XML · {names.Count} element type(s)");
    }
    /// <summary>
    /// pad is two spaces per level. Children are generated at level + 3, so they sit six spaces
    /// deeper, inside xs:complexType and xs:sequence: at level 1 the sequence tag is at column 6
    /// and each child at column 8.
    /// </summary>
    static string XsdElement(XElement element,HashSet<string> definitions,int level){ var pad=new string(' ',level*2); var safe=SafeXmlName(element.Name.LocalName); definitions.Add(safe); var children=element.Elements().ToList(); var attrs=element.Attributes().ToList();
        // A leaf element with no attributes becomes a single self-closing xs:element, typed from
        // its own text, for example "42" as xs:integer. An element with child elements never has
        // its own text typed.
        if(children.Count==0&&attrs.Count==0) return $"{pad}<xs:element name=\"{Xml(safe)}\" type=\"{InferXsd(element.Value)}\"/>"; var lines=new List<string>{pad+"<xs:element name=\""+Xml(safe)+"\">",pad+"  <xs:complexType>"};
        // Sibling elements are grouped by local name, and only the first one is used as the
        // template. A repeated name is marked minOccurs 0 and maxOccurs unbounded on its own
        // xs:element tag, which ends at the first ">" (or "/>" when the element is simple).
        if(children.Count>0){lines.Add(pad+"    <xs:sequence>"); foreach(var g in children.GroupBy(x=>x.Name.LocalName)) { var x=XsdElement(g.First(),definitions,level+3); if(g.Count()>1){var end=x.IndexOf('>',StringComparison.Ordinal); x=x.Insert(x[end-1]=='/'?end-1:end," minOccurs=\"0\" maxOccurs=\"unbounded\"");} lines.Add(x);} lines.Add(pad+"    </xs:sequence>"); }
        // An element with attributes and no child elements keeps its text through simpleContent.
        var simple=children.Count==0; if(simple){lines.Add(pad+"    <xs:simpleContent>"); lines.Add($"{pad}      <xs:extension base=\"{InferXsd(element.Value)}\">");}
        // Every attribute is declared optional, with its type inferred from its value in this one
        // occurrence. Under simpleContent the attributes sit inside the xs:extension, so they are
        // indented further.
        foreach(var attr in attrs) lines.Add($"{pad}{(simple?"        ":"    ")}<xs:attribute name=\"{Xml(SafeXmlName(attr.Name.LocalName))}\" type=\"{InferXsd(attr.Value)}\" use=\"optional\"/>"); if(simple){lines.Add(pad+"      </xs:extension>"); lines.Add(pad+"    </xs:simpleContent>");} lines.Add(pad+"  </xs:complexType>"); lines.Add(pad+"</xs:element>"); return string.Join(Environment.NewLine,lines); }
    #endregion
    #region INI
    /// <summary>
    /// The direction "json-ini" reads a JSON object, "yaml-ini" reads simple YAML, and "ini-yaml"
    /// and "ini-toml" parse INI. Any other direction converts INI to indented JSON. "ini-toml"
    /// reuses DictionaryToIni with the TOML flag, so text values are quoted. Errors from
    /// JsonDocument.Parse are not caught here.
    /// </summary>
    static ToolResult ConvertIni(string input,string direction){ var source=Require(input); if(direction=="json-ini") using(var doc=JsonDocument.Parse(source)) { if(doc.RootElement.ValueKind!=JsonValueKind.Object) throw new ArgumentException("JSON root must be an object."); return new(DictionaryToIni(JsonObject(doc.RootElement)),"Converted JSON to INI"); } if(direction=="yaml-ini")return new(SimpleYamlToIni(source),"Converted YAML mapping to INI"); var data=ParseIni(source); if(direction=="ini-yaml") return new(YamlObject(data,0),"Converted INI to YAML"); if(direction=="ini-toml") return new(DictionaryToIni(data,true),"Converted INI to TOML-compatible tables"); return new(JsonSerializer.Serialize(data,new JsonSerializerOptions{WriteIndented=true}),"Converted INI to JSON"); }
    /// <summary>
    /// Keys before any header go into the root dictionary, and each section becomes a nested
    /// dictionary. A repeated section header merges into the existing table. A root key of the same
    /// name is replaced: "a=1", then "[a]", then "x=2" leaves a as {x: 2}. Repeated keys inside a
    /// section throw, while a repeated root key takes the later value. Only lines that start with
    /// ';' or '#' are comments. Values are typed through Scalar.
    /// </summary>
    static Dictionary<string,object?> ParseIni(string source){ var result=new Dictionary<string,object?>(StringComparer.Ordinal); string section=""; var lines=source.Replace("\r","").Split('\n'); for(int index=0;index<lines.Length;index++){ var line=lines[index].Trim(); if(line.Length==0||line.StartsWith(';')||line.StartsWith('#'))continue; if(line.StartsWith('[')&&line.EndsWith(']')){section=line[1..^1].Trim();continue;} var eq=UnquotedIndex(line,'='); if(eq<0) throw new ArgumentException($"Invalid INI assignment on line {index+1}."); var key=line[..eq].Trim(); var valueText=line[(eq+1)..].Trim(); if(key.Length==0) throw new ArgumentException($"Empty INI key on line {index+1}."); var value=Scalar(valueText); if(section.Length==0) result[key]=value; else { if(!result.TryGetValue(section,out var existing)||existing is not Dictionary<string,object?> table){table=new Dictionary<string,object?>(StringComparer.Ordinal);result[section]=table;} if(table.ContainsKey(key))throw new ArgumentException($"Duplicate INI key {section}.{key}.");table[key]=value; } } return result; }
    #endregion
    #region CSV
    /// <summary>
    /// The first row becomes unique headers, and each later row becomes a header-to-value map.
    /// Short rows are padded with "" and extra cells are dropped: with headers a and b, the row "1"
    /// gives {a: "1", b: ""}.
    /// </summary>
    static ToolResult ConvertCsv(string input,string target,string table,string delimiterOption){ var rows=ParseDelimited(Require(input),delimiterOption); var headers=UniqueHeaders(rows[0]); var records=rows.Skip(1).Select(row=>headers.Select((header,index)=>(header,index<row.Count?row[index]:"")).ToDictionary(x=>x.header,x=>x.Item2,StringComparer.Ordinal)).ToList(); string output;
        // XML element names pass through SafeXmlName and values through Xml. In YAML each record
        // is a list item whose first key carries the dash. SQL writes one INSERT per record, using
        // the table option and backtick-quoted identifiers. Any other target gives indented JSON.
        if(target=="xml") output="<records>"+Environment.NewLine+string.Join(Environment.NewLine,records.Select(record=>"  <record>"+Environment.NewLine+string.Join(Environment.NewLine,headers.Select(h=>$"    <{SafeXmlName(h)}>{Xml(record[h])}</{SafeXmlName(h)}>"))+Environment.NewLine+"  </record>"))+Environment.NewLine+"</records>";
        else if(target=="yaml") output=string.Join(Environment.NewLine,records.Select(record=>string.Join(Environment.NewLine,headers.Select((h,i)=>(i==0?"- ":"  ")+h+": "+YamlScalar(record[h])))));
        else if(target=="sql") output=string.Join(Environment.NewLine,records.Select(record=>$"INSERT INTO {SqlId(table)} ({string.Join(", ",headers.Select(SqlId))}) VALUES ({string.Join(", ",headers.Select(h=>SqlLiteral(record[h])))});"));
        else output=JsonSerializer.Serialize(records,new JsonSerializerOptions{WriteIndented=true});
        return new(output,$"Converted {records.Count} row(s) and {headers.Count} column(s) to {target.ToUpperInvariant()}"); }
    /// <summary>
    /// For each column, missing cells count as empty and values are trimmed. The type is chosen in
    /// the order empty, number, boolean, datetime, text, so "1", "0", "1" is reported as number,
    /// not boolean. Min, max and mean are computed from the numeric cells only, even in a text
    /// column, so "a" and "5" give text with Min 5. Distinct counts are case-sensitive.
    /// </summary>
    static ToolResult ProfileCsv(string input,string delimiterOption){ var rows=ParseDelimited(Require(input),delimiterOption); var headers=UniqueHeaders(rows[0]); var body=rows.Skip(1).ToList(); var sections=headers.Select((name,index)=>{var values=body.Select(row=>index<row.Count?row[index].Trim():"").ToList(); var present=values.Where(x=>x.Length>0).ToList(); var numbers=present.Select(x=>double.TryParse(x,NumberStyles.Float,CultureInfo.InvariantCulture,out var n)?n:(double?)null).Where(x=>x.HasValue).Select(x=>x!.Value).ToList(); var booleans=present.Count(x=>new[]{"true","false","yes","no","0","1"}.Contains(x,StringComparer.OrdinalIgnoreCase)); var type=present.Count==0?"empty":numbers.Count==present.Count?"number":booleans==present.Count?"boolean":present.All(x=>DateTimeOffset.TryParse(x,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out _))?"datetime":"text"; var lines=new List<string>{"["+name+"]","Type: "+type,$"Non-empty: {present.Count}/{values.Count}",$"Distinct: {present.Distinct(StringComparer.Ordinal).Count()}"}; if(numbers.Count>0) lines.Add($"Min: {Fmt(numbers.Min())} · Max: {Fmt(numbers.Max())} · Mean: {Fmt(numbers.Average())}"); return string.Join(Environment.NewLine,lines); }); return new(string.Join(Environment.NewLine+Environment.NewLine,sections),$"Profiled {body.Count} row(s) and {headers.Count} column(s)"); }
    /// <summary>
    /// The row, column and value fields default to the first, second and last headers. Row and
    /// column keys keep first-seen order. A row too short for any of the three indexes adds no
    /// value, though it can still add a key. A value that does not parse adds 0, so "n/a" raises
    /// count and lowers the average.
    /// </summary>
    static ToolResult PivotCsv(string input,ToolOptions o){ var rows=ParseDelimited(Require(input),o.Value("pv-delimiter","auto")); var headers=UniqueHeaders(rows[0]); var body=rows.Skip(1).ToList(); var rowField=o.Value("pv-row",headers.FirstOrDefault()??""); var columnField=o.Value("pv-column",headers.Skip(1).FirstOrDefault()??""); var valueField=o.Value("pv-value",headers.LastOrDefault()??""); var ri=headers.IndexOf(rowField); var ci=headers.IndexOf(columnField); var vi=headers.IndexOf(valueField); if(ri<0||ci<0||vi<0)throw new ArgumentException("Choose existing row, column, and value fields."); var aggregate=o.Value("pv-aggregate","sum"); var rowKeys=body.Where(x=>ri<x.Count).Select(x=>x[ri]).Distinct().ToList(); var colKeys=body.Where(x=>ci<x.Count).Select(x=>x[ci]).Distinct().ToList(); var cells=new Dictionary<(string,string),List<double>>(); foreach(var row in body.Where(x=>Math.Max(ri,Math.Max(ci,vi))<x.Count)) { var key=(row[ri],row[ci]); if(!cells.TryGetValue(key,out var bucket)){bucket=new List<double>();cells[key]=bucket;} bucket.Add(double.TryParse(row[vi],NumberStyles.Float,CultureInfo.InvariantCulture,out var n)?n:0); }
        // An unknown aggregate sums. A row and column pair with no records gets an empty bucket,
        // which gives "0" for every aggregate.
        string Agg(List<double> v)=>aggregate switch{"count"=>v.Count.ToString(CultureInfo.InvariantCulture),"avg" or "average"=>Fmt(v.Count==0?0:v.Average()),"min"=>Fmt(v.Count==0?0:v.Min()),"max"=>Fmt(v.Count==0?0:v.Max()),_=>Fmt(v.Sum())};
        // The header row is the row field's name followed by the column keys. Rows (A,x,2),
        // (A,x,3) and (B,y,1) under sum give "field,x,y", "A,5,0" and "B,0,1". Every cell goes
        // through CsvCell.
        return new(string.Join(",",new[]{rowField}.Concat(colKeys).Select(CsvCell))+Environment.NewLine+string.Join(Environment.NewLine,rowKeys.Select(r=>string.Join(",",new[]{r}.Concat(colKeys.Select(c=>Agg(cells.GetValueOrDefault((r,c))??new()))).Select(CsvCell)))),$"Pivoted {body.Count} record(s) · {rowKeys.Count} row group(s) × {colKeys.Count} column group(s)"); }
    #endregion
    #region Source Map v3
    /// <summary>
    /// Line is 1-based and column 0-based, and both are clamped to their minimums. The match is the
    /// last segment, in list order, on that generated line that has a source and starts at or
    /// before the column: with segments at columns 0, 10 and 20, column 15 picks the one at 10. The
    /// stored original line is 0-based, hence the +1.
    /// </summary>
    static ToolResult InspectSourceMap(string input,int line,int column){ using var doc=JsonDocument.Parse(Require(input)); var root=doc.RootElement; if(!root.TryGetProperty("version",out var version)||version.GetInt32()!=3||!root.TryGetProperty("mappings",out var mappingsElement)||!root.TryGetProperty("sources",out var sourcesElement)) throw new ArgumentException("Expected a valid Source Map v3 JSON object."); var sources=sourcesElement.EnumerateArray().Select(x=>x.GetString()??"").ToList(); var names=root.TryGetProperty("names",out var namesElement)?namesElement.EnumerateArray().Select(x=>x.GetString()??"").ToList():new List<string>(); var mappings=DecodeMappings(mappingsElement.GetString()??""); var generatedLine=Math.Max(1,line); var generatedColumn=Math.Max(0,column); var segment=mappings.GetValueOrDefault(generatedLine-1)?.Where(x=>x.Generated<=generatedColumn&&x.Source.HasValue).LastOrDefault(); if(segment==null||segment.Source is null or < 0||segment.Source>=sources.Count||segment.Line==null||segment.Column==null) return new($"No original position maps to generated line {generatedLine}, column {generatedColumn}.","Valid Source Map v3 · no matching segment"); var result=$"Generated: {generatedLine}:{generatedColumn}{Environment.NewLine}Source: {sources[segment.Source.Value]}{Environment.NewLine}Original: {segment.Line.Value+1}:{segment.Column.Value}"; if(segment.Name is >=0 and var nameIndex && nameIndex<names.Count) result+=Environment.NewLine+"Name: "+names[nameIndex]; return new(result,$"Source Map v3 · {sources.Count} source(s) · {mappings.Values.Sum(x=>x.Count)} segment(s)"); }
    /// <summary>
    /// Generated is an absolute column. The other fields are null for one-field segments, and Name
    /// is also null for four-field segments.
    /// </summary>
    sealed record Segment(int Generated,int? Source,int? Line,int? Column,int? Name);
    static Dictionary<int,List<Segment>> DecodeMappings(string mappings){ var result=new Dictionary<int,List<Segment>>(); int source=0,originalLine=0,originalColumn=0,name=0; var generatedLines=mappings.Split(';'); for(int lineIndex=0;lineIndex<generatedLines.Length;lineIndex++){ int generatedColumn=0; var line=new List<Segment>(); foreach(var part in generatedLines[lineIndex].Split(',',StringSplitOptions.RemoveEmptyEntries)){ var values=Vlq(part); if(values.Count==0)continue; generatedColumn+=values[0]; if(values.Count==1){line.Add(new(generatedColumn,null,null,null,null));continue;} if(values.Count is not (4 or 5))throw new ArgumentException($"Invalid Source Map segment on generated line {lineIndex+1}."); source+=values[1]; originalLine+=values[2]; originalColumn+=values[3]; int? nameValue=null; if(values.Count==5) {name+=values[4];nameValue=name;} if(generatedColumn<0||source<0||originalLine<0||originalColumn<0) throw new ArgumentException("Source Map contains a negative absolute position."); line.Add(new(generatedColumn,source,originalLine,originalColumn,nameValue)); } result[lineIndex]=line; } return result; }
    /// <summary>
    /// Each Base64 digit carries five data bits, lowest group first, and bit 32 marks that another
    /// digit follows. In the finished value, bit 0 is the sign and the rest is the magnitude. "C"
    /// gives 1, "D" gives -1, and "gB" gives 1 &lt;&lt; 5 = 32, so 16. More than seven digits in
    /// one value, or a trailing continuation digit, throws.
    /// </summary>
    static List<int> Vlq(string input){ string alphabet="ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"; var result=new List<int>(); int value=0,shift=0; foreach(var ch in input){ var digit=alphabet.IndexOf(ch); if(digit<0) throw new ArgumentException($"Invalid Base64 VLQ character '{ch}'."); bool continuation=(digit&32)!=0; value+=(digit&31)<<shift; if(continuation){shift+=5; if(shift>30)throw new ArgumentException("Source Map VLQ value is too large.");} else { bool neg=(value&1)==1; int magnitude=value>>1; result.Add(neg?-magnitude:magnitude); value=0;shift=0;} } if(shift!=0)throw new ArgumentException("Truncated Source Map VLQ segment."); return result; }
    #endregion
    #region HTML conversions
    /// <summary>
    /// The delimiter is always detected automatically. The first row fills thead, and later rows
    /// are written as they are, without padding to the header width. Every cell is HTML-encoded.
    /// </summary>
    static ToolResult CsvToHtml(string input){ var rows=ParseDelimited(Require(input),"auto"); var head="  <thead>"+Environment.NewLine+"    <tr>"+Environment.NewLine+string.Join(Environment.NewLine,rows[0].Select(x=>"      <th>"+Html(x)+"</th>"))+Environment.NewLine+"    </tr>"+Environment.NewLine+"  </thead>"; var body="  <tbody>"+Environment.NewLine+string.Join(Environment.NewLine,rows.Skip(1).Select(row=>"    <tr>"+Environment.NewLine+string.Join(Environment.NewLine,row.Select(x=>"      <td>"+Html(x)+"</td>"))+Environment.NewLine+"    </tr>"))+Environment.NewLine+"  </tbody>"; return new($"<table>{Environment.NewLine}{head}{Environment.NewLine}{body}{Environment.NewLine}</table>",$"Generated accessible HTML table · {rows.Count-1} data row(s)"); }
    /// <summary>
    /// Columns are clamped to 1–50 and rows to 1–1000. The named options fall back to the tool's
    /// primary and secondary numbers. The class comes from tableClass, then classname, then
    /// "data-table", and is omitted if it is blank after trimming. Without tbody, the rows sit
    /// directly inside table.
    /// </summary>
    static ToolResult HtmlTable(ToolOptions o){ int cols=Math.Clamp((int)o.NumberValue("sizeCols",o.Number),1,50),rows=Math.Clamp((int)o.NumberValue("sizeRows",o.SecondaryNumber),1,1000); var cls=o.Value("tableClass",o.Value("classname","data-table")).Trim(); var header=o.IsChecked("hasHeader",true);var body=o.IsChecked("hasTbody",true); var lines=new List<string>{"<table"+(cls.Length==0?"":" class=\""+Html(cls)+"\"")+">"};if(header){lines.Add("  <thead>");lines.Add("    <tr>");lines.AddRange(Enumerable.Range(1,cols).Select(x=>$"      <th scope=\"col\">Column {x}</th>"));lines.Add("    </tr>");lines.Add("  </thead>");} if(body)lines.Add("  <tbody>"); foreach(var row in Enumerable.Range(1,rows)){lines.Add("    <tr>");lines.AddRange(Enumerable.Range(1,cols).Select(x=>$"      <td>Row {row}, column {x}</td>"));lines.Add("    </tr>");} if(body)lines.Add("  </tbody>");lines.Add("</table>"); return new(string.Join(Environment.NewLine,lines),$"Generated {rows} × {cols} semantic HTML table"); }
    /// <summary>
    /// Going to HTML, the whole text is encoded first, so only the bracket tags become markup. The
    /// lazy patterns pair each opening tag with the first closing tag after it. LinkTargets then
    /// runs, and newlines become &lt;br&gt;. Going back, known tags map to UBB, &lt;br&gt; becomes
    /// a newline, and other tags are stripped before decoding, so encoded "&amp;lt;b&amp;gt;" ends
    /// up as a literal "&lt;b&gt;".
    /// </summary>
    static ToolResult HtmlUbb(string input,bool toHtml){ var value=Require(input); if(toHtml){ var escaped=Html(value); foreach(var (p,r) in new[]{(@"(?is)\[b\](.*?)\[/b\]","<strong>$1</strong>"),(@"(?is)\[i\](.*?)\[/i\]","<em>$1</em>"),(@"(?is)\[u\](.*?)\[/u\]","<u>$1</u>"),(@"(?is)\[s\](.*?)\[/s\]","<s>$1</s>"),(@"(?is)\[url=([^\]]+)\](.*?)\[/url\]","<a href=\"$1\">$2</a>"),(@"(?is)\[img\](.*?)\[/img\]","<img src=\"$1\" alt=\"\">"),(@"(?is)\[quote\](.*?)\[/quote\]","<blockquote>$1</blockquote>"),(@"(?is)\[code\](.*?)\[/code\]","<pre><code>$1</code></pre>")}) escaped=Regex.Replace(escaped,p,r); escaped=LinkTargets(escaped).Replace("\n","<br>\n",StringComparison.Ordinal); return new(escaped,"Converted UBB to safe HTML"); } var output=value; foreach(var (p,r) in new[]{(@"(?is)<\s*(strong|b)\b[^>]*>(.*?)<\s*/\s*\1\s*>","[b]$2[/b]"),(@"(?is)<\s*(em|i)\b[^>]*>(.*?)<\s*/\s*\1\s*>","[i]$2[/i]"),(@"(?is)<\s*u\b[^>]*>(.*?)<\s*/\s*u\s*>","[u]$1[/u]"),(@"(?is)<\s*(s|del)\b[^>]*>(.*?)<\s*/\s*\1\s*>","[s]$2[/s]"),(@"(?is)<\s*a\b[^>]*href\s*=\s*[""']([^""']+)[""'][^>]*>(.*?)<\s*/\s*a\s*>","[url=$1]$2[/url]"),(@"(?is)<\s*img[^>]*src\s*=\s*[""']([^""']+)[""'][^>]*>","[img]$1[/img]"),(@"(?is)<\s*blockquote[^>]*>(.*?)<\s*/\s*blockquote\s*>","[quote]$1[/quote]"),(@"(?is)<\s*pre[^>]*>\s*<\s*code[^>]*>(.*?)<\s*/\s*code\s*>\s*<\s*/\s*pre\s*>","[code]$1[/code]")}) output=Regex.Replace(output,p,r); output=Regex.Replace(output,@"(?i)<br\s*/?>","\n"); return new(System.Net.WebUtility.HtmlDecode(Regex.Replace(output,@"(?s)<[^>]+>","")),"Converted HTML to UBB"); }
    /// <summary>
    /// Going to HTML, text is encoded first. Images are replaced before links so that "![a](b)" is
    /// not read as a link, and bold before italic. Blocks split on blank lines become paragraphs
    /// unless they start with a heading or pre tag. Going back, headings, code, emphasis, links,
    /// images that have src before alt, and breaks are mapped. Block-closing tags become blank
    /// lines, other tags are stripped, text is decoded, and runs of three or more newlines shrink
    /// to two.
    /// </summary>
    static ToolResult HtmlMarkdown(string input,bool toHtml){ var value=Require(input); if(toHtml){ var output=Html(value); for(int level=6;level>=1;level--) output=Regex.Replace(output,"(?m)^"+new string('#',level)+@" (.+)$","<h"+level+">$1</h"+level+">"); output=Regex.Replace(output,@"(?s)```([^\n]*)\n(.*?)```","<pre><code class=\"language-$1\">$2</code></pre>"); output=Regex.Replace(output,@"`([^`]+)`","<code>$1</code>"); output=Regex.Replace(output,@"!\[([^\]]*)\]\(([^)]+)\)","<img src=\"$2\" alt=\"$1\">"); output=Regex.Replace(output,@"\[([^\]]+)\]\(([^)]+)\)","<a href=\"$2\">$1</a>"); output=Regex.Replace(LinkTargets(output),@"\*\*([^*]+)\*\*","<strong>$1</strong>"); output=Regex.Replace(output,@"(?<!\*)\*([^*]+)\*","<em>$1</em>"); output=string.Join(Environment.NewLine,Regex.Split(output,@"\n{2,}").Select(x=>x.StartsWith("<h",StringComparison.Ordinal)||x.StartsWith("<pre",StringComparison.Ordinal)?x:"<p>"+x.Replace("\n","<br>\n",StringComparison.Ordinal)+"</p>")); return new(output,"Converted Markdown to safe HTML"); } var markdown=value; for(int i=1;i<=6;i++)markdown=Regex.Replace(markdown,$"(?is)<h{i}[^>]*>(.*?)</h{i}>",new string('#',i)+" $1\n\n"); markdown=Regex.Replace(markdown,@"(?is)<pre[^>]*>\s*<code[^>]*>(.*?)</code>\s*</pre>","```\n$1\n```\n\n"); markdown=Regex.Replace(markdown,@"(?is)<(strong|b)\b[^>]*>(.*?)</\1>","**$2**"); markdown=Regex.Replace(markdown,@"(?is)<(em|i)\b[^>]*>(.*?)</\1>","*$2*"); markdown=Regex.Replace(markdown,@"(?is)<a\b[^>]*href=[""']([^""']+)[""'][^>]*>(.*?)</a>","[$2]($1)"); markdown=Regex.Replace(markdown,@"(?is)<img[^>]*src=[""']([^""']+)[""'][^>]*alt=[""']([^""']*)[""'][^>]*>","![$2]($1)"); markdown=Regex.Replace(markdown,@"(?i)<br\s*/?>","\n"); markdown=Regex.Replace(markdown,@"(?i)</(p|div|section|article|li)>","\n\n"); markdown=System.Net.WebUtility.HtmlDecode(Regex.Replace(markdown,@"(?s)<[^>]+>","")); markdown=Regex.Replace(markdown,@"\n{3,}","\n\n").Trim(); return new(markdown,"Converted HTML to Markdown"); }
    #endregion
    /// <summary>
    /// Named options pick tab, semicolon, pipe or comma, and anything else detects the delimiter. A
    /// quote opens a quoted field only at the start of a field, and "" inside quotes gives one
    /// quote: a,"b,""c""" yields a and b,"c". CR is dropped outside quotes. Rows made of one empty
    /// field are skipped. An unclosed quote throws.
    /// </summary>
    static List<List<string>> ParseDelimited(string source,string option){ char delimiter=option.ToLowerInvariant() switch{"tab" or "\\t"=>'\t',"semicolon" or ";"=>';',"pipe" or "|"=>'|',"comma" or ","=>',',_=>DetectDelimiter(source)}; var records=new List<List<string>>();var row=new List<string>();var field=new System.Text.StringBuilder();bool quoted=false; for(int i=0;i<source.Length;i++){var c=source[i]; if(quoted){ if(c=='"'){ if(i+1<source.Length&&source[i+1]=='"'){field.Append('"');i++;} else quoted=false;} else field.Append(c); continue;} if(c=='"'&&field.Length==0){quoted=true;continue;} if(c==delimiter){row.Add(field.ToString());field.Clear();continue;} if(c=='\n'){row.Add(field.ToString());field.Clear(); if(row.Count!=1||row[0].Length!=0)records.Add(row);row=new List<string>();continue;} if(c=='\r')continue;field.Append(c);} if(quoted)throw new ArgumentException("Delimited data contains an unterminated quoted field."); row.Add(field.ToString()); if(row.Count!=1||row[0].Length!=0)records.Add(row);if(records.Count==0||records[0].Count==0)throw new ArgumentException("Delimited data is empty."); return records; }
    /// <summary>
    /// Counts each candidate in the first line, including inside quotes. The sort is stable, so
    /// ties fall to the earlier candidate: with no delimiter the result is comma, and "a;b,c;d"
    /// gives semicolon.
    /// </summary>
    static char DetectDelimiter(string source){ var first=source.Replace("\r","").Split('\n')[0]; return new[]{',',';','\t','|'}.OrderByDescending(c=>first.Count(x=>x==c)).First(); }
    /// <summary>
    /// Names are trimmed, a blank name becomes column_N by 1-based position, and repeats get _2, _3
    /// and so on. ["id","id",""," id"] gives id, id_2, column_3, id_3.
    /// </summary>
    static List<string> UniqueHeaders(List<string> row){ var used=new HashSet<string>(StringComparer.Ordinal); return row.Select((value,index)=>{var name=value.Trim(); if(name.Length==0)name=$"column_{index+1}"; var unique=name; for(var count=2;!used.Add(unique);count++) unique=$"{name}_{count}"; return unique;}).ToList(); }
    /// <summary>
    /// A backslash skips the next character, inside or outside quotes. Inside one kind of quote,
    /// the other kind is ignored until the first kind closes. For "\"a:b\": c" the target ':' is
    /// found at index 5, and a target that appears only inside quotes gives -1.
    /// </summary>
    static int UnquotedIndex(string input,char target){ char? quote=null;bool escaped=false; for(int i=0;i<input.Length;i++){var c=input[i]; if(escaped){escaped=false;continue;} if(c=='\\'){escaped=true;continue;} if(c=='"'||c=='\'') quote=quote==c?null:quote??c; else if(c==target&&!quote.HasValue)return i;} return -1; }
    /// <summary>
    /// Cuts at the first unquoted '#' even without a space before it, so "a#b" becomes "a".
    /// </summary>
    static string StripComment(string input){ int i=UnquotedIndex(input,'#'); return i<0?input:input[..i]; }
    /// <summary>
    /// Counts brackets and braces outside quotes. It fails at once if a closer comes before its
    /// opener, and fails at the end if a quote is still open or a count is not zero. "[1, \"]\"]"
    /// is balanced.
    /// </summary>
    static bool Balanced(string input){ char? quote=null;bool escaped=false;int brackets=0,braces=0;foreach(var c in input){if(escaped){escaped=false;continue;} if(c=='\\'){escaped=true;continue;} if(c=='"'||c=='\'')quote=quote==c?null:quote??c;else if(!quote.HasValue){if(c=='[')brackets++;if(c==']')brackets--;if(c=='{')braces++;if(c=='}')braces--;if(brackets<0||braces<0)return false;}} return quote==null&&brackets==0&&braces==0; }
    /// <summary>
    /// Tried in order as bool (any letter case), long, double, then double-quoted text with its
    /// quotes removed. "007" becomes 7, and single-quoted text keeps its quotes.
    /// </summary>
    static object? Scalar(string value){var trimmed=value.Trim();if(bool.TryParse(trimmed,out var b))return b;if(long.TryParse(trimmed,NumberStyles.Integer,CultureInfo.InvariantCulture,out var l))return l;if(double.TryParse(trimmed,NumberStyles.Float,CultureInfo.InvariantCulture,out var d))return d;if(trimmed.StartsWith('"')&&trimmed.EndsWith('"'))return trimmed[1..^1];return trimmed;}
    /// <summary>
    /// ToDictionary throws if a JSON object repeats a property name.
    /// </summary>
    static Dictionary<string,object?> JsonObject(JsonElement root)=>root.EnumerateObject().ToDictionary(x=>x.Name,x=>JsonValue(x.Value),StringComparer.Ordinal);
    /// <summary>
    /// Integral numbers that fit become long and other numbers become double. JSON null becomes
    /// null.
    /// </summary>
    static object? JsonValue(JsonElement value)=>value.ValueKind switch{JsonValueKind.Object=>JsonObject(value),JsonValueKind.Array=>value.EnumerateArray().Select(JsonValue).ToList(),JsonValueKind.String=>value.GetString(),JsonValueKind.Number=>value.TryGetInt64(out var l)?l:value.GetDouble(),JsonValueKind.True=>true,JsonValueKind.False=>false,_=>null};
    /// <summary>
    /// Tried in order as integer, decimal, boolean and dateTime: "1.0" gives xs:decimal and "true"
    /// gives xs:boolean. Empty or other text gives xs:string.
    /// </summary>
    static string InferXsd(string value){var trimmed=value.Trim();if(long.TryParse(trimmed,NumberStyles.Integer,CultureInfo.InvariantCulture,out _))return "xs:integer";if(double.TryParse(trimmed,NumberStyles.Float,CultureInfo.InvariantCulture,out _))return "xs:decimal";if(bool.TryParse(trimmed,out _))return "xs:boolean";if(DateTimeOffset.TryParse(trimmed,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out _))return "xs:dateTime";return "xs:string";}
    /// <summary>
    /// Each character that is not a letter, digit, '-', '.' or '_' becomes '_', a leading digit
    /// gets an '_' prefix, and an empty result becomes "field". "2nd name" gives "_2nd_name".
    /// </summary>
    static string SafeXmlName(string value){var safe=new string(value.Select(c=>char.IsLetterOrDigit(c)||c=='-'||c=='.'||c=='_'?c:'_').ToArray());if(safe.Length==0)return "field";return char.IsDigit(safe[0])?"_"+safe:safe;}
    /// <summary>
    /// '&amp;' is replaced first, so the entities added afterwards are not escaped again. The
    /// single quote is left as is; every attribute written here uses double quotes.
    /// </summary>
    static string Xml(string value)=>value.Replace("&","&amp;",StringComparison.Ordinal).Replace("<","&lt;",StringComparison.Ordinal).Replace(">","&gt;",StringComparison.Ordinal).Replace("\"","&quot;",StringComparison.Ordinal);
    static string Html(string value)=>WebUtility.HtmlEncode(value);
    /// <summary>
    /// The lookbehind matches only the exact &lt;a href=" and &lt;img src=" forms that the
    /// converters emit, and replaces the whole value with "#".
    /// </summary>
    static string LinkTargets(string html)=>Regex.Replace(html,@"(?<=<(?:a href|img src)="")[^""]*",m=>ScriptScheme(m.Value)?"#":m.Value);
    /// <summary>
    /// The URL is entity-decoded, then spaces, control characters and DEL are removed before the
    /// lower-cased prefix test, so "java&amp;#10;script:x" matches. data: URLs pass only when they
    /// start with data:image/.
    /// </summary>
    static bool ScriptScheme(string value){var url=new string(WebUtility.HtmlDecode(value).Where(c=>c>' '&&c!='\u007f').ToArray()).ToLowerInvariant();return url.StartsWith("javascript:",StringComparison.Ordinal)||url.StartsWith("vbscript:",StringComparison.Ordinal)||(url.StartsWith("data:",StringComparison.Ordinal)&&!url.StartsWith("data:image/",StringComparison.Ordinal));}
    /// <summary>
    /// Quotes the cell only when it holds a comma, quote or LF, and doubles inner quotes: a"b
    /// becomes "a""b".
    /// </summary>
    internal static string CsvCell(string value)=>value.IndexOfAny(new[]{',','"','\n'})<0?value:"\""+value.Replace("\"","\"\"",StringComparison.Ordinal)+"\"";
    /// <summary>
    /// Up to ten significant digits in the invariant culture: 1/3 gives 0.3333333333, and 1e15
    /// gives 1E+15.
    /// </summary>
    static string Fmt(double value)=>value.ToString("G10",CultureInfo.InvariantCulture);
    /// <summary>
    /// Inner backticks are doubled: a`b gives `a``b`.
    /// </summary>
    static string SqlId(string value)=>"`"+value.Replace("`","``",StringComparison.Ordinal)+"`";
    /// <summary>
    /// Numeric text is left unquoted. The text null or nil, in any letter case, becomes NULL.
    /// Everything else becomes a single-quoted string with each backslash and each ' doubled, as
    /// the backtick-quoting (MySQL) dialect reads a backslash as an escape.
    /// </summary>
    static string SqlLiteral(string value)=>double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out _)?value:value.Equals("null",StringComparison.OrdinalIgnoreCase)||value.Equals("nil",StringComparison.OrdinalIgnoreCase)?"NULL":"'"+value.Replace("\\","\\\\",StringComparison.Ordinal).Replace("'","''",StringComparison.Ordinal)+"'";
    /// <summary>
    /// Numbers, and true, false or null in any letter case, are left bare. Anything else is
    /// double-quoted with backslashes and quotes escaped, so "yes" and "" are both quoted.
    /// </summary>
    static string YamlScalar(string value)=>double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out _)||new[]{"true","false","null"}.Contains(value,StringComparer.OrdinalIgnoreCase)?value:"\""+value.Replace("\\","\\\\",StringComparison.Ordinal).Replace("\"","\\\"",StringComparison.Ordinal)+"\"";
    /// <summary>
    /// Keys are sorted ordinally, and nested dictionaries become blocks indented two spaces per
    /// level. A bool is written as True or False and stays bare, since YamlScalar matches it in any
    /// letter case.
    /// </summary>
    static string YamlObject(Dictionary<string,object?> value,int indent)=>string.Join(Environment.NewLine,value.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(pair=>pair.Value is Dictionary<string,object?> child?$"{new string(' ',indent*2)}{pair.Key}:{Environment.NewLine}{YamlObject(child,indent+1)}":new string(' ',indent*2)+pair.Key+": "+YamlScalar(Convert.ToString(pair.Value,CultureInfo.InvariantCulture)??"")));
    /// <summary>
    /// Root scalars come first and sections after them, each group sorted with the default string
    /// comparer. Every entry, root keys included, is separated by a blank line. Anything nested
    /// inside a section is written through IniScalar.
    /// </summary>
    static string DictionaryToIni(Dictionary<string,object?> value,bool toml=false){var root=value.Where(x=>x.Value is not Dictionary<string,object?>).OrderBy(x=>x.Key).Select(x=>x.Key+"="+IniScalar(x.Value,toml));var sections=value.Where(x=>x.Value is Dictionary<string,object?>).OrderBy(x=>x.Key).Select(x=>"["+x.Key+"]"+Environment.NewLine+string.Join(Environment.NewLine,((Dictionary<string,object?>)x.Value!).OrderBy(y=>y.Key).Select(y=>y.Key+"="+IniScalar(y.Value,toml))));return string.Join(Environment.NewLine+Environment.NewLine,root.Concat(sections));}
    /// <summary>
    /// Arrays and nested objects are written as JSON text. For TOML, text values become basic
    /// strings, with backslashes and quotes escaped.
    /// </summary>
    static string IniScalar(object? value,bool toml)=>value is bool b?(b?"true":"false"):value is string text&&toml?"\""+text.Replace("\\","\\\\",StringComparison.Ordinal).Replace("\"","\\\"",StringComparison.Ordinal)+"\"":value is List<object?> or Dictionary<string,object?>?JsonSerializer.Serialize(value):Convert.ToString(value,CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// A key with no value starts a [section], and every other key line is copied as key=value,
    /// quotes and all. Lines without an unquoted colon are skipped. Indentation does not end a
    /// section, so "db:", "  host: x", "name: y" gives [db], host=x, name=y.
    /// </summary>
    static string SimpleYamlToIni(string source){string? section=null;var lines=new List<string>();foreach(var raw in source.Replace("\r","").Split('\n')){int indent=raw.TakeWhile(c=>c==' ').Count();var trimmed=StripComment(raw).Trim();var colon=UnquotedIndex(trimmed,':');if(colon<0)continue;var key=trimmed[..colon].Trim();var value=trimmed[(colon+1)..].Trim();if(value.Length==0){section=key;lines.Add(Environment.NewLine+"["+section+"]");}else if(indent>0&&section!=null)lines.Add(key+"="+value);else lines.Add(key+"="+value);}return string.Join(Environment.NewLine,lines).Trim();}
}
