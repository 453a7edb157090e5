// Stand-in for SQL Server: T-SQL built-in functions SQLite lacks, registered on each connection.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class Functions
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(SqliteConnection cn, Engine engine)
    {
        cn.CreateFunction("tsql_add", (object a, object b) => Add(a, b), isDeterministic: true);
        cn.CreateFunction("tsql_getdate", () => DateTime.Now.ToString(Types.DateFormat, Inv));
        cn.CreateFunction("tsql_getutcdate", () => DateTime.UtcNow.ToString(Types.DateFormat, Inv));
        cn.CreateFunction("tsql_newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        // CHARINDEX here always ignores case, whatever collation the strings carry, unlike SQL
        // Server, which compares under the input's collation.
        cn.CreateFunction("tsql_charindex", (string find, string s) => s == null || find == null ? (long?)null : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1L);
        cn.CreateFunction("tsql_charindex", (string find, string s, long start) => s == null || find == null ? (long?)null : (start > s.Length ? 0 : s.IndexOf(find, (int)Math.Max(0, start - 1), StringComparison.OrdinalIgnoreCase) + 1L));
        // A negative length gives an empty string here, unlike SQL Server, which raises an invalid
        // length error for LEFT and RIGHT.
        cn.CreateFunction("tsql_left", (string s, long n) => s == null ? null : s[..(int)Math.Min(s.Length, Math.Max(0, n))]);
        cn.CreateFunction("tsql_right", (string s, long n) => s == null ? null : s[(int)Math.Max(0, s.Length - n)..]);
        cn.CreateFunction("tsql_floor", (double? d) => d == null ? null : (double?)Math.Floor(d.Value));
        cn.CreateFunction("tsql_ceiling", (double? d) => d == null ? null : (double?)Math.Ceiling(d.Value));
        cn.CreateFunction("tsql_power", (double? a, double? b) => a == null || b == null ? null : (double?)Math.Pow(a.Value, b.Value));
        // A negative argument gives NaN here, unlike SQL Server, which raises an invalid floating
        // point operation error for SQRT and LOG.
        cn.CreateFunction("tsql_sqrt", (double? a) => a == null ? null : (double?)Math.Sqrt(a.Value));
        cn.CreateFunction("tsql_log", (double? a) => a == null ? null : (double?)Math.Log(a.Value));
        cn.CreateFunction("tsql_db_name", () => engine.CurrentDb);
        cn.CreateFunction("tsql_login", () => engine.Login);
        cn.CreateFunction("tsql_host_name", () => Environment.MachineName);
        cn.CreateFunction("tsql_serverproperty", (string p) => p?.ToLowerInvariant() switch
        {
            "servername" or "machinename" => Environment.MachineName,
            "version" => "Microsoft SQL Server 2022 (stand-in on SQLite) - 16.0.1000.6 (X64) Developer Edition (64-bit) on " + (OperatingSystem.IsWindows() ? "Windows" : "Linux"),
            "productversion" => "16.0.1000.6",
            "productmajorversion" => "16",
            "productlevel" => "RTM",
            "collation" => "SQL_Latin1_General_CP1_CI_AS",
            "computernamephysicalnetbios" => Environment.MachineName,
            "isclustered" or "ishadrenabled" or "isintegratedsecurityonly" or "issingleuser" or "isfulltextinstalled" => "0",
            "licensetype" => "DISABLED",
            "sqlcharsetname" => "iso_1",
            "sqlsortordername" => "nocase_iso",
            "edition" => "Developer Edition (64-bit)",
            "engineedition" => "3",
            _ => null,
        });
        // The id is the SQLite rowid, with routines offset by 100000, so it never equals the
        // object_id SQL Server would give.
        cn.CreateFunction("tsql_object_id", (string name) => ObjectId(cn, name));
        // The type argument is ignored here, unlike SQL Server, which gives NULL when the object
        // exists but is not of that type.
        cn.CreateFunction("tsql_object_id", (string name, string type) => ObjectId(cn, name));
        // A negative count gives an empty string here, unlike SQL Server, whose REPLICATE and
        // SPACE give NULL.
        cn.CreateFunction("tsql_replicate", (string s, long n) => s == null ? null : string.Concat(Enumerable.Repeat(s, (int)Math.Max(0, n))));
        cn.CreateFunction("tsql_space", (long n) => new string(' ', (int)Math.Max(0, n)));
        cn.CreateFunction("tsql_reverse", (string s) => s == null ? null : new string(s.Reverse().ToArray()));
        // Only the one-argument form exists, and input of any length is quoted, unlike SQL Server,
        // which gives NULL past 128 characters.
        cn.CreateFunction("tsql_quotename", (string s) => s == null ? null : "[" + s.Replace("]", "]]") + "]");
        cn.CreateFunction("tsql_stuff", (string s, long start, long len, string ins) =>
            s == null || start < 1 || start > s.Length ? null : s[..(int)(start - 1)] + ins + s[(int)Math.Min(s.Length, start - 1 + len)..]);
        cn.CreateFunction("tsql_patindex", (string pattern, string s) => s == null || pattern == null ? (long?)null : PatIndex(pattern, s));
        cn.CreateFunction("tsql_eomonth", (string d) => d == null ? null : EndOfMonth(Date(d)).ToString(Types.DateFormat, Inv));
        cn.CreateFunction("tsql_datefromparts", (long y, long m, long d) => new DateTime((int)y, (int)m, (int)d).ToString(Types.DateFormat, Inv));
        cn.CreateFunction("tsql_format", (object v, string f) => Format(v, f));
        cn.CreateFunction("tsql_dateadd", (string part, double? n, object d) => n == null || d == null ? null : DateAdd(part, n.Value, Date(d)).ToString(Types.DateFormat, Inv));
        cn.CreateFunction("tsql_datediff", (string part, object a, object b) => a == null || b == null ? (long?)null : DateDiff(part, Date(a), Date(b)));
        cn.CreateFunction("tsql_datediff_big", (string part, object a, object b) => a == null || b == null ? (long?)null : DateDiff(part, Date(a), Date(b)));
        cn.CreateFunction("tsql_datepart", (string part, object d) => d == null ? (long?)null : DatePart(part, Date(d)));
        cn.CreateFunction("tsql_datename", (string part, object d) => d == null ? null : DateName(part, Date(d)));
        cn.CreateFunction("tsql_convert", (string type, object v, object style) => Convert(type, v, style));
        cn.CreateFunction("tsql_xml_value", (object xml, string path, string type) => XmlValue(xml, path, type));
        cn.CreateFunction("tsql_try_convert", (string type, object v, object style) => TryConvert(type, v, style));
        cn.CreateFunction("hashbytes", (string algorithm, object v) => HashBytes(algorithm, v));
        cn.CreateFunction("tsql_split_json", (string s, string sep) => s == null ? "[]" : System.Text.Json.JsonSerializer.Serialize(s.Split(sep ?? ",")));
        cn.CreateFunction("tsql_xml_escape", (string v) => v?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#x0D;"));
        cn.CreateFunction("tsql_col_length", (string table, string column) => table == null || column == null ? null : ColLength(cn, table.Split('.').Last().Trim('[', ']'), column));
        // Text is always counted at two bytes a character, unlike SQL Server, where VARCHAR data
        // takes one byte a character.
        cn.CreateFunction("tsql_datalength", (object v) => v switch { null => (long?)null, byte[] b => b.Length, string t => t.Length * 2L, long l => l is >= int.MinValue and <= int.MaxValue ? 4 : 8, _ => 8 });
        cn.CreateFunction("error_message", () => engine.LastErrorMessage);
        cn.CreateFunction("error_number", () => engine.LastErrorNumber);
        cn.CreateFunction("error_severity", () => engine.LastErrorSeverity);
        cn.CreateFunction("error_state", () => engine.LastErrorState);
        // Always 0 here, unlike SQL Server, whose ERROR_LINE gives the line where the caught error
        // was raised.
        cn.CreateFunction("error_line", () => 0L);
        // Always NULL here, unlike SQL Server, whose ERROR_PROCEDURE names the procedure or
        // trigger where the error was raised.
        cn.CreateFunction("error_procedure", () => (string)null);
        cn.CreateFunction("year", (object d) => d == null ? (long?)null : Date(d).Year);
        cn.CreateFunction("month", (object d) => d == null ? (long?)null : Date(d).Month);
        cn.CreateFunction("day", (object d) => d == null ? (long?)null : Date(d).Day);
        // Only text that parses as a float counts, unlike SQL Server, whose ISNUMERIC also gives 1
        // for currency symbols such as a lone $.
        cn.CreateFunction("isnumeric", (object v) => v is long or double || (v is string s && double.TryParse(s, NumberStyles.Float, Inv, out _)) ? 1L : 0L);
        cn.CreateFunction("tsql_isdate", (object v) => v is string s && DateTime.TryParse(s, Inv, DateTimeStyles.None, out _) ? 1L : 0L);
        // LIKE reads its pattern as T-SQL does: [_], [a-c] and [^...] are classes; case is ignored
        cn.CreateFunction("like", (string pattern, string s) => pattern == null || s == null ? (bool?)null : Like(pattern, s, null), isDeterministic: true);
        cn.CreateFunction("like", (string pattern, string s, string escape) => pattern == null || s == null ? (bool?)null : Like(pattern, s, escape), isDeterministic: true);
        cn.CreateCollation("NOCASE_TSQL", (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        foreach (var (name, _) in new Catalog(Path.GetDirectoryName(cn.DataSource), null).Routines(cn, "FUNCTION"))
            RegisterUserFunction(cn, engine, name);
    }

    public static void RegisterUserFunction(SqliteConnection cn, Engine engine, string name)
    {
        cn.CreateFunction<object, object>(name, null, (state, args) => Types.ToStore(engine.CallFunction(name, args)), isDeterministic: false);
    }

    /// <summary>T-SQL +: text with text concatenates; otherwise numbers add (NULL gives NULL).</summary>
    private static object Add(object a, object b)
    {
        if (a == null || b == null) return null;
        if (a is string sa && b is string sb) return sa + sb;
        // a datetime plus a number adds days
        if (a is string da && b is long or double && IsStoredDate(da)) return Date(da).AddDays(ToDouble(b)).ToString(Types.DateFormat, Inv);
        if (b is string db && a is long or double && IsStoredDate(db)) return Date(db).AddDays(ToDouble(a)).ToString(Types.DateFormat, Inv);
        if (a is string s1 && !IsNumber(s1)) return s1 + Text(b);
        if (b is string s2 && !IsNumber(s2)) return Text(a) + s2;
        if (a is long la && (b is long || b is string)) return b is long lb ? la + lb : la + double.Parse((string)b, Inv);
        return ToDouble(a) + ToDouble(b);
    }

    /// <summary>COL_LENGTH: the column's length in bytes, from its declared type; NULL when there is no such column.</summary>
    private static long? ColLength(SqliteConnection cn, string table, string column)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT coalesce((SELECT type FROM __standin_types WHERE tbl = $t AND col = $c), (SELECT type FROM pragma_table_info($t) WHERE name = $c COLLATE NOCASE))";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        if (cmd.ExecuteScalar() is not string type) return null;
        var t = type.ToUpperInvariant().Replace(" ", "");
        var n = System.Text.RegularExpressions.Regex.Match(t, @"\((\d+)");
        if (t.Contains("(MAX)")) return -1;
        // Any number in brackets is taken as the length, so DECIMAL(10,2) gives 10 here, where SQL
        // Server gives 9.
        if (n.Success) return (t.StartsWith("N") ? 2 : 1) * long.Parse(n.Groups[1].Value, Inv);
        return t switch { "BIGINT" or "FLOAT" or "DATETIME" or "DATETIME2" => 8, "INT" or "REAL" => 4, "SMALLINT" => 2, "TINYINT" or "BIT" => 1, "DATE" => 3, "UNIQUEIDENTIFIER" => 16, _ => 16 };
    }

    private static bool IsStoredDate(string s) => s.Length == Types.DateFormat.Length && s[4] == '-' && s[10] == ' ' && DateTime.TryParseExact(s, Types.DateFormat, Inv, DateTimeStyles.None, out _);

    private static bool IsNumber(string s) => double.TryParse(s, NumberStyles.Float, Inv, out _);
    private static string Text(object v) => v switch { double d => d.ToString("0.0#####", Inv), _ => System.Convert.ToString(v, Inv) };
    private static double ToDouble(object v) => v is string s ? double.Parse(s, Inv) : System.Convert.ToDouble(v, Inv);

    private static long? ObjectId(SqliteConnection cn, string name)
    {
        if (name == null) return null;
        var bare = name.Split('.').Last().Trim('[', ']');
        using var cmd = cn.CreateCommand();
        cmd.CommandText = bare.StartsWith("#")
            ? "SELECT rowid FROM temp.sqlite_master WHERE name = $n COLLATE NOCASE"
            : "SELECT rowid FROM sqlite_master WHERE name = $n COLLATE NOCASE UNION ALL SELECT 100000 + rowid FROM __standin_routines WHERE name = $n AND kind <> 'VIEW'";
        cmd.Parameters.AddWithValue("$n", bare);
        return cmd.ExecuteScalar() is long id ? id : null;
    }

    public static DateTime Date(object v) => v switch
    {
        string s => DateTime.Parse(s, Inv),
        long l => new DateTime(1900, 1, 1).AddDays(l),
        double d => new DateTime(1900, 1, 1).AddDays(d),
        _ => throw new TsqlException(241, "Conversion failed when converting date and/or time from character string."),
    };

    private static string Part(string part) => part.ToLowerInvariant() switch
    {
        "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month",
        "dy" or "y" or "dayofyear" => "dayofyear", "dd" or "d" or "day" => "day", "wk" or "ww" or "week" => "week",
        "dw" or "w" or "weekday" => "weekday", "hh" or "hour" => "hour", "mi" or "n" or "minute" => "minute",
        "ss" or "s" or "second" => "second", "ms" or "millisecond" => "millisecond", "mcs" or "microsecond" => "microsecond",
        var p => p,
    };

    /// <summary>
    /// Microsecond and nanosecond parts throw here, though SQL Server's DATEADD accepts them.
    /// </summary>
    private static DateTime DateAdd(string part, double n, DateTime d) => Part(part) switch
    {
        "year" => d.AddYears((int)n), "quarter" => d.AddMonths(3 * (int)n), "month" => d.AddMonths((int)n),
        "dayofyear" or "day" or "weekday" => d.AddDays((int)n), "week" => d.AddDays(7 * (int)n), "hour" => d.AddHours((int)n),
        "minute" => d.AddMinutes((int)n), "second" => d.AddSeconds((int)n), "millisecond" => d.AddMilliseconds((int)n),
        var p => throw new TsqlException(155, $"'{p}' is not a recognized dateadd option."),
    };

    /// <summary>Boundaries crossed, as T-SQL counts them.</summary>
    private static long DateDiff(string part, DateTime a, DateTime b) => Part(part) switch
    {
        "year" => b.Year - a.Year,
        "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
        "month" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "dayofyear" or "day" or "weekday" => (long)(b.Date - a.Date).TotalDays,
        "week" => (long)((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7),
        "hour" => (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours,
        "minute" => (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes,
        "second" => (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds,
        "millisecond" => (long)(b - a).TotalMilliseconds,
        "microsecond" => (b - a).Ticks / 10,
        var p => throw new TsqlException(155, $"'{p}' is not a recognized datediff option."),
    };

    private static DateTime Trunc(DateTime d, long ticks) => new(d.Ticks - d.Ticks % ticks);

    /// <summary>
    /// Week and weekday always count Sunday as the first day here, unlike SQL Server, which follows
    /// SET DATEFIRST.
    /// </summary>
    private static long DatePart(string part, DateTime d) => Part(part) switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "day" => d.Day,
        "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
        "weekday" => (int)d.DayOfWeek + 1, "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, "millisecond" => d.Millisecond,
        var p => throw new TsqlException(155, $"'{p}' is not a recognized datepart option."),
    };

    private static string DateName(string part, DateTime d) => Part(part) switch
    {
        "month" => d.ToString("MMMM", Inv), "weekday" => d.ToString("dddd", Inv), var p => DatePart(p, d).ToString(Inv),
    };

    private static DateTime EndOfMonth(DateTime d) => new DateTime(d.Year, d.Month, 1).AddMonths(1).AddDays(-1);

    private static long PatIndex(string pattern, string s)
    {
        // Only leading and trailing % are dropped, and the match is anchored at the start but not
        // at the end, so an inner % is a literal here, unlike SQL Server, where it is a wildcard.
        var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Trim('%')).Replace("_", ".").Replace("\\[", "[").Replace("\\]", "]");
        for (int i = 0; i < s.Length; i++)
            if (System.Text.RegularExpressions.Regex.IsMatch(s[i..], rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return i + 1;
        return 0;
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, string), System.Text.RegularExpressions.Regex> LikePatterns = new();

    private static bool Like(string pattern, string s, string escape) => LikePatterns.GetOrAdd((pattern, escape), k => new System.Text.RegularExpressions.Regex(LikeRegex(k.Item1, k.Item2),
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant)).IsMatch(s);

    private static string LikeRegex(string p, string escape)
    {
        static string Char(char c) => "\\u" + ((int)c).ToString("X4", Inv);
        var rx = new System.Text.StringBuilder("^");
        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            if (escape?.Length == 1 && c == escape[0] && i + 1 < p.Length) rx.Append(Char(p[++i]));
            else if (c == '%') rx.Append(".*");
            else if (c == '_') rx.Append('.');
            else if (c != '[') rx.Append(Char(c));
            else
            {
                // a class: its first ] closes it; one left open matches nothing
                int close = p.IndexOf(']', i + 1);
                if (close < 0) return "(?!)";
                var set = p[(i + 1)..close];
                bool not = set.StartsWith('^');
                if (not) set = set[1..];
                if (set.Length == 0) return "(?!)";
                rx.Append(not ? "[^" : "[");
                for (int k = 0; k < set.Length; k++) rx.Append(set[k] == '-' && k > 0 && k < set.Length - 1 ? "-" : Char(set[k]));
                rx.Append(']');
                i = close;
            }
        }
        return rx.Append("\\z").ToString();
    }

    private static string Format(object v, string f)
    {
        if (v == null) return null;
        if (v is string s && DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d)) return d.ToString(f, Inv);
        if (v is long l) return l.ToString(f, Inv);
        if (v is double db) return db.ToString(f, Inv);
        return System.Convert.ToString(v, Inv);
    }

    /// <summary>CAST/CONVERT to a T-SQL type; CONVERT's date styles 101-126 and 23 are honoured.</summary>
    private static object Convert(string type, object v, object style)
    {
        if (v == null) return null;
        var kind = Types.FromName(type)?.Kind ?? SqlKind.NVarChar;
        switch (kind)
        {
            case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt:
                // Text such as '1.5' is accepted and truncated here, unlike SQL Server, which
                // fails to convert it to an integer type.
                if (v is string si) { if (long.TryParse(si.Trim(), out var li)) return li; if (double.TryParse(si.Trim(), NumberStyles.Float, Inv, out var di)) return (long)di; throw new TsqlException(245, $"Conversion failed when converting the nvarchar value '{si}' to data type int."); }
                return v is double dd ? (long)Math.Truncate(dd) : System.Convert.ToInt64(v, Inv);
            case SqlKind.Bit:
                // Any text other than 1 or true gives 0 here, unlike SQL Server, which raises a
                // conversion error for text that is not a number, true or false.
                if (v is string sb) return sb == "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
                return System.Convert.ToDouble(v, Inv) != 0 ? 1L : 0L;
            case SqlKind.Float: case SqlKind.Decimal:
                var num = v is string sf ? double.Parse(sf.Trim(), NumberStyles.Float, Inv) : System.Convert.ToDouble(v, Inv);
                var scale = Types.FromName(type)?.Scale ?? 0;
                return kind == SqlKind.Decimal ? Math.Round(num, scale, MidpointRounding.AwayFromZero) : num;
            case SqlKind.DateTime: case SqlKind.DateTime2:
                return Date(v).ToString(Types.DateFormat, Inv);
            case SqlKind.Date:
                return Date(v).Date.ToString(Types.DateFormat, Inv);
            case SqlKind.Guid:
                return Guid.TryParse(System.Convert.ToString(v, Inv), out var g) ? g.ToString().ToUpperInvariant()
                    : throw new TsqlException(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
            case SqlKind.VarBinary:
                {
                    // styles 1 and 2 read the text as hexadecimal, with and without 0x
                    int st = style == null ? 0 : System.Convert.ToInt32(style, Inv);
                    var bytes = v is byte[] vb ? vb
                        : v is string hx && st is 1 or 2 ? System.Convert.FromHexString(st == 1 && hx.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hx[2..] : hx)
                        : System.Text.Encoding.Unicode.GetBytes(System.Convert.ToString(v, Inv));
                    // BINARY(n) is fixed length: padded with zeros or cut
                    var fixedLen = System.Text.RegularExpressions.Regex.Match(type, @"^binary\((\d+)\)$");
                    if (fixedLen.Success) Array.Resize(ref bytes, int.Parse(fixedLen.Groups[1].Value, Inv));
                    return bytes;
                }
            default:
                string text;
                if (v is string sv && style != null && DateTime.TryParse(sv, Inv, DateTimeStyles.None, out var dt) && sv.Length >= 10 && sv[4] == '-')
                    text = DateStyle(dt, System.Convert.ToInt32(style, Inv));
                // a date (kept as midnight) reads as yyyy-MM-dd
                else if (v is string sd && IsStoredDate(sd) && sd.EndsWith(" 00:00:00.000")) text = sd[..10];
                else text = v switch { double dv => dv.ToString("0.############", Inv), byte[] b => (style != null && System.Convert.ToInt32(style, Inv) == 2 ? "" : "0x") + System.Convert.ToHexString(b), _ => System.Convert.ToString(v, Inv) };
                var len = System.Text.RegularExpressions.Regex.Match(type, @"\((\d+)\)");
                if (len.Success && int.TryParse(len.Groups[1].Value, out var max) && text.Length > max) text = text[..max];
                return text;
        }
    }

    /// <summary>TRY_CAST/TRY_CONVERT: NULL where CAST/CONVERT would fail to convert.</summary>
    private static object TryConvert(string type, object v, object style)
    {
        try { return Convert(type, v, style); }
        catch (Exception e) when (e is TsqlException or FormatException or OverflowException) { return null; }
    }

    /// <summary>xml.value(path, type): the first node the XPath selects, converted to the type.</summary>
    private static object XmlValue(object xml, string path, string type)
    {
        if (xml == null) return null;
        using var reader = System.Xml.XmlReader.Create(new StringReader(System.Convert.ToString(xml, Inv)), new System.Xml.XmlReaderSettings { ConformanceLevel = System.Xml.ConformanceLevel.Fragment });
        var node = new System.Xml.XPath.XPathDocument(reader).CreateNavigator().SelectSingleNode(path);
        return node == null ? null : Convert(type, node.Value, null);
    }

    /// <summary>HASHBYTES: text is hashed as NVARCHAR (UTF-16), binary as it is.</summary>
    private static byte[] HashBytes(string algorithm, object v)
    {
        if (v == null) return null;
        var data = v as byte[] ?? System.Text.Encoding.Unicode.GetBytes(System.Convert.ToString(v, Inv));
        return algorithm?.ToUpperInvariant() switch
        {
            "MD5" => System.Security.Cryptography.MD5.HashData(data),
            "SHA" or "SHA1" => System.Security.Cryptography.SHA1.HashData(data),
            "SHA2_256" => System.Security.Cryptography.SHA256.HashData(data),
            "SHA2_512" => System.Security.Cryptography.SHA512.HashData(data),
            _ => throw new TsqlException(8116, $"Argument data type {algorithm} is invalid for argument 1 of hashbytes function."),
        };
    }

    private static string DateStyle(DateTime d, int style) => style switch
    {
        101 => d.ToString("MM/dd/yyyy", Inv), 103 => d.ToString("dd/MM/yyyy", Inv), 104 => d.ToString("dd.MM.yyyy", Inv),
        105 => d.ToString("dd-MM-yyyy", Inv), 106 => d.ToString("dd MMM yyyy", Inv), 108 => d.ToString("HH:mm:ss", Inv),
        110 => d.ToString("MM-dd-yyyy", Inv), 111 => d.ToString("yyyy/MM/dd", Inv), 112 => d.ToString("yyyyMMdd", Inv),
        114 => d.ToString("HH:mm:ss:fff", Inv), 120 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv), 121 => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
        126 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv), 23 => d.ToString("yyyy-MM-dd", Inv), 100 => d.ToString("MMM dd yyyy h:mmtt", Inv),
        _ => d.ToString(Types.DateFormat, Inv),
    };
}
