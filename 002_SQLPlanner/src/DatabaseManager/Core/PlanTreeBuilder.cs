/*
 * Builds an engine-neutral PlanTree from Oracle PLAN_TABLE rows, MySQL tree or EXPLAIN ANALYZE
 * text, and MySQL FORMAT=JSON output. Each public entry point creates a PlanTree labelled with
 * engine, kind and source, then appends PlanTreeNode objects to a flat list, linked by integer Id
 * and ParentId. The text parser tracks indentation with a stack of open ancestors. JSON parsing
 * recurses through Block, Content and Table, which share a ref counter so Ids stay unique and rise
 * in creation order. Shared helpers turn loosely typed database values and JSON scalars into
 * trimmed strings or doubles using invariant culture, and return null for absent or unparsable
 * input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DatabaseManager.Core
{
    /// <summary>
    /// Converts each engine's plan output into the engine-neutral PlanTree.
    /// </summary>
    public static class PlanTreeBuilder
    {
        /// <summary>
        /// Matches "(cost=A rows=R)" or "(cost=A..B rows=R)", with decimals and exponents allowed;
        /// "(cost=2.35 rows=20)" gives c1 2.35, r 20 and no c2.
        /// </summary>
        private static readonly Regex CostRx = new Regex(@"\(cost=(?<c1>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)(?:\.\.(?<c2>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?))?\s+rows=(?<r>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)\)", RegexOptions.Compiled);
        /// <summary>
        /// Needs both times plus rows and loops; "(actual time=0.031..0.057 rows=20 loops=1)" gives
        /// t1 0.031, t2 0.057, r 20, l 1.
        /// </summary>
        private static readonly Regex ActualRx = new Regex(@"\(actual time=(?<t1>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)\.\.(?<t2>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)\s+rows=(?<r>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)\s+loops=(?<l>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)\)", RegexOptions.Compiled);

        // Layers that may wrap a block's contents in FORMAT=JSON output.
        private static readonly (string, string)[] Wrappers = new[]
        {
            ("ordering_operation", "Sort"),
            ("grouping_operation", "Group"),
            ("duplicates_removal", "Remove duplicates"),
            ("windowing", "Window"),
            ("buffer_result", "Buffer result"),
        };

        // ────────────────────────────────────────────────── Oracle

        // Rows of PLAN_TABLE as filled by EXPLAIN PLAN, one node per row.
        public static PlanTree FromOracleRows(IEnumerable<IDictionary<string, object>> rows)
        {
            // PLAN_TABLE holds optimizer estimates only, so the kind is fixed to estimated.
            var t = new PlanTree
            {
                Engine = "Oracle",
                Kind = "estimated",
                Source = "EXPLAIN PLAN / PLAN_TABLE",
            };
            // Rows are sorted by numeric ID, so the node list follows plan order. A missing ID
            // sorts as 0 and is then dropped below.
            foreach (var r in rows.OrderBy(r => Num(Get(r, "ID")) ?? 0))
            {
                // Int truncates any fractional ID.
                var id = Int(Get(r, "ID"));
                if (id == null) continue;
                var n = new PlanTreeNode
                {
                    Id = id.Value,
                    ParentId = Int(Get(r, "PARENT_ID")),
                    Operation = Str(Get(r, "OPERATION")) ?? "(operation)",
                    Options = Str(Get(r, "OPTIONS")),
                    Cost = Num(Get(r, "COST")),
                    Rows = Num(Get(r, "CARDINALITY")),
                    Bytes = Num(Get(r, "BYTES")),
                    TimeSec = Num(Get(r, "TIME")),
                };
                var owner = Str(Get(r, "OBJECT_OWNER"));
                var obj = Str(Get(r, "OBJECT_NAME"));
                // An owner-qualified name such as OWNER.TABLE is built only when the object name
                // exists. A lone owner is ignored.
                if (obj != null) n.Object = owner != null ? owner + "." + obj : obj;
                n.Prop("Object type", Get(r, "OBJECT_TYPE"));
                n.Prop("Alias", Get(r, "OBJECT_ALIAS"));
                n.Prop("Access predicates", Get(r, "ACCESS_PREDICATES"));
                n.Prop("Filter predicates", Get(r, "FILTER_PREDICATES"));
                n.Prop("Remote (database link)", Get(r, "OBJECT_NODE"));
                n.Prop("Partition start", Get(r, "PARTITION_START"));
                n.Prop("Partition stop", Get(r, "PARTITION_STOP"));
                n.Prop("Parallel distribution", Get(r, "DISTRIBUTION"));
                n.Prop("Parallel role", Get(r, "OTHER_TAG"));
                n.Prop("Temp space (bytes)", Get(r, "TEMP_SPACE"));
                n.Prop("CPU cost", Get(r, "CPU_COST"));
                n.Prop("I/O cost", Get(r, "IO_COST"));
                n.Prop("Optimizer", Get(r, "OPTIMIZER"));
                n.Prop("Query block", Get(r, "QBLOCK_NAME"));
                n.Prop("Search columns", Get(r, "SEARCH_COLUMNS"));
                n.Prop("Columns returned", Get(r, "PROJECTION"));
                n.Prop("Remote SQL", Get(r, "OTHER"));
                t.Nodes.Add(n);
            }
            return t;
        }

        private static object Get(IDictionary<string, object> r, string k)
        {
            // DBNull from a data reader counts as absent, so the helpers see null for both a
            // missing column and SQL NULL.
            return r.TryGetValue(k, out var v) && v != DBNull.Value ? v : null;
        }

        // ────────────────────────────────────────────────── MySQL

        /// <summary>
        /// Depth-prefixed tree lines, one node per "-> " line:
        ///   EXPLAIN FORMAT=TREE  -> Table scan on t1 (cost=2.35 rows=20)
        ///   EXPLAIN ANALYZE      -> ... (actual time=0.031..0.057 rows=20 loops=1)
        /// </summary>
        public static PlanTree FromMySqlTreeText(string text, bool actual)
        {
            var t = new PlanTree
            {
                Engine = "MySQL",
                Kind = actual ? "actual" : "estimated",
                Source = actual ? "EXPLAIN ANALYZE" : "EXPLAIN FORMAT=TREE",
            };
            // Empty or whitespace-only input yields a tree with no nodes.
            if (string.IsNullOrWhiteSpace(text)) return t;

            // Holds the chain of currently open ancestors with their indentation, shallowest
            // first.
            var stack = new List<(int depth, PlanTreeNode node)>();
            // The most recent node receives wrapped continuation lines.
            var last = (PlanTreeNode)null;
            int next = 1;
            // Carriage returns are stripped so CRLF output splits on '\n' without leftover
            // characters.
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                if (raw.Trim().Length == 0) continue;
                // Depth counts leading spaces only; "    -> Filter" has depth 4.
                int depth = raw.Length - raw.TrimStart(' ').Length;
                var line = raw.Trim();
                if (!line.StartsWith("->"))
                {
                    // Continuation of the previous node's description (long
                    // predicates can wrap).
                    if (last != null) last.Options = (last.Options + " " + line).Trim();
                    else t.Notes.Add(line);
                    // Text that appears before any "->" line goes to the tree's notes instead.
                    continue;
                }
                // Drops the "->" marker before matching.
                var desc = line.Substring(2).Trim();
                var n = new PlanTreeNode { Id = next++ };

                // Actual timing is matched and removed first, so the cost pattern and the
                // description see only the rest. ActualMs takes t2, the time for all rows.
                var am = ActualRx.Match(desc);
                if (am.Success)
                {
                    n.ActualMs = D(am.Groups["t2"].Value);
                    n.ActualRows = D(am.Groups["r"].Value);
                    n.Loops = D(am.Groups["l"].Value);
                    n.Prop("Actual time (first row .. all rows, ms)", am.Groups["t1"].Value + " .. " + am.Groups["t2"].Value);
                    n.Prop("Loops", am.Groups["l"].Value);
                    // Removing by index cuts out exactly the matched parenthesis.
                    desc = desc.Remove(am.Index, am.Length);
                }
                if (desc.Contains("(never executed)"))
                {
                    n.NeverExecuted = true;
                    desc = desc.Replace("(never executed)", "");
                }
                var cm = CostRx.Match(desc);
                if (cm.Success)
                {
                    // Cost prefers the end of the range; "(cost=0.25..3.5 rows=10)" gives 3.5,
                    // while a single value is used as is.
                    n.Cost = D(cm.Groups["c2"].Success ? cm.Groups["c2"].Value : cm.Groups["c1"].Value);
                    n.Rows = D(cm.Groups["r"].Value);
                    desc = desc.Remove(cm.Index, cm.Length);
                }
                // Whatever text remains describes the operation itself.
                SplitMySqlDescription(desc.Trim(), n);

                while (stack.Count > 0 && stack[stack.Count - 1].depth >= depth) stack.RemoveAt(stack.Count - 1);
                // The loop above popped every entry at the same depth or deeper, so the top is the
                // nearest shallower line. For depths 0, 4, 8, 4, the fourth line pops 8 and 4 and
                // gets the depth-0 node as parent.
                n.ParentId = stack.Count > 0 ? stack[stack.Count - 1].node.Id : (int?)null;
                // Pushed so that following deeper lines attach under this node.
                stack.Add((depth, n));
                t.Nodes.Add(n);
                last = n;
            }
            // Several top-level nodes with no common ancestor get a shared
            // synthetic root.
            var tops = t.Nodes.Where(x => x.ParentId == null).ToList();
            // Id 0 cannot clash with real nodes, because the counter starts at 1.
            if (tops.Count > 1)
            {
                var root = new PlanTreeNode { Id = 0, Operation = "Query", Options = tops.Count + " parts" };
                foreach (var x in tops) x.ParentId = 0;
                // Inserted first so the root precedes the nodes that point to it.
                t.Nodes.Insert(0, root);
            }
            return t;
        }

        // Split a tree-format line into operation / object / options. Either
        // the "<op>: <rest>" form ("Sort: t1.a DESC") or the access form
        // "<op> on <obj> [using <idx>] <tail>". The whole line always remains
        // under "Description".
        private static void SplitMySqlDescription(string d, PlanTreeNode n)
        {
            n.Prop("Description", d);
            // The lazy op stops at the first colon that is followed by whitespace, as in "Sort:
            // t1.a DESC".
            var m = Regex.Match(d, @"^(?<op>[^:]+?):\s+(?<rest>.+)$");
            // If the text before the colon contains " on ", the line is an access line with a
            // colon later in it, so it falls through to the access form.
            if (m.Success && !m.Groups["op"].Value.Contains(" on "))
            {
                n.Operation = m.Groups["op"].Value.Trim();
                n.Options = m.Groups["rest"].Value.Trim();
                return;
            }
            // "Index lookup on t1 using PRIMARY (id=t2.id)" gives op "Index lookup", obj "t1", idx
            // "PRIMARY" and tail "(id=t2.id)".
            m = Regex.Match(d, @"^(?<op>.+?) on (?<obj>\S+)(?: using (?<idx>\S+))?(?<tail>.*)$");
            if (m.Success)
            {
                n.Operation = m.Groups["op"].Value.Trim();
                n.Object = m.Groups["obj"].Value.Trim();
                if (m.Groups["idx"].Success && m.Groups["idx"].Length > 0) n.Options = "using " + m.Groups["idx"].Value;
                var tail = m.Groups["tail"].Value.Trim();
                if (tail.Length > 0) n.Prop("Lookup / condition", tail);
                return;
            }
            // If neither form matches, the whole text becomes the operation.
            n.Operation = d.Length > 0 ? d : "(operation)";
        }

        /// <summary>
        /// FORMAT=JSON: one node per table access, children from the JSON's
        /// own nesting (nested_loop is treated as a left-deep join chain).
        /// engine labels the resulting tree.
        /// </summary>
        public static PlanTree FromMySqlJson(string json, string engine = "MySQL")
        {
            // FORMAT=JSON carries estimates only.
            var t = new PlanTree
            {
                Engine = engine,
                Kind = "estimated",
                Source = "EXPLAIN FORMAT=JSON",
            };
            if (string.IsNullOrWhiteSpace(json)) return t;
            // Malformed JSON makes Parse throw JsonException. Values are copied out as strings, so
            // nothing refers to the document after disposal.
            using (var doc = JsonDocument.Parse(json))
            {
                // Passed by ref through every recursive call, so nested nodes keep taking fresh
                // Ids.
                int next = 1;
                var root = doc.RootElement;
                // A root without query_block is read as block contents directly.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("query_block", out var qb))
                    Block(qb, null, t, ref next, "Query");
                else
                    Content(root, null, t, ref next);
            }
            return t;
        }

        /// <summary>
        /// Takes the current counter value as the Id, advances it, and appends the node, so parents
        /// always get lower Ids than their children.
        /// </summary>
        private static PlanTreeNode Add(PlanTree t, ref int next, int? parent, string op, string options = null, string obj = null)
        {
            var n = new PlanTreeNode { Id = next++, ParentId = parent, Operation = op, Options = options, Object = obj };
            t.Nodes.Add(n);
            return n;
        }

        private static void Block(JsonElement qb, int? parent, PlanTree t, ref int next, string label)
        {
            if (qb.ValueKind != JsonValueKind.Object) return;
            var sel = Prop(qb, "select_id");
            // For example, "Query block #1", or "Query block" when select_id is absent.
            var n = Add(t, ref next, parent, label + (sel != null ? " block #" + sel : " block"), null, null);
            if (qb.TryGetProperty("cost_info", out var ci)) n.Cost = Num(Prop(ci, "query_cost"));
            // Overwrites Options with the block message, or with null when there is none.
            n.Options = Prop(qb, "message"); // e.g. "No tables used"
            Content(qb, n.Id, t, ref next);
        }

        // A block's contents may be directly an access (table) or wrapped in
        // ordering/grouping/window/dedup/buffer layers, optionally composed by
        // a UNION.
        private static void Content(JsonElement o, int? parent, PlanTree t, ref int next)
        {
            if (o.ValueKind != JsonValueKind.Object) return;

            // Each wrapper present becomes a node, and its inner object is processed beneath it.
            // An ordering_operation that contains a grouping_operation yields Sort, then Group,
            // then the table. Several wrappers on the same object become siblings.
            foreach (var w in Wrappers)
            {
                if (!o.TryGetProperty(w.Item1, out var inner) || inner.ValueKind != JsonValueKind.Object) continue;
                var n = Add(t, ref next, parent, w.Item2, null, null);
                foreach (var f in new[] { "using_filesort", "using_temporary_table", "filesort_key" })
                    n.Prop(f.Replace('_', ' '), Prop(inner, f));
                if (inner.TryGetProperty("windows", out var ws) && ws.ValueKind == JsonValueKind.Array)
                    n.Prop("Windows", string.Join(", ", ws.EnumerateArray().Select(x => Prop(x, "name")).Where(x => x != null)));
                Content(inner, n.Id, t, ref next);
            }

            // A direct table entry hangs from the caller's parent, with no node of its own for the
            // block level.
            if (o.TryGetProperty("table", out var tb)) Table(tb, parent, t, ref next);

            // nested_loop: last element is the outermost (left-deep) join.
            if (o.TryGetProperty("nested_loop", out var nl) && nl.ValueKind == JsonValueKind.Array)
            {
                var els = nl.EnumerateArray().ToList();
                var joins = new List<PlanTreeNode>();
                // One join node is made per element after the first, each one the child of the
                // previous. Three elements give J1 under the parent and J2 under J1.
                for (int i = els.Count - 1; i >= 1; i--)
                    joins.Add(Add(t, ref next, joins.Count == 0 ? parent : joins[joins.Count - 1].Id, "Nested loop join", null, null));
                var innerParent = joins.Count > 0 ? joins[joins.Count - 1].Id : parent;
                // With three elements, element 0 and element 1 both go under J2, and element 2
                // goes under J1. A single element gets no join nodes and attaches to the parent.
                for (int i = 0; i < els.Count; i++)
                    Content(els[i], i == 0 ? innerParent : joins[joins.Count - i].Id, t, ref next);
            }

            if (o.TryGetProperty("union_result", out var un) && un.ValueKind == JsonValueKind.Object)
            {
                var n = Add(t, ref next, parent, "Union", null, Prop(un, "table_name"));
                n.Prop("Uses temporary table", Prop(un, "using_temporary_table"));
                if (un.TryGetProperty("query_specifications", out var specs) && specs.ValueKind == JsonValueKind.Array)
                    foreach (var s in specs.EnumerateArray())
                        if (s.TryGetProperty("query_block", out var qb2)) Block(qb2, n.Id, t, ref next, "Query");
            }

            // An object that has select_id is a query block, and Block already stored its message
            // in Options, so only other objects get a message node.
            if (o.TryGetProperty("message", out var msg) && !o.TryGetProperty("select_id", out _))
                Add(t, ref next, parent, msg.ToString(), null, null);

            foreach (var prop in new[] { "attached_subqueries", "optimized_away_subqueries", "order_by_subqueries", "group_by_subqueries", "having_subqueries", "select_list_subqueries", "update_value_subqueries" })
            {
                if (!o.TryGetProperty(prop, out var subs) || subs.ValueKind != JsonValueKind.Array) continue;
                foreach (var s in subs.EnumerateArray())
                {
                    // The option is the subquery kind, for example "attached" or "select list".
                    var n = Add(t, ref next, parent, "Subquery", prop.Replace("_subqueries", "").Replace('_', ' '), null);
                    n.Prop("Dependent", Prop(s, "dependent"));
                    n.Prop("Cacheable", Prop(s, "cacheable"));
                    if (s.TryGetProperty("query_block", out var qb2)) Block(qb2, n.Id, t, ref next, "Query");
                    else Content(s, n.Id, t, ref next);
                }
            }
        }

        private static void Table(JsonElement tb, int? parent, PlanTree t, ref int next)
        {
            if (tb.ValueKind != JsonValueKind.Object) return;

            // A true DML flag adds an Update, Delete or Insert node, and the table access becomes
            // its child. Only the first flag found is used.
            foreach (var m in new[] { ("update", "Update"), ("delete", "Delete"), ("insert", "Insert into") })
                if (Prop(tb, m.Item1) == "true") { parent = Add(t, ref next, parent, m.Item2, null, Prop(tb, "table_name")).Id; break; }

            string access = Prop(tb, "access_type");
            // "eq_ref" maps to "Unique index lookup"; an unknown "foo" gives "Access (foo)"; a
            // missing type gives "Table".
            string op = access != null && AccessNames.TryGetValue(access, out var nice) ? nice : (access != null ? "Access (" + access + ")" : "Table");
            var n = Add(t, ref next, parent, op, Prop(tb, "key") != null ? "using " + Prop(tb, "key") : null, Prop(tb, "table_name"));
            // Rows prefer rows_produced_per_join and fall back to rows.
            n.Rows = Num(Prop(tb, "rows_produced_per_join")) ?? Num(Prop(tb, "rows"));
            if (tb.TryGetProperty("cost_info", out var ci))
            {
                // The node's Cost takes prefix_cost. Read and evaluation costs are kept only as
                // properties.
                n.Cost = Num(Prop(ci, "prefix_cost"));
                n.Prop("Read cost", Prop(ci, "read_cost"));
                n.Prop("Evaluation cost", Prop(ci, "eval_cost"));
                n.Prop("Data read per join", Prop(ci, "data_read_per_join"));
            }
            n.Prop("Access type", access);
            n.Prop("Possible keys", Join(tb, "possible_keys"));
            n.Prop("Key parts used", Join(tb, "used_key_parts"));
            n.Prop("Key length", Prop(tb, "key_length"));
            n.Prop("Ref", Join(tb, "ref"));
            n.Prop("Rows examined per scan", Prop(tb, "rows_examined_per_scan"));
            n.Prop("Filtered %", Prop(tb, "filtered"));
            n.Prop("Using index (covering)", Prop(tb, "using_index"));
            n.Prop("Using join buffer", Prop(tb, "using_join_buffer"));
            n.Prop("Condition", Prop(tb, "attached_condition"));
            n.Prop("Index condition", Prop(tb, "index_condition"));
            n.Prop("Columns used", Join(tb, "used_columns"));
            n.Prop("Partitions", Join(tb, "partitions"));
            n.Prop("Message", Prop(tb, "message"));

            // Materialized derived table: a real (costed) step with its own
            // inner query block.
            if (tb.TryGetProperty("materialized_from_subquery", out var mat) && mat.ValueKind == JsonValueKind.Object)
            {
                // The Materialize node sits under the table node it produces.
                var m = Add(t, ref next, n.Id, "Materialize", Prop(mat, "dependent") == "true" ? "dependent" : null, null);
                if (mat.TryGetProperty("query_block", out var qb)) Block(qb, m.Id, t, ref next, "Query");
                else Content(mat, m.Id, t, ref next);
            }

            // Anything nested inside the table entry (e.g. attached subqueries).
            Content(tb, n.Id, t, ref next);
        }

        /// <summary>
        /// Lookup ignores case, so "all" finds the same entry as "ALL".
        /// </summary>
        private static readonly Dictionary<string, string> AccessNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ALL"] = "Full table scan",
            ["index"] = "Full index scan",
            ["range"] = "Index range scan",
            ["ref"] = "Index lookup",
            ["eq_ref"] = "Unique index lookup",
            ["const"] = "Constant row lookup",
            ["system"] = "System table (one row)",
            ["fulltext"] = "Full-text index lookup",
            ["ref_or_null"] = "Index lookup (or NULL)",
            ["index_merge"] = "Index merge",
            ["unique_subquery"] = "Unique subquery lookup",
            ["index_subquery"] = "Index subquery lookup",
        };

        // ────────────────────────────────────────────────── shared helpers

        private static string Str(object v)
        {
            // Whitespace-only text counts as absent; any other text is trimmed.
            var s = v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static int? Int(object v)
        {
            var d = Num(v);
            // The cast drops the fraction, so 3.9 becomes 3.
            return d == null ? (int?)null : (int)d.Value;
        }

        private static double? Num(object v)
        {
            if (v == null) return null;
            if (v is double) return (double)v;
            // Non-string convertible values such as decimal or int convert directly, and a failed
            // conversion returns null. Strings skip this branch so they are parsed with invariant
            // rules below.
            if (v is IConvertible && !(v is string))
            {
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return null; }
            }
            // Float styles accept exponents, so "1.5e3" gives 1500. A comma decimal such as "1,5"
            // fails and gives null.
            return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
        }

        private static double? D(string s)
        {
            // An empty or unmatched regex group gives null.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
        }

        // JSON scalar (quotes stripped) regardless of type; null when absent.
        private static string Prop(JsonElement o, string name)
        {
            // A non-object element or a missing property gives null.
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v)) return null;
            switch (v.ValueKind)
            {
                case JsonValueKind.String: return v.GetString();
                // Raw text keeps the number exactly as written, so "1.20" stays "1.20".
                case JsonValueKind.Number: return v.GetRawText();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                case JsonValueKind.Null: return null;
                // Objects and arrays come back as raw JSON text.
                default: return v.GetRawText();
            }
        }

        // JSON string or array-of-strings joined with ", ".
        private static string Join(JsonElement o, string name)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v)) return null;
            if (v.ValueKind == JsonValueKind.Array)
                return string.Join(", ", v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()));
            // A non-array value is handled the same way as Prop.
            return Prop(o, name);
        }
    }
}
