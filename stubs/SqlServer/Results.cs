// Stand-in for SQL Server: what a batch sends back, before it is encoded as TDS tokens.
namespace SqlServerStandIn;

/// <summary>
/// Holds what a batch sends back (result sets, row counts, messages and return values), and maps
/// values between T-SQL type names, SQLite storage values and the values encoded for each column
/// kind.
/// </summary>
public enum SqlKind { TinyInt, SmallInt, Int, BigInt, Bit, Float, Decimal, DateTime, DateTime2, Date, Guid, NVarChar, VarBinary }

public sealed class Column
{
    public string Name;
    public SqlKind Kind;
    public byte Scale;
}

public abstract class Output { }
public sealed class ResultSetOutput : Output { public List<Column> Columns = new(); public List<object[]> Rows = new(); }
public sealed class CountOutput : Output { public long Rows; public bool HasCount; public bool Select; }
public sealed class MessageOutput : Output { public bool Error; public int Number; public byte Severity; public string Text; public string Proc; }
public sealed class ReturnStatusOutput : Output { public int Value; }
public sealed class ReturnValueOutput : Output { public int Ordinal; public string Name; public SqlKind Kind; public byte Scale; public object Value; }

/// <summary>Maps T-SQL type names to the kinds the stand-in sends, and converts values to them.</summary>
public static class Types
{
    public static (SqlKind Kind, byte Scale)? FromName(string type)
    {
        if (string.IsNullOrWhiteSpace(type)) return null;
        var t = type.Trim().ToUpperInvariant();
        int paren = t.IndexOf('(');
        string baseName = (paren >= 0 ? t[..paren] : t).Trim();
        byte scale = 0;
        if (paren >= 0)
        {
            var args = t[(paren + 1)..].TrimEnd(')').Split(',');
            if (args.Length > 1) byte.TryParse(args[1].Trim(), out scale);
        }
        // Several types collapse onto fewer kinds than SQL Server sends. TIME, XML, SQL_VARIANT
        // and the non-Unicode character types go out as NVarChar. MONEY and SMALLMONEY go out as
        // Decimal with scale 4, and DATETIMEOFFSET as DateTime2. Names that are not T-SQL types,
        // such as BOOLEAN, DOUBLE and BLOB, are accepted too.
        return baseName switch
        {
            "INT" or "INTEGER" => (SqlKind.Int, 0),
            "BIGINT" => (SqlKind.BigInt, 0),
            "SMALLINT" => (SqlKind.SmallInt, 0),
            "TINYINT" => (SqlKind.TinyInt, 0),
            "BIT" or "BOOLEAN" => (SqlKind.Bit, 0),
            "FLOAT" or "REAL" or "DOUBLE" => (SqlKind.Float, 0),
            "DECIMAL" or "NUMERIC" => (SqlKind.Decimal, scale),
            "MONEY" or "SMALLMONEY" => (SqlKind.Decimal, (byte)4),
            "DATETIME" or "SMALLDATETIME" => (SqlKind.DateTime, 0),
            "DATETIME2" or "DATETIMEOFFSET" => (SqlKind.DateTime2, 0),
            "DATE" => (SqlKind.Date, 0),
            "UNIQUEIDENTIFIER" => (SqlKind.Guid, 0),
            "VARBINARY" or "BINARY" or "IMAGE" or "BLOB" or "ROWVERSION" or "TIMESTAMP" => (SqlKind.VarBinary, 0),
            "NVARCHAR" or "VARCHAR" or "CHAR" or "NCHAR" or "TEXT" or "NTEXT" or "XML" or "SYSNAME" or "TIME" or "SQL_VARIANT" => (SqlKind.NVarChar, 0),
            _ => null,
        };
    }

    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>A value as SQLite stores it (long, double, string, byte[] or null).</summary>
    public static object ToStore(object v, SqlKind? kind = null)
    {
        switch (v)
        {
            case null: case DBNull: return null;
            case bool b: return b ? 1L : 0L;
            case byte or short or int or long or sbyte or ushort or uint: return Convert.ToInt64(v);
            case ulong u: return (long)u;
            case float or double: return Convert.ToDouble(v);
            case decimal d: return kind == SqlKind.Decimal || kind == null ? (object)(double)d : Convert.ToDouble(d);
            case DateTime dt: return dt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            // The offset is dropped, so a DATETIMEOFFSET value is stored as its clock time only,
            // unlike SQL Server, which keeps the offset.
            case DateTimeOffset dto: return dto.DateTime.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            case Guid g: return g.ToString().ToUpperInvariant();
            case TimeSpan ts: return ts.ToString();
            case byte[]: return v;
            case string s when kind is SqlKind.Int or SqlKind.BigInt or SqlKind.SmallInt or SqlKind.TinyInt or SqlKind.Bit:
                return long.TryParse(s.Trim(), out var l) ? l : s;
            case string s when kind == SqlKind.Guid && Guid.TryParse(s, out var gs): return gs.ToString().ToUpperInvariant();
            case string s when kind is SqlKind.Float or SqlKind.Decimal:
                return double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dd) ? dd : s;
            default: return v is string ? v : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A stored value as the CLR value of the column kind (for encoding).</summary>
    public static object FromStore(object v, SqlKind kind)
    {
        if (v == null || v is DBNull) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            switch (kind)
            {
                case SqlKind.TinyInt: case SqlKind.SmallInt: case SqlKind.Int: case SqlKind.BigInt:
                    return v is string s0 ? (long)double.Parse(s0, inv) : Convert.ToInt64(v, inv);
                case SqlKind.Bit:
                    return v is string sb ? (sb == "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToInt64(v, inv) != 0;
                case SqlKind.Float: return Convert.ToDouble(v, inv);
                case SqlKind.Decimal: return Convert.ToDecimal(v, inv);
                case SqlKind.DateTime: case SqlKind.DateTime2: case SqlKind.Date:
                    return v is string sd ? DateTime.Parse(sd, inv) : new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, inv));
                case SqlKind.Guid: return v is byte[] gb && gb.Length == 16 ? new Guid(gb) : Guid.Parse(Convert.ToString(v, inv));
                case SqlKind.VarBinary: return v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, inv));
                default:
                    return v switch { byte[] b => BitConverter.ToString(b), double d => d.ToString("R", inv), _ => Convert.ToString(v, inv) };
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new TsqlException(245, $"Conversion failed when converting the value '{v}' to data type {kind.ToString().ToLowerInvariant()}.");
        }
    }

    /// <summary>The kind for a computed column, from its values.</summary>
    public static SqlKind Infer(IEnumerable<object> values)
    {
        SqlKind? kind = null;
        foreach (var v in values)
        {
            var k = v switch
            {
                long l => l is >= int.MinValue and <= int.MaxValue ? SqlKind.Int : SqlKind.BigInt,
                double => SqlKind.Float,
                byte[] => SqlKind.VarBinary,
                null => (SqlKind?)null,
                _ => SqlKind.NVarChar,
            };
            if (k == null) continue;
            if (kind == null) kind = k;
            else if (kind != k) kind = (kind, k) switch
            {
                (SqlKind.Int, SqlKind.BigInt) or (SqlKind.BigInt, SqlKind.Int) => SqlKind.BigInt,
                (SqlKind.Int or SqlKind.BigInt, SqlKind.Float) or (SqlKind.Float, SqlKind.Int or SqlKind.BigInt) => SqlKind.Float,
                _ => SqlKind.NVarChar,
            };
        }
        return kind ?? SqlKind.NVarChar;
    }
}
