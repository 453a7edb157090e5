/*
 * Stores a report's parameter definitions in the control database and, at run time, turns a report
 * query into a parameterised one. List, Save and Delete read and write dbo.sqlp_bi_Parameters
 * rows. Lookup runs a parameter's own lookup query on its connection to fill a dropdown. Bind is
 * the run-time path: UsedParamNames finds the @names outside strings and comments, each name is
 * matched against the dashboard's definitions from List, the supplied text or the default is
 * converted through SplitMulti and Coerce, and multi-value names are expanded in the SQL. Finding
 * and rewriting both go through the one tokenizer, Scan, so they always agree on what counts as a
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace DatabaseManager.Bi
{
    /// <summary>
    /// Parameter storage plus the @name -> real-DB-parameter binding used when running a report.
    /// </summary>
    public static class sqlp_bi_ParamStore
    {
        // What a dropdown FILTERS hands to a parameter that allows more than one value.
        // Chr(1) can never legally appear in a SQL string, and it cannot appear in a value either
        // -- an item with a control character in it has been rejected at save time.
        public const char MULTI_SEP = '\x01';
        /// <summary>
        /// Column list for the SELECT in List. Its order does not matter, because List reads every
        /// column by name.
        /// </summary>
        private const string COLS = "ParamId,DashboardId,ParamName,DataType,DefaultValue,Label,SqlQueryForLookup,LookupConnectionId,IsRequired,AllowMultiple,SortOrder";

        // Same control database as the rest, not the report's own data source.
        private static string Cs
        {
            get
            {
                // The connection string is read on every access, not cached. A missing entry fails
                // with a named error instead of a null reference further on.
                var c = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (c == null) throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found.");
                return c.ConnectionString;
            }
        }

        /// <summary>
        /// Returns a connection that is already open. The caller owns it and disposes it through
        /// its using block.
        /// </summary>
        private static SqlConnection Open()
        {
            var cn = new SqlConnection(Cs);
            cn.Open();
            return cn;
        }

        /// <summary>
        /// Maps both null and DBNull to null, so optional columns come back as null strings and
        /// never as the text of DBNull.
        /// </summary>
        private static string Str(object v) { return v == null || v == DBNull.Value ? null : v.ToString(); }

        // ---------------------------------------------------------------- CRUD
        public static List<sqlp_bi_Parameter> List(int dashboardId)
        {
            var res = new List<sqlp_bi_Parameter>();
            // Save refuses a DashboardId of 0, so no row can belong to it. An empty list is
            // returned without a database round trip.
            if (dashboardId == 0) return res;
            using (var cn = Open()) using (var cmd = cn.CreateCommand())
            {
                // ParamId breaks SortOrder ties, so parameters with equal SortOrder still come
                // back in a stable order.
                cmd.CommandText = "SELECT " + COLS + " FROM dbo.sqlp_bi_Parameters WHERE DashboardId=@d ORDER BY SortOrder, ParamId";
                cmd.Parameters.Add(new SqlParameter("@d", SqlDbType.Int) { Value = dashboardId });
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // NULL bit and int columns read as false and 0 instead of reaching
                        // Convert, which would throw on DBNull.
                        var p = new sqlp_bi_Parameter
                        {
                            ParamId = Convert.ToInt64(rd["ParamId"]),
                            DashboardId = Convert.ToInt32(rd["DashboardId"]),
                            ParamName = Str(rd["ParamName"]),
                            DataType = Str(rd["DataType"]),
                            DefaultValue = Str(rd["DefaultValue"]),
                            Label = Str(rd["Label"]),
                            SqlQueryForLookup = Str(rd["SqlQueryForLookup"]),
                            IsRequired = rd["IsRequired"] != DBNull.Value && Convert.ToBoolean(rd["IsRequired"]),
                            AllowMultiple = rd["AllowMultiple"] != DBNull.Value && Convert.ToBoolean(rd["AllowMultiple"]),
                            SortOrder = rd["SortOrder"] == DBNull.Value ? 0 : Convert.ToInt32(rd["SortOrder"])
                        };
                        // LookupConnectionId is nullable. It is set only when the column has a
                        // value and otherwise keeps the property's default.
                        if (rd["LookupConnectionId"] != DBNull.Value)
                            p.LookupConnectionId = Convert.ToInt64(rd["LookupConnectionId"]);
                        res.Add(p);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Inserts when ParamId is 0 and updates otherwise. Either batch ends with a SELECT of the
        /// row's id, which ExecuteScalar returns, so callers always get the id back. An update
        /// keeps the row on its existing dashboard.
        /// </summary>
        public static long Save(sqlp_bi_Parameter p)
        {
            if (p.DashboardId == 0)
                throw new Exception("Save the report first, then add parameters to it.");
            if (string.IsNullOrWhiteSpace(p.ParamName))
                throw new Exception("Parameter name is required.");
            // A name that passes this test is always one that Scan reads as a single whole @token:
            // a letter or underscore first, then letters, digits or underscores. Example:
            // "Centre_2" passes, while "2Centre" and "Centre-X" are rejected.
            if (!Regex.IsMatch(p.ParamName, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new Exception("Parameter name must start with a letter and contain only letters, digits or underscore.");

            using (var cn = Open()) using (var cmd = cn.CreateCommand())
            {
                if (p.ParamId == 0)
                {
                    // SCOPE_IDENTITY returns the identity created by this INSERT in this scope. It
                    // is cast to BIGINT to match ParamId.
                    cmd.CommandText =
"INSERT INTO dbo.sqlp_bi_Parameters(DashboardId,ParamName,DataType,DefaultValue,Label,SqlQueryForLookup,LookupConnectionId,IsRequired,AllowMultiple,SortOrder) " +
"VALUES(@d,@n,@t,@def,@lab,@lk,@lkc,@req,@multi,@sort); SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
                }
                else
                {
                    cmd.CommandText =
"UPDATE dbo.sqlp_bi_Parameters SET ParamName=@n,DataType=@t,DefaultValue=@def,Label=@lab,SqlQueryForLookup=@lk,LookupConnectionId=@lkc," +
"IsRequired=@req,AllowMultiple=@multi,SortOrder=@sort WHERE ParamId=@id; SELECT CAST(@id AS BIGINT);";
                    // Only the UPDATE text refers to @id, so the parameter is added on that path
                    // alone.
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.BigInt) { Value = p.ParamId });
                }
                cmd.Parameters.Add(new SqlParameter("@d", SqlDbType.Int) { Value = p.DashboardId });
                cmd.Parameters.Add(new SqlParameter("@n", SqlDbType.NVarChar, 100) { Value = p.ParamName.Trim() });
                // A missing data type is stored as "string", which Coerce passes through
                // unconverted.
                cmd.Parameters.Add(new SqlParameter("@t", SqlDbType.NVarChar, 30) { Value = string.IsNullOrEmpty(p.DataType) ? "string" : p.DataType });
                // Null optional fields are sent as DBNull.Value, so the column is written as SQL
                // NULL.
                cmd.Parameters.Add(new SqlParameter("@def", SqlDbType.NVarChar, 1000) { Value = (object)p.DefaultValue ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@lab", SqlDbType.NVarChar, 200) { Value = (object)p.Label ?? DBNull.Value });
                // Size -1 maps to NVARCHAR(MAX), so a long lookup query is not cut short.
                cmd.Parameters.Add(new SqlParameter("@lk", SqlDbType.NVarChar, -1) { Value = (object)p.SqlQueryForLookup ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@lkc", SqlDbType.BigInt) { Value = (object)p.LookupConnectionId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@req", SqlDbType.Bit) { Value = p.IsRequired });
                cmd.Parameters.Add(new SqlParameter("@multi", SqlDbType.Bit) { Value = p.AllowMultiple });
                cmd.Parameters.Add(new SqlParameter("@sort", SqlDbType.Int) { Value = p.SortOrder });
                try { return Convert.ToInt64(cmd.ExecuteScalar()); }
                catch (SqlException ex)
                {
                    // These two SQL Server error numbers are turned into a duplicate-name message
                    // for this report. Any other SqlException is rethrown unchanged with its
                    // original stack trace.
                    if (ex.Number == 2627 || ex.Number == 2601)
                        throw new Exception("This report already has a parameter named '" + p.ParamName + "'.");
                    throw;
                }
            }
        }

        public static void Delete(long paramId)
        {
            using (var cn = Open()) using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM dbo.sqlp_bi_Parameters WHERE ParamId=@id";
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.BigInt) { Value = paramId });
                // An id with no matching row deletes nothing and raises no error.
                cmd.ExecuteNonQuery();
            }
        }

        // Cascading filters: a parameter can be fed by a query against a connection, so one
        // report's @Centre offers that report's own centres and the next report's offers its own.
        public static List<sqlp_bi_LookupItem> Lookup(long connectionId, string sql)
        {
            var res = new List<sqlp_bi_LookupItem>();
            // No connection or no query means the parameter has no dropdown, so an empty list
            // comes back without any query being run.
            if (connectionId == 0 || string.IsNullOrWhiteSpace(sql)) return res;

            var conn = sqlp_bi_ConnectionStore.Get(connectionId, true);
            // A LookupConnectionId that points at a deleted connection is reported as an error
            // rather than as an empty list.
            if (conn == null) throw new Exception("The lookup connection no longer exists.");

            // Executed directly against the engine with a fixed row cap.
            var dt = sqlp_bi_Engine.Execute(conn, sql, (IDictionary<string, object>)null, 5000);
            foreach (DataRow r in dt.Rows)
            {
                // The first column is the value the parameter will receive. NULL becomes an empty
                // string.
                var value = r[0] == null || r[0] == DBNull.Value ? "" : r[0].ToString();
                // The second column, when present and not NULL, is the display label; otherwise
                // the value doubles as its label. Example: the row ("C01", "North") gives Value
                // C01 and Label North, and a one-column row "C01" gives C01 for both.
                var label = dt.Columns.Count > 1 && r[1] != DBNull.Value ? Convert.ToString(r[1]) : value;
                res.Add(new sqlp_bi_LookupItem { Value = value, Label = label });
            }
            return res;
        }

        /// <summary>Every parameter NAME a query mentions, ignoring strings and comments.</summary>
        public static HashSet<string> UsedParamNames(string sql)
        {
            // Case-insensitive, like the lookup in Bind, so @centre and @Centre count as one
            // parameter.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Token-aware on purpose. A raw regex would also pick up:
            //   - email addresses        ...FROM log WHERE mail = 'a@b.com'
            //   - @@ERROR / @@ROWCOUNT   system functions
            //   - a "-- n@a" style comment or a string literal like 'rate@x'
            // and would then demand that a parameter which does not exist be bound.
            Scan(sql, (name, s, e) => { set.Add(name); return null; });

            // A local variable is not a report parameter, so subtract anything the query
            // declares for itself.
            foreach (var local in DeclaredLocals(sql))
                set.Remove(local);
            // Names are held without their @ prefix.
            return set;
        }

        /// <summary>Names the SQL declares for itself, so they can never be mistaken for report parameters.</summary>
        public static HashSet<string> DeclaredLocals(string sql)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Two passes over the raw text. The first takes each DECLARE statement up to a
            // semicolon or line break and collects every @name that is followed by a type word, so
            // "DECLARE @a INT = 1, @b INT = 2" yields a and b. The second takes every "SET @name
            // =" assignment.
            if (string.IsNullOrEmpty(sql)) return set;

            // DECLARE @a INT = 1, @b INT = 2;   captures every @name on the DECLARE line
            foreach (Match stmt in Regex.Matches(sql, @"\bDECLARE\b[^;\r\n]*", RegexOptions.IgnoreCase))
                foreach (Match v in Regex.Matches(stmt.Value, @"(?:\bDECLARE\s+|,\s*)@([A-Za-z_][A-Za-z0-9_]*)(?=\s+[A-Za-z])", RegexOptions.IgnoreCase))
                    set.Add(v.Groups[1].Value);

            // SET @a = ... assigns a local; on a variable that was never declared, that assignment IS
            // the declaration.
            foreach (Match a in Regex.Matches(sql, @"\bSET\s+@([A-Za-z_][A-Za-z0-9_]*)\s*=", RegexOptions.IgnoreCase))
                set.Add(a.Groups[1].Value);

            return set;
        }

        /// <summary>
        /// Walks T-SQL skipping '...' strings, "..." identifiers, [x] identifiers, --  and  /* */
        /// comments, and hands every @token to onToken. Anything onToken returns non-null for is
        /// SPLICED BACK IN in place of the token. Returns the rebuilt text (only meaningful
        /// when the callback returned a non-null somewhere).
        /// </summary>
        private static string Scan(string sql, Func<string, int, int, string> onToken)
        {
            // Null or empty text is returned as is, so UsedParamNames ends up with an empty set.
            if (string.IsNullOrEmpty(sql)) return sql;
            // Every skipped span and every token is copied into b. When the callback returns null
            // throughout, the result is identical to the input.
            var b = new System.Text.StringBuilder(sql.Length + 64);
            int i = 0, n = sql.Length;

            while (i < n)
            {
                char c = sql[i];
                char n2 = i + 1 < n ? sql[i + 1] : '\0';

                // 'string' literal   (a doubled quote is an escaped quote and stays inside)
                if (c == '\'')
                {
                    int j = i + 1;
                    while (j < n)
                    {
                        // Two quotes in a row are an escaped quote, so both are skipped and the
                        // scan stays inside the literal. Example: 'it''s @x' is copied whole, and
                        // @x never reaches onToken.
                        if (sql[j] == '\'' && j + 1 < n && sql[j + 1] == '\'') { j += 2; continue; }
                        if (sql[j] == '\'') { j++; break; }
                        j++;
                    }
                    // A literal with no closing quote runs to the end of the text. Math.Min keeps
                    // the copied length inside the string.
                    b.Append(sql, i, Math.Min(j, n) - i);
                    i = j;
                    continue;
                }
                // "identifier"
                if (c == '"')
                {
                    int j = i + 1;
                    while (j < n && sql[j] != '"') j++;
                    // The scan steps past the closing quote only if one was found. Otherwise the
                    // identifier takes the rest of the text.
                    if (j < n) j++;
                    b.Append(sql, i, Math.Min(j, n) - i);
                    i = j;
                    continue;
                }
                // [identifier]
                if (c == '[')
                {
                    // Everything up to the first ] is taken as the bracketed name, so [a@b]
                    // produces no token.
                    int j = sql.IndexOf(']', i + 1);
                    j = j < 0 ? n : j + 1;
                    b.Append(sql, i, j - i);
                    i = j;
                    continue;
                }
                // -- line comment
                if (c == '-' && n2 == '-')
                {
                    // A line comment runs through its newline, which is copied with it. With no
                    // newline, it runs to the end.
                    int j = sql.IndexOf('\n', i);
                    j = j < 0 ? n : j + 1;
                    b.Append(sql, i, j - i);
                    i = j;
                    continue;
                }
                // /* block comment */
                if (c == '/' && n2 == '*')
                {
                    int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    j = j < 0 ? n : j + 2;
                    b.Append(sql, i, j - i);
                    i = j;
                    continue;
                }

                if (c == '@')
                {
                    // @@ERROR, @@ROWCOUNT, @@SPID: a system function. Must NOT be treated as a parameter.
                    if (n2 == '@')
                    {
                        // The whole @@name is copied as text and is never passed to onToken.
                        int k = i + 2;
                        while (k < n && (char.IsLetterOrDigit(sql[k]) || sql[k] == '_')) k++;
                        b.Append(sql, i, k - i);
                        i = k;
                        continue;
                    }
                    // A single @ starts a token only when a letter or underscore follows it. An @
                    // before a digit, a space or the end of the text falls through and is copied
                    // as an ordinary character.
                    if (i + 1 < n && char.IsLetter(n2) || (i + 1 < n && n2 == '_'))
                    {
                        int j = i + 1;
                        while (j < n && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
                        // name excludes the @. The s and e handed on are the index of the @ and
                        // one past the token's last character.
                        var name = sql.Substring(i + 1, j - (i + 1));
                        // not "@@" because we are inside the @ branch: next char is a letter
                        string rep = onToken(name, i, j);
                        // A null reply keeps the original @name text. A non-null reply replaces
                        // the @ and the name together.
                        b.Append(rep != null ? rep : sql.Substring(i, j - i));
                        i = j;
                        continue;
                    }
                }

                // Any other character is copied unchanged.
                b.Append(c);
                i++;
            }

            return b.ToString();
        }

        /// <summary>
        /// Turns the query into a parameterised query and fills Parameters.
        ///  -- 'string' literals and comments are left strictly alone: "where note = 'use @Centre'" stays text.
        ///  -- A parameter name may be repeated ("filters like if @Centre is blank"); every repeat binds to the SAME DB parameter.
        ///  -- @@ERROR / @@ROWCOUNT are system functions, never treated as parameters.
        /// </summary>
        public static sqlp_bi_BoundQuery Bind(int dashboardId, string sql, IDictionary<string, string> raw)
        {
            // The result starts as a pass-through, so every early return hands back the original
            // SQL with an empty parameter set.
            var res = new sqlp_bi_BoundQuery { Sql = sql, Parameters = new Dictionary<string, object>() };
            if (string.IsNullOrWhiteSpace(sql)) return res;

            var used = UsedParamNames(sql);
            if (used.Count == 0) return res;           // no parameters: the SQL text is untouched

            // Resolve the name set against this dashboard's PARAMETER DEFINITIONS. An
            // unrecognised @name fails loudly instead of silently comparing to nothing.
            var defs = List(dashboardId);
            var byName = new Dictionary<string, sqlp_bi_Parameter>(StringComparer.OrdinalIgnoreCase);
            // Only definitions the query actually uses are kept, so unused parameters never reach
            // Parameters.
            foreach (var d in defs) if (used.Contains(d.ParamName)) byName[d.ParamName] = d;

            // This check runs before any value is converted, so an undefined name is reported even
            // when every value is valid.
            foreach (var u in used)
                if (!byName.ContainsKey(u))
                    throw new Exception("The query uses @" + u + ", but no parameter with that name is defined on this report.");

            // Parameter NAME -> the SQL to write in its place, for multi-value parameters:
            // "@name_0,@name_1,..." so "WHERE CentreCode IN (@CentreCode)" becomes a real IN list.
            var expansions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var outp = res.Parameters;

            foreach (var kv in byName)
            {
                var d = kv.Value;

                // supplied value wins, then the definition's default
                string supplied = null;
                // Linear, case-insensitive search of raw, so the caller's key casing need not
                // match the definition.
                if (raw != null)
                    foreach (var rk in raw) if (string.Equals(rk.Key, d.ParamName, StringComparison.OrdinalIgnoreCase)) { supplied = rk.Value; break; }
                // An empty supplied value counts as absent and falls back to the default. With no
                // default it stays null or empty.
                if (string.IsNullOrEmpty(supplied)) supplied = d.DefaultValue;

                if (d.AllowMultiple)
                {
                    // Returns an empty list for null, empty, or items that are all blank.
                    var texts = SplitMulti(supplied);
                    if (texts.Count == 0)
                    {
                        if (d.IsRequired)
                            throw new Exception("Select at least one value for '" + (d.Label ?? d.ParamName) + "'.");
                        // A multi-parameter needs at least one placeholder to expand into, otherwise
                        // the SQL is left holding "@name", which references a parameter that was not added.
                        // Bind it to NULL instead: "IN (NULL)" matches nothing, which is the right
                        // answer for an optional filter with nothing selected.
                        var nullName = d.ParamName + "_0";
                        // Example: CentreCode with nothing selected binds CentreCode_0 to NULL,
                        // and the SQL gets @CentreCode_0.
                        outp[nullName] = DBNull.Value;
                        expansions[d.ParamName] = "@" + nullName;
                    }
                    else
                    {
                        var refs = new List<string>(texts.Count);
                        // Example: CentreCode supplied as "N" MULTI_SEP "S" gives CentreCode_0 = N
                        // and CentreCode_1 = S, and @CentreCode in the SQL is replaced by
                        // "@CentreCode_0,@CentreCode_1".
                        for (int k = 0; k < texts.Count; k++)
                        {
                            var pn = d.ParamName + "_" + k;
                            // Each item is converted on its own, so one bad item fails the whole
                            // bind with Coerce's message.
                            outp[pn] = Coerce(texts[k], d.DataType, d);
                            refs.Add("@" + pn);
                        }
                        expansions[d.ParamName] = string.Join(",", refs.ToArray());
                    }
                }
                else
                {
                    // Required means non-empty after the default has been applied, so a required
                    // parameter that has a default never fails here.
                    if (d.IsRequired && string.IsNullOrEmpty(supplied))
                        throw new Exception("Parameter '" + (d.Label ?? d.ParamName) + "' is required.");
                    // A single-value parameter keeps its @name in the SQL and binds under that
                    // same name. Every repeat of the name then refers to this one entry.
                    outp[d.ParamName] = Coerce(supplied, d.DataType, d);
                }
            }

            // Rewrite the SQL: every multi-value @name becomes its expanded list, in one
            // token-aware pass so @@ERROR / @@ROWCOUNT are left strictly alone.
            if (expansions.Count > 0)
                res.Sql = Scan(sql, (name, s, e) =>
                {
                    string exp;
                    // Names with no expansion, including single-value parameters, return null and
                    // stay as written.
                    return expansions.TryGetValue(name, out exp) ? exp : null;
                });

            return res;
        }

        /// <summary>
        /// Splits a multi-value parameter's text back into its individual items, undoing
        /// single-quote wrapping and doubling on each item.
        /// </summary>
        public static List<string> SplitMulti(string supplied)
        {
            var res = new List<string>();
            // Null or empty input gives an empty list.
            if (string.IsNullOrEmpty(supplied)) return res;

            // The control-character separator is used when it is present; otherwise the text is
            // split on commas. Example: "'O''Brien', 'Smith'" gives O'Brien and Smith.
            foreach (var raw in supplied.IndexOf(MULTI_SEP) >= 0
                ? supplied.Split(MULTI_SEP)
                : supplied.Split(','))
            {
                var t = raw.Trim();
                // Only an item wrapped in quotes at both ends is unwrapped. A single stray quote
                // is kept as text.
                if (t.Length >= 2 && t[0] == '\'' && t[t.Length - 1] == '\'')
                    t = t.Substring(1, t.Length - 2).Replace("''", "'");
                // Items that are empty after trimming are dropped, so "a,,b" gives two items.
                if (t.Length > 0) res.Add(t);
            }
            return res;
        }

        private static object Coerce(string s, string dataType, sqlp_bi_Parameter p)
        {
            if (string.IsNullOrEmpty(s)) return DBNull.Value;          // optional and blank: NULL, which filter SQL treats as "show all"
            // A missing type is treated as string. The type match ignores case.
            var type = (dataType ?? "string").ToLowerInvariant();
            try
            {
                switch (type)
                {
                    // int parses to a 64-bit long, so values beyond the Int32 range still bind.
                    case "int":      return long.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    // NumberStyles.Any with the invariant culture accepts a sign, thousands
                    // separators and a dot as the decimal point. Example: "1,234.50" gives
                    // 1234.50.
                    case "decimal":  return decimal.Parse(s.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    case "bool":
                        var b = s.Trim().ToLowerInvariant();
                        // Any other text gives false rather than an error, so a bool value never
                        // fails conversion.
                        return b == "1" || b == "true" || b == "yes" || b == "y";
                    case "date":
                    case "datetime":
                        // Both date types give a DateTime parsed with the invariant culture, so
                        // the same text reads the same whatever the server's culture.
                        return DateTime.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    default:
                        // Unknown types, including string, pass the text through unchanged.
                        return s;
                }
            }
            catch
            {
                // Any parse failure is rethrown as one message that names the value, the type and
                // the parameter's label. The original exception is not attached.
                throw new Exception("'" + s + "' is not a valid " + type + " value for parameter '" + (p.Label ?? p.ParamName) + "'.");
            }
        }
    }
}
