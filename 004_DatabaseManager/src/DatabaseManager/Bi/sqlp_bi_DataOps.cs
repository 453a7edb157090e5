/*
 * Filters, sorts and trims a result the engine has already fetched: a column-name list plus one
 * list of values per row. The steps follow a dataOps dictionary, which FromChartConfig pulls out
 * of a widget's chart_config JSON. Apply runs them in a fixed order: AND-combined filters through
 * PassesAll and Passes, then StableSort over the listed keys, then an optional top-N that can
 * re-sort on its own key before cutting. Filters and sorts both compare values through
 * CompareVals, so they agree on how nulls, numbers and text are ordered. Entries that are not
 * objects, and columns that do not exist, are skipped rather than thrown.
 */
using System.Text.RegularExpressions;

namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  Post-query data wrangling. The user writes their own SQL.
    //  Data ops run IN MEMORY on the result the engine already returned — they never
    //  change the SQL sent to the database and never hit it again.
    //
    //  dataOps object shape (filters / sort / topN):
    //    { "filters":[ { "col":"Region", "op":"eq", "val":"EMEA", "val2":"" } ],
    //      "sort":   [ { "col":"Revenue", "dir":"desc" } ],
    //      "topN":   { "enabled":true, "n":10, "by":"Revenue", "dir":"desc" } }
    //
    //  Plain ops (op) — eq ne gt ge lt le contains notContains startsWith endsWith
    //                   in isNull isNotNull.  `between` additionally uses val2.
    //  Sort order is STABLE: ties keep the engine-returned source order, so the
    //  original query ordering survives a single-key sort.
    // ----------------------------------------------------------------------------
    public static class sqlp_bi_DataOps
    {
        // Extract ONLY the dataOps object from the widget's raw chart_config JSON.
        // Returns null when the config is empty / has no dataOps / won't parse.
        public static object FromChartConfig(string chartConfigJson)
        {
            if (string.IsNullOrEmpty(chartConfigJson))
                return null;
            try
            {
                var ser  = new System.Web.Script.Serialization.JavaScriptSerializer();
                // DeserializeObject yields a Dictionary for a JSON object. A top-level array or
                // scalar fails the as-cast, so only an object with a dataOps member returns
                // anything. That member is returned exactly as deserialized, and Apply ignores it
                // unless it is itself a dictionary.
                var root = ser.DeserializeObject(chartConfigJson) as System.Collections.Generic.Dictionary<string, object>;
                if (root != null && root.ContainsKey("dataOps"))
                    return root["dataOps"];
            }
            catch { /* malformed config -> no data ops */ }
            return null;
        }

        // Returns a NEW BiExecResult (column list + filtered/sorted/capped rows).
        // NEVER mutates `src`, so a shared cache entry stays pristine.
        public static BiExecResult Apply(BiExecResult src, object opsRaw)
        {
            // Any missing input returns src itself rather than a copy, so a new instance appears
            // only when ops is a dictionary and src has both columns and rows.
            var ops = opsRaw as System.Collections.Generic.Dictionary<string, object>;
            if (src == null || ops == null || src.Columns == null || src.Rows == null)
                return src;

            var cols = src.Columns;     // original order — never touched
            // Copying the outer list lets filtering, sorting and GetRange reorder or drop rows
            // without touching src.Rows. The inner row lists are the same objects, and nothing
            // here writes to them.
            var rows = new System.Collections.Generic.List<System.Collections.Generic.List<object>>(src.Rows); // row lists shared, list itself switched

            // ---- filters : AND-combined ----
            object[] filters = Arr(ops, "filters");
            // A row survives only if every usable filter passes. With filters Region eq EMEA and
            // Revenue gt 100, the row (EMEA, 90) is dropped.
            if (filters != null && filters.Length > 0)
            {
                var kept = new System.Collections.Generic.List<System.Collections.Generic.List<object>>(rows.Count);
                for (int r = 0; r < rows.Count; r++)
                    if (PassesAll(rows[r], cols, filters))
                        kept.Add(rows[r]);
                rows = kept;
            }

            // ---- sort (stable, ordered key list) ----
            object[] sortArr = Arr(ops, "sort");
            if (sortArr != null && sortArr.Length > 0)
                StableSort(rows, cols, sortArr);

            // ---- top N (applied AFTER the sort, so Top 10 = the 10 best by that key) ----
            var topN = ops.ContainsKey("topN") ? ops["topN"] as System.Collections.Generic.Dictionary<string, object> : null;
            // A topN that is absent, is not an object, or is not enabled leaves the row count
            // alone.
            if (topN != null && Truthy(topN, "enabled"))
            {
                string by = Str(topN, "by");
                if (by.Length > 0)
                {
                    // `by` names an explicit key; honour it as the leading sort key by
                    // re-sorting stably on it (direction from topN's dir, ascending unless "desc").
                    var lead = new object[] { OneSort(by, Str(topN, "dir")) };
                    // StableSort keeps ties in their current order, so the earlier sort becomes
                    // the tie-break. For example, sort Region asc followed by topN by Revenue desc
                    // puts the highest Revenue first and keeps equal revenues in Region order.
                    StableSort(rows, cols, lead);
                }
                int n = IntOf(topN.ContainsKey("n") ? topN["n"] : null, 0);
                // n defaults to 0, and any n of zero or below, or at least the row count, keeps
                // every row. With 25 rows and n=10, rows 0 to 9 remain.
                if (n > 0 && rows.Count > n)
                    rows = rows.GetRange(0, n);
            }

            // Only Columns and Rows differ from src. The error text, truncation flag, cap, notice
            // and cache metadata are copied over unchanged.
            return new BiExecResult
            {
                Columns    = cols,
                Rows       = rows,
                ErrorMessage = src.ErrorMessage,
                Truncated  = src.Truncated,
                RowCap     = src.RowCap,
                Notice     = src.Notice,
                FromCache  = src.FromCache,
                AsOfMs     = src.AsOfMs
            };
        }

        // ------------------------------------------------------------------ filters
        private static bool PassesAll(System.Collections.Generic.List<object> row,
                                      System.Collections.Generic.List<string> cols,
                                      object[] filters)
        {
            // Entries that are not objects, or that name no existing column, are skipped, so an
            // empty or wholly invalid filter list keeps every row. The first failing filter ends
            // the loop.
            for (int i = 0; i < filters.Length; i++)
            {
                var m = filters[i] as System.Collections.Generic.Dictionary<string, object>;
                if (m == null) continue;
                int ci = ColIndex(cols, Str(m, "col"));
                if (ci < 0) continue;                      // unknown column — don't drop rows
                if (!Passes(Cell(row, ci), Str(m, "op"), m)) return false;
            }
            return true;
        }

        private static bool Passes(object cell, string op, System.Collections.Generic.Dictionary<string, object> m)
        {
            // A missing op means eq, and ops are matched lower-cased, so notContains and
            // NOTCONTAINS reach the same case. An unrecognised op falls to the default branch and
            // acts as eq.
            op = (op ?? "eq").ToLowerInvariant();
            object val  = m.ContainsKey("val")  ? m["val"]  : null;
            // sCell stays null for a null cell so the text cases can tell null from empty. A
            // missing val becomes an empty string.
            string sCell = cell == null ? null : System.Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture);
            string sVal  = val  == null ? "" : System.Convert.ToString(val,  System.Globalization.CultureInfo.InvariantCulture);

            switch (op)
            {
                // Empty text counts as null here, so a cell holding an empty string satisfies
                // isNull and fails isNotNull.
                case "isnull":      return cell == null || sCell.Length == 0;
                case "isnotnull":      return cell != null && sCell.Length > 0;
                // Text matching is ordinal-ignore-case + invariant.
                case "contains":    return sCell != null && sCell.IndexOf(sVal, System.StringComparison.OrdinalIgnoreCase) >= 0;
                // An empty val is found in every string. With an empty val, contains, startsWith
                // and endsWith pass any non-null cell, and notContains keeps only null cells.
                case "notcontains": return sCell == null || sCell.IndexOf(sVal, System.StringComparison.OrdinalIgnoreCase) < 0;
                case "startswith":  return sCell != null && sCell.StartsWith(sVal, System.StringComparison.OrdinalIgnoreCase);
                case "endswith":    return sCell != null && sCell.EndsWith(sVal, System.StringComparison.OrdinalIgnoreCase);
                case "in":
                {
                    // val is a comma list whose items are trimmed, but the cell is not. 'EMEA,
                    // apac' matches cells EMEA and APAC but not ' APAC', and a null cell never
                    // matches.
                    string[] set = sVal.Split(',');
                    for (int i = 0; i < set.Length; i++)
                        if (string.Equals(set[i].Trim(), sCell, System.StringComparison.OrdinalIgnoreCase)) return true;
                    return false;
                }
                case "between":
                {
                    object val2 = m.ContainsKey("val2") ? m["val2"] : null;
                    // Both bounds are inclusive and compared through CompareVals, so numeric text
                    // ranges numerically. between 10 and 20 passes '15' and '20' but not '9'.
                    return CompareVals(cell, val) >= 0 && CompareVals(cell, val2) <= 0;
                }
                // These comparisons use CompareVals, where null sorts lowest. Against a non-null
                // val, a null cell fails eq, gt and ge but passes ne, lt and le.
                case "ne":          return CompareVals(cell, val) != 0;
                case "gt":          return CompareVals(cell, val) > 0;
                case "ge":          return CompareVals(cell, val) >= 0;
                case "lt":          return CompareVals(cell, val) < 0;
                case "le":          return CompareVals(cell, val) <= 0;
                default:            return CompareVals(cell, val) == 0;    // eq
            }
        }

        // ------------------------------------------------------------------ sort
        private static void StableSort(System.Collections.Generic.List<System.Collections.Generic.List<object>> rows,
                                       System.Collections.Generic.List<string> cols,
                                       object[] sortArr)
        {
            // Each usable sort entry becomes a pair: the column index, then 1 for desc or 0 for
            // anything else. Entries without a matching column are dropped, and if none remain the
            // rows are left as they are.
            var keys = new System.Collections.Generic.List<int[]>();   // { colIdx, isDesc }
            for (int i = 0; i < sortArr.Length; i++)
            {
                var m = sortArr[i] as System.Collections.Generic.Dictionary<string, object>;
                if (m == null) continue;
                int ci = ColIndex(cols, Str(m, "col"));
                if (ci < 0) continue;
                bool desc = Str(m, "dir").ToLowerInvariant() == "desc";
                keys.Add(new int[] { ci, desc ? 1 : 0 });
            }
            if (keys.Count == 0) return;

            // indices keep the tie-break stable regardless of the sorter's implementation
            var idx = new System.Collections.Generic.List<int>(rows.Count);
            for (int i = 0; i < rows.Count; i++) idx.Add(i);
            // List.Sort is not stable, so the comparator sorts row positions and falls back to
            // position order on a full tie. Sorting by Revenue desc then Name asc reaches Name
            // only when revenues are equal, and a desc key negates its comparison.
            idx.Sort(delegate(int a, int b)
            {
                for (int k = 0; k < keys.Count; k++)
                {
                    int ci  = keys[k][0];
                    int cmp = CompareVals(Cell(rows[a], ci), Cell(rows[b], ci));
                    if (keys[k][1] == 1) cmp = -cmp;
                    if (cmp != 0) return cmp;
                }
                return a - b;       // stable
            });

            // The reordered rows are gathered before Clear because both the comparator's indexes
            // and this copy read the old order. The caller's list is then refilled in place, which
            // is how the new order reaches Apply.
            var sortedRows = new System.Collections.Generic.List<System.Collections.Generic.List<object>>(rows.Count);
            for (int i = 0; i < idx.Count; i++) sortedRows.Add(rows[idx[i]]);
            rows.Clear();
            rows.AddRange(sortedRows);
        }

        /// <summary>
        /// Builds a dictionary in the same shape as a sort entry, so StableSort can take the top-N
        /// key as a single leading key.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> OneSort(string col, string dir)
        {
            var m = new System.Collections.Generic.Dictionary<string, object>();
            m["col"] = col; m["dir"] = dir;
            return m;
        }

        // NULLs sort lowest, numbers compare numerically, everything else ordinal-ignore-case.
        private static int CompareVals(object a, object b)
        {
            bool an = a == null, bn = b == null;
            if (an && bn) return 0;
            if (an) return -1;
            if (bn) return 1;
            double da, db;
            // Numeric comparison needs both sides to be numbers or numeric text. '10' against '9'
            // gives 10 > 9, whereas text order would put '10' first; '10' against 'abc' falls back
            // to text.
            if (TryNum(a, out da) && TryNum(b, out db))
                return da.CompareTo(db);
            string sa = System.Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture);
            string sb = System.Convert.ToString(b, System.Globalization.CultureInfo.InvariantCulture);
            return string.Compare(sa, sb, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryNum(object v, out double d)
        {
            d = 0;
            if (v == null) return false;
            // Common numeric types convert directly. Anything else is tried as invariant text with
            // NumberStyles.Any, which also accepts signs, surrounding whitespace, thousands
            // separators and exponents, so '1,000' reads as 1000.
            if (v is double)  { d = (double)v;  return true; }
            if (v is int)     { d = (int)v;     return true; }
            if (v is long)    { d = (long)v;    return true; }
            if (v is decimal) { d = (double)(decimal)v; return true; }
            return double.TryParse(
                System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        // ------------------------------------------------------------------ small helpers
        private static object Cell(System.Collections.Generic.List<object> row, int i)
        {
            // Out-of-range indexes read as null, so a short row behaves like one with trailing
            // null cells in both filters and sorts.
            return (row == null || i < 0 || i >= row.Count) ? null : row[i];
        }

        // Match column names ordinal-ignore-case.
        private static int ColIndex(System.Collections.Generic.List<string> cols, string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            // The first case-insensitive match wins, so with columns Total and TOTAL only Total
            // can be reached.
            for (int i = 0; i < cols.Count; i++)
                if (string.Equals(cols[i], name, System.StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static object[] Arr(System.Collections.Generic.Dictionary<string, object> m, string key)
        {
            object o;
            if (!m.TryGetValue(key, out o)) return null;
            // A value that is not an object[] is treated as missing.
            return o as object[];
        }

        private static string Str(System.Collections.Generic.Dictionary<string, object> m, string key)
        {
            object o;
            // An absent key, a null value or a null dictionary all give an empty string, so
            // callers use Length and ToLowerInvariant without null checks.
            if (m == null || !m.TryGetValue(key, out o) || o == null) return "";
            return System.Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool Truthy(System.Collections.Generic.Dictionary<string, object> m, string key)
        {
            object o;
            if (!m.TryGetValue(key, out o) || o == null) return false;
            // Accepts a JSON true, or text that reads 1 or true in any case. Everything else is
            // false, including 0, 'yes' and a missing key.
            if (o is bool) return (bool)o;
            string s = System.Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
            return s == "1" || string.Equals(s, "true", System.StringComparison.OrdinalIgnoreCase);
        }

        private static int IntOf(object o, int fallback)
        {
            if (o == null) return fallback;
            // Longs and doubles are cast down, and a double truncates toward zero, so 10.9 gives
            // 10. Other values are parsed as invariant text, and anything unparseable returns
            // fallback.
            if (o is int)  return (int)o;
            if (o is long) return (int)(long)o;
            if (o is double) return (int)(double)o;
            int v;
            return int.TryParse(System.Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
        }
    }
}
