/*
 * Turns a native column type string into a SQL Server type string, chosen by source engine family.
 * Blank input becomes nvarchar(255), SQL Server types pass through trimmed, and enum or set lists
 * become nvarchar(255). Other types are split by Shape into a base name, parenthesised arguments,
 * trailing modifiers and an array suffix, then handed to a per-family mapper. Text Shape cannot
 * parse, and any unrecognised family, comes back trimmed. Each mapper falls back to the lowercased
 * base name with its original arguments.
 */
using System.Text.RegularExpressions;

namespace SQLPlanner.Modeling;

/// <summary>
/// Maps a source column's *native* type onto the canonical type language the target adapter
/// consumes (<c>int</c>, <c>nvarchar(255)</c>, <c>decimal(10,2)</c>, …).
/// </summary>
public static class TypeCanonicalizer
{
    /// <summary>
    /// For MySQL "INT(10) UNSIGNED", Shape yields pre "INT", args "10" and post "UNSIGNED". That
    /// makes baseT "int" and rest "unsigned", so FromMySql returns bigint.
    /// </summary>
    public static string ToCanonical(string nativeType, string sourceDialect)
    {
        if (string.IsNullOrWhiteSpace(nativeType)) return "nvarchar(255)";
        var family = DbEngineCatalog.FamilyOf(sourceDialect);

        if (family == "SqlServer") return nativeType.Trim();

        var t = nativeType.Trim();
        if (Regex.IsMatch(t, @"^(enum|set)\s*\(", RegexOptions.IgnoreCase)) return "nvarchar(255)";

        var m = Shape.Match(t);
        if (!m.Success) return t;

        var words = Collapse(m.Groups["pre"].Value).ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return t;
        // A second word joins the base only when the pair is listed in MultiWordBases. "double
        // precision" stays whole, while "timestamp with time zone" gives base "timestamp" and
        // leaves the rest as modifiers.
        var two = words.Length >= 2 && MultiWordBases.Contains(words[0] + " " + words[1]);
        var baseT = string.Join(" ", words.Take(two ? 2 : 1));
        var args = m.Groups["args"].Success ? m.Groups["args"].Value.Trim() : null;
        // rest collects the words after the base plus the post group, collapsed and lowercased, so
        // mappers can search it for unsigned or time zone. For "bigint unsigned zerofill" it is
        // "unsigned zerofill".
        var rest = Collapse(string.Join(" ", words.Skip(two ? 2 : 1)) + " " + m.Groups["post"].Value).ToLowerInvariant();

        // Only the PostgreSQL mapping uses this flag: "integer[]" or "_int4" becomes
        // nvarchar(max).
        var isArray = m.Groups["arr"].Success || baseT.StartsWith("_"); // Postgres records an array as base[] or _base

        return family switch
        {
            "MySql"      => FromMySql(baseT, args, rest),
            "PostgreSql" => isArray ? "nvarchar(max)" : FromPostgres(baseT, args, rest),
            "Oracle"     => FromOracle(baseT, args, rest),
            _            => t,
        };
    }

    /// <summary>
    /// args stops at the first closing parenthesis. post cannot contain '[', so a suffix such as []
    /// or [3][4] always lands in arr. Names starting with a digit or a quote fail to match.
    /// </summary>
    private static readonly Regex Shape = new(
        @"^\s*(?<pre>[A-Za-z_][A-Za-z0-9_\. ]*)\s*(\((?<args>[^)]*)\))?\s*(?<post>[^\[]*?)\s*(?<arr>(\[\s*\d*\s*\])+)?\s*$",
        RegexOptions.Compiled);

    // SqlServer itself is handled before any of this runs.
    private static readonly HashSet<string> MultiWordBases = new(StringComparer.OrdinalIgnoreCase)
    {
        "double precision", "character varying", "bit varying", "long raw", "interval day", "interval year",
        "national char", "national character", "char varying", "binary float", "binary double",
    };

    private static string Collapse(string s) => Regex.Replace((s ?? "").Trim(), @"\s+", " ");
    /// <summary>
    /// Len(null, "255") gives "(255)", while non-blank args are copied verbatim.
    /// </summary>
    private static string Len(string args, string fallback) => "(" + (string.IsNullOrWhiteSpace(args) ? fallback : args) + ")";
    /// <summary>
    /// Reads the leading integer of the first comma-separated argument. "10,2" gives 10, "100 char"
    /// gives 100, and "*" or "max" gives null so callers can default with ??.
    /// </summary>
    private static int? FirstInt(string args)
    {
        if (string.IsNullOrWhiteSpace(args)) return null;
        var first = args.Split(',')[0].Trim().Split(' ')[0];
        return int.TryParse(first, out var n) ? n : null;
    }

