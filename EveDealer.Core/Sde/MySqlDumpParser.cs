using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace EveDealer.Core.Sde;
/// <summary>
/// One classic <c>mysqldump</c>-style table parsed into column names plus
/// a lazily materialised row enumerator.
/// </summary>
public sealed class ParsedDump
{
    /// <summary>MySQL table name from the <c>CREATE TABLE</c> header.</summary>
    public required string TableName { get; init; }
    /// <summary>Column names in dump order.</summary>
    public required string[] Columns { get; init; }
    /// <summary>
    /// Value arrays, one per parsed row, in the same order as <see cref="Columns"/>.
    /// Enumerator state lives inside <see cref="RowFactory"/>, not on this object.
    /// </summary>
    public required Func<IEnumerable<object?[]>> RowFactory { get; init; }
    /// <summary>Enumerates the parsed rows; each enumeration re-scans the dump.</summary>
    public IEnumerable<object?[]> Rows => RowFactory();
    /// <summary>Ordinal of <paramref name="column"/> (case-insensitive), -1 when missing.</summary>
    public int IndexOf(string column) =>
        Array.FindIndex(Columns, c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));
    /// <summary>True when the table parsed that column.</summary>
    public bool HasColumn(string column) => IndexOf(column) >= 0;
}
/// <summary>
/// Typed view over one parsed dump row.
/// </summary>
public readonly struct SdeRow
{
    private readonly object?[] _values;
    /// <summary>Wraps one row of <paramref name="dump"/>.</summary>
    /// <param name="dump">Provenance table.</param>
    /// <param name="values">Same ordering as <paramref name="dump"/>.<see cref="ParsedDump.Columns"/>.</param>
    public SdeRow(ParsedDump dump, object?[] values)
    {
        Dump = dump;
        _values = values;
    }
    /// <summary>Owning table of this row snapshot.</summary>
    public ParsedDump Dump { get; }
    /// <summary>Number of values in the row.</summary>
    public int Count => _values.Length;
    /// <summary>Raw typed scalar at ordinal <paramref name="index"/> (bounds-checked → null).</summary>
    public object? Raw(int index) => index < 0 || index >= _values.Length ? null : _values[index];
    /// <summary>Raw typed scalar by dump column name (-1 → null).</summary>
    public object? Raw(string column) => Raw(Dump.IndexOf(column));
    /// <summary>Unboxed dump strings only (non-strings → null).</summary>
    public string? String(string column) => Raw(column) as string;
    /// <summary>Column string, or <paramref name="fallback"/> when missing.</summary>
    public string String(string column, string fallback) => String(column) ?? fallback;
    /// <summary>Numeric scalar narrowing with invariant parsing for textual ints.</summary>
    public int Int(string column, int fallback = 0) => Raw(column) switch
    {
        long v => (int)v,
        int v32 => v32,
        double d => (int)d,
        string str when int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => fallback
    };
    /// <summary>
    /// Same conversions as Int, but yields null instead of a fallback when the value is missing or
    /// unparseable.
    /// </summary>
    public int? IntOrNull(string column) => Raw(column) switch
    {
        long v => (int)v,
        int v32 => v32,
        double d => (int)d,
        string str when int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => null
    };
    /// <summary>Numeric scalar narrowing with invariant parsing for textual ints.</summary>
    public long Long(string column, long fallback = 0) => Raw(column) switch
    {
        long v => v,
        int v32 => v32,
        double d => (long)d,
        string str when long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => fallback
    };
    /// <summary>Float scalar extraction; textual dumps hit invariant TryParse.</summary>
    public double Double(string column, double fallback = 0) => Raw(column) switch
    {
        double v => v,
        long v64 => v64,
        int v32 => v32,
        string str when double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => fallback
    };
    /// <summary>
    /// Tolerant boolean extraction: accepts booleans, non-zero numbers and
    /// textual <c>1</c>/<c>true</c> flags.
    /// </summary>
    public bool Bool(string column, bool fallback = false) => Raw(column) switch
    {
        bool v => v,
        long v64 => v64 != 0,
        int v32 => v32 != 0,
        double v => Math.Abs(v) > double.Epsilon,
        string v => v is "1" or "true" or "TRUE" or "True",
        _ => fallback
    };
}
/// <summary>Minimal MySQL INSERT lexer with typed nullable scalars.</summary>
public static class MySqlDumpParser
{
    /// <summary>
    /// The lazy body stops at the first ')' followed by ENGINE. Singleline lets the column list
    /// span many lines.
    /// </summary>
    private static readonly Regex CreateTableRegex =
        new(@"CREATE\s+TABLE\s+`(?<table>[^`]+)`\s*\((?<body>.*?)\)\s*ENGINE",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Requires a letter after the backticked name, i.e. a column type. Index lines such as KEY `x`
    /// (`a`) therefore add no columns.
    /// </summary>
    private static readonly Regex ColumnRegex =
        new(@"`(?<name>[^`]+)`\s+[A-Za-z]", RegexOptions.Compiled);
    /// <summary>
    /// Produces a <see cref="ParsedDump"/> whose <see cref="ParsedDump.Rows"/> stream rows lazily via
    /// <see cref="EnumerateRows(string)"/>. The header is searched within the first
    /// 200,000 characters to keep the regex cost bounded.
    /// </summary>
    public static ParsedDump Parse(string dumpText)
    {
        // Only the header is regex-searched. Rows are still scanned over the whole text.
        var header = dumpText.Length > 200_000 ? dumpText[..200_000] : dumpText;
        var create = CreateTableRegex.Match(header);
        if (!create.Success)
            throw new InvalidDataException("不是合法的 mysqldump 文件：找不到 CREATE TABLE 语句。");
        var table = create.Groups["table"].Value;
        var body = create.Groups["body"].Value;
        var columns = ColumnRegex.Matches(body).Select(m => m.Groups["name"].Value).ToArray();
        if (columns.Length == 0)
            throw new InvalidDataException($"表 {table} 解析不出任何列。");
        return new ParsedDump
        {
            TableName = table,
            Columns = columns,
            RowFactory = () => EnumerateRows(dumpText)
        };
    }
    /// <summary>
    /// Pull-style enumerator over VALUES tuples following <c>INSERT INTO … VALUES</c>.
    /// No throws: malformed input ends the current statement and the scan moves on to the
    /// next <c>INSERT INTO</c>. Strings honour MySQL backslash escapes; <c>NULL</c> and
    /// empty tokens map to <c>null</c>.
    /// </summary>
    public static IEnumerable<object?[]> EnumerateRows(string text)
    {
        int n = text.Length, searchFrom = 0;
        while (searchFrom < n)
        {
            // Each INSERT statement is located independently, so several statements in one dump
            // are read in order.
            int insertAt = text.IndexOf("INSERT INTO", searchFrom, StringComparison.OrdinalIgnoreCase);
            if (insertAt < 0)
                yield break;
            int valuesAt = text.IndexOf("VALUES", insertAt, StringComparison.OrdinalIgnoreCase);
            if (valuesAt < 0)
                yield break;
            int i = valuesAt + "VALUES".Length;
            while (i < n)
            {
                while (i < n && char.IsWhiteSpace(text[i])) i++;
                if (i >= n)
                    break;
                char c = text[i];
                // A semicolon ends the current statement. The outer loop then looks for the next
                // INSERT INTO.
                if (c == ';')
                {
                    i++;
                    break;
                }
                if (c == ',')
                {
                    i++;
                    continue;
                }
                // Any other character means the VALUES list is malformed. This statement ends and
                // scanning resumes at the next INSERT INTO.
                if (c != '(')
                    break;
                i++;
                var values = new List<object?>(24);
                ParseTuple(text, ref i, values);
                yield return values.ToArray();
            }
            // Moves the search past this statement so the same INSERT is never scanned twice and
            // the loop always makes progress.
            searchFrom = i > insertAt ? i : insertAt + 1;
        }
    }
    private static void ParseTuple(string text, ref int i, List<object?> values)
    {
        int n = text.Length;
        var sb = new StringBuilder(64);
        while (i < n)
        {
            while (i < n && char.IsWhiteSpace(text[i])) i++;
            if (i >= n)
                return;
            char c = text[i];
            if (c == ')')
            {
                i++;
                return;
            }
            if (c == ',')
            {
                i++;
                continue;
            }
            if (c == '\'')
            {
                sb.Clear();
                i++;
                // An unterminated string runs to the end of the text, and its partial content is
                // still added as a value.
                while (i < n)
                {
                    char ch = text[i];
                    // The i + 1 < n check keeps a trailing backslash from reading past the end; it
                    // is appended literally. Unknown escapes keep the escaped character, so \'
                    // gives ' and \\ gives \.
                    if (ch == '\\' && i + 1 < n)
                    {
                        char esc = text[i + 1];
                        sb.Append(esc switch
                        {
                            'n' => '\n',
                            'r' => '\r',
                            't' => '\t',
                            '0' => '\0',
                            'b' => '\b',
                            'Z' => (char)26,
                            _ => esc
                        });
                        i += 2;
                        continue;
                    }
                    if (ch == '\'')
                    {
                        i++;
                        break;
                    }
                    sb.Append(ch);
                    i++;
                }
                values.Add(sb.ToString());
                continue;
            }
            int tokenStart = i;
            while (i < n && text[i] != ',' && text[i] != ')') i++;
            var token = text.AsSpan(tokenStart, i - tokenStart).Trim();
            if (token.IsEmpty || token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                values.Add(null);
                continue;
            }
            // Integers are tried before doubles so integer columns stay long. For example, 42
            // becomes long, while 1.5 and 1e3 become double.
            if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
            {
                values.Add(l);
                continue;
            }
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            {
                values.Add(d);
                continue;
            }
            values.Add(token.ToString()); // preserve non-numeric unquoted tokens verbatim
        }
    }
}
