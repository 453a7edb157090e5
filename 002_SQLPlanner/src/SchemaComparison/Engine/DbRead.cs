using System;
using System.Data.Common;

namespace SchemaComparison.Engine
{
    /// <summary>
    /// Null-safe column readers: a DBNull value yields null, 0 or false instead of a
    /// cast exception.
    /// </summary>
    internal static class DbRead
    {
        public static string Str(DbDataReader r, string col)
        {
            // A missing column still throws from GetOrdinal. Only DBNull is softened.
            int ordinal = r.GetOrdinal(col);
            return r.IsDBNull(ordinal) ? null : Convert.ToString(r.GetValue(ordinal));
        }

        public static int Int(DbDataReader r, string col)
        {
            int ordinal = r.GetOrdinal(col);
            // Convert.ToInt32 throws OverflowException for values outside the int range.
            return r.IsDBNull(ordinal) ? 0 : Convert.ToInt32(r.GetValue(ordinal));
        }

        public static long Long(DbDataReader r, string col)
        {
            int ordinal = r.GetOrdinal(col);
            return r.IsDBNull(ordinal) ? 0L : Convert.ToInt64(r.GetValue(ordinal));
        }

        public static bool Bool(DbDataReader r, string col)
        {
            int ordinal = r.GetOrdinal(col);
            if (r.IsDBNull(ordinal)) return false;
            object v = r.GetValue(ordinal);
            // A native bool is returned as is. Everything else goes through its string form.
            if (v is bool) return (bool)v;
            // Npgsql boolean, SQLite integer, Oracle NUMBER(1), and SQL Server BIT all
            // surface differently - accept any of the common true-ish spellings.
            string s = Convert.ToString(v);
            // Case is ignored for "Y", "YES" and "true". "N", "no", "false" and empty text fall
            // through to the numeric check and give false.
            if (s == "1" || string.Equals(s, "Y", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s, "YES", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            long n;
            // Any other non-zero integer text counts as true. For example "2" and "-1" both give
            // true.
            return long.TryParse(s, out n) && n != 0;
        }

        /// <summary>Escapes single quotes for embedding a value inside a SQL string
        /// literal built by concatenation.</summary>
        public static string Lit(string s)
        {
            // Null becomes empty. Only quotes are doubled. The caller must supply the surrounding
            // quotes.
            return (s ?? "").Replace("'", "''");
        }
    }
}