    // --- MySQL ------------------------------------------------------------------------------

    private static string FromMySql(string baseT, string args, string rest)
    {
        // SQL Server has no unsigned integers and its tinyint is 0 to 255, so an unsigned type
        // keeps or widens to a type holding its whole range. bigint unsigned reaches
        // 18446744073709551615, twenty digits, hence decimal(20,0).
        var unsigned = rest.Contains("unsigned");
        // Arms are tried in order, so signed tinyint(1) becomes bit before the general tinyint
        // arm. bit(8) becomes bigint. datetime(3) gives datetime2(3), and a missing or zero
        // precision gives datetime2(0).
        return baseT switch
        {
            "tinyint" when args == "1" && !unsigned => "bit",
            "tinyint"                               => unsigned ? "tinyint" : "smallint",
            "bool" or "boolean"                     => "bit",
            "bit"  when (FirstInt(args) ?? 1) > 1   => "bigint",
            "bit"                                   => "bit",
            "smallint"                              => unsigned ? "int" : "smallint",
            "mediumint"                             => "int",
            "int" or "integer"                      => unsigned ? "bigint" : "int",
            "bigint"                                => unsigned ? "decimal(20,0)" : "bigint",
            "serial"                                => "decimal(20,0)",

            "decimal" or "numeric" or "dec" or "fixed" => "decimal" + Len(args, "10,0"),
            "float"                                 => "real",
            "double" or "real" or "double precision" => "float",

            "char"                                  => "nchar" + Len(args, "1"),
            "varchar"                               => "nvarchar" + Len(args, "255"),
            "tinytext"                              => "nvarchar(255)",
            "text" or "json" or "mediumtext" or "longtext" => "nvarchar(max)",

            "date"                                  => "date",
            "time"                                  => "time",
            "datetime" or "timestamp"               => $"datetime2{("(" + (FirstInt(args) is > 0 and var fs ? fs.ToString() : "0") + ")")}",
            "year"                                  => "smallint",

            "binary"                                => "binary" + Len(args, "1"),
            "varbinary"                             => "varbinary" + Len(args, "255"),
            "tinyblob"                              => "varbinary(255)",
            "blob" or "longblob" or "mediumblob"    => "varbinary(max)",

            "uuid"                                  => "uniqueidentifier",
            "inet4"                                 => "nvarchar(15)",
            "inet6"                                 => "nvarchar(45)",
            "polygon" or "geometry" or "point" or "linestring"
                            or "multipoint" or "multilinestring"
                            or "multipolygon" or "geometrycollection" => "geometry",

            _ => baseT + (args != null ? "(" + args + ")" : ""),
        };
    }

    // --- PostgreSQL -------------------------------------------------------------------------

    private static string FromPostgres(string baseT, string args, string rest)
    {
        // "timestamp(3) with time zone" becomes datetimeoffset(3); timestamptz always does, with
        // precision defaulting to 6.
        var withZone = rest.Contains("with time zone") && !rest.Contains("without");
        // varchar without a length becomes nvarchar(max), and numeric without precision becomes
        // decimal(38,10). bit or bit(1) stays bit, but bit(8) and every varbit give varbinary(64).
        return baseT switch
        {
            "boolean" or "bool"                     => "bit",
            "smallint" or "int2" or "smallserial" or "serial2" => "smallint",
            "integer" or "int" or "int4" or "serial" or "serial4" => "int",
            "bigint" or "int8" or "bigserial" or "serial8"    => "bigint",
            "numeric" or "decimal"                            => "decimal" + Len(args, "38,10"),
            "real" or "float4"                                => "real",
            "double precision" or "float8" or "float"         => "float",

            "character" or "bpchar" or "char"       => "nchar" + Len(args, "1"),
            "character varying" or "varchar"        => args != null ? $"nvarchar({args})" : "nvarchar(max)",
            "text" or "citext" or "json" or "jsonb" => "nvarchar(max)",

            "date"                                  => "date",
            "time" or "timetz"                      => "time",
            "timestamp" or "timestamptz"            => $"{(withZone || baseT == "timestamptz" ? "datetimeoffset" : "datetime2")}({(FirstInt(args) ?? 6)})",
            "interval"                              => "nvarchar(64)",

            "bytea"                                 => "varbinary(max)",
            "money"                                 => "money",
            "uuid"                                  => "uniqueidentifier",
            "xml"                                   => "xml",
            "cidr" or "inet"                        => "nvarchar(45)",
            "macaddr"                               => "nvarchar(23)",
            "macaddr8"                              => "nvarchar(23)",

            "point" or "line" or "lseg" or "box" or "path" or "polygon" or "circle" => "geometry",

            "bit" or "bit varying" or "varbit"
                        => FirstInt(args) is > 1 ? "varbinary(64)" : (baseT == "bit" ? "bit" : "varbinary(64)"),

            _ => baseT + (args != null ? "(" + args + ")" : ""),
        };
    }

    // --- Oracle -----------------------------------------------------------------------------

    private static string FromOracle(string baseT, string args, string rest)
    {
        // Oracle has no native integer or bool; they arrive as NUMBER(38) / NUMBER(p,0) / NUMBER(1).
        if (baseT is "number" or "integer" or "int" or "smallint")
        {
            if (baseT is "integer" or "int") return "decimal(38,0)";
            if (baseT is "smallint") return "decimal(38,0)"; // NUMBER(38) forwards unconstrained
            // NUMBER with no precision, or with * as precision, gets decimal(38,10).
            if (string.IsNullOrWhiteSpace(args) || args.Trim() == "*") return "decimal(38,10)";

            // A positive scale keeps the precision text and scale, so NUMBER(10,2) gives
            // decimal(10,2). A zero or negative scale falls through to sizing by precision, so
            // NUMBER(5,0) becomes int.
            var parts = args.Split(',');
            if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out var scale) && scale > 0)
                return $"decimal({parts[0].Trim()},{scale})";

            // Arguments without a leading integer count as precision 10. NUMBER(1) gives bit,
            // NUMBER(4) smallint, NUMBER(12) bigint, NUMBER(40) decimal(38,0).
            var precision = FirstInt(args) ?? 10;
            // Each bound is the most digits the target type always holds: int holds any 9-digit
            // value and bigint any 18-digit one. A precision of 0 lands in the smallint arm.
            return precision switch
            {
                1        => "bit",
                <= 4     => "smallint",
                <= 9     => "int",
                <= 18    => "bigint",
                _        => $"decimal({Math.Min(precision, 38)},0)",
            };
        }

        // p keeps only the leading integer, so VARCHAR2(100 CHAR) gives nvarchar(100) and RAW(16)
        // gives uniqueidentifier. Non-numeric arguments fall back to each default length.
        var p = FirstInt(args)?.ToString();
        // "interval day(0) to second(3)" has base "interval day", args "0" and rest "to
        // second(3)", giving time(3). Without a second precision it gives time(6), and a nonzero
        // day precision gives nvarchar(64).
        return baseT switch
        {
            "char" or "nchar"                       => "nchar" + Len(p, "1"),
            "varchar" or "varchar2" or "nvarchar2"  => "nvarchar" + Len(p, "255"),
            "long" or "clob" or "nclob"             => "nvarchar(max)",
            "date"                                  => "datetime", // Oracle DATE carries a time
            "timestamp"                             => rest.Contains("time zone")
                                                         ? $"datetimeoffset({(FirstInt(args) ?? 6)})"
                                                         : $"datetime2({(FirstInt(args) ?? 6)})",
            "blob" or "bfile" or "long raw"         => "varbinary(max)",
            "raw"                                   => p == "16" ? "uniqueidentifier" : "varbinary" + Len(p, "255"),

            "urowid" or "rowid"                     => "nvarchar(18)",
            "xmltype"                               => "xml",

            "binary_float"                          => "real",
            "binary_double" or "float"              => "float",

            "interval year"                         => "nvarchar(64)",
            "interval day" => FirstInt(args) == 0
                ? $"time({(Regex.Match(rest, @"second\s*\(\s*(\d)\s*\)") is { Success: true } s ? s.Groups[1].Value : "6")})"
                : "nvarchar(64)",

            _ => baseT + (args != null ? "(" + args + ")" : ""),
        };
    }
}
