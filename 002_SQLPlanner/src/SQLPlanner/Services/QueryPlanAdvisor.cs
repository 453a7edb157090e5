/*
 * Turns a stored execution-plan text from SQL Server XML or PostgreSQL, MySQL or Oracle JSON into
 * one Advice object. Analyze chooses a parser from the format tag, or from whether the text starts
 * with '<' when the tag is unknown. Each parser fills the same Advice with resource figures, one
 * OpRow per plan operator, findings and CREATE INDEX suggestions, and SQL Server and PostgreSQL
 * also build a PlanNode tree. Analyze then adds a SELECT * check, and FinalizeSummary writes
 * summary lines, sorts findings, removes duplicate suggestions and builds a linear tree when no
 * parser built one. Any exception is caught and returned as Ok=false with a message.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SQLPlanner.Services;

/// <summary>
/// Heuristic analysis of a captured execution plan. It produces both a lightweight
/// Visual-Studio style summary + index suggestions AND a structured, tree-shaped
/// analysis so the UI can render a real interactive execution plan (educational,
/// rule/heuristic-based — not a true impact prediction).
/// </summary>
public static class QueryPlanAdvisor
{
    /// <summary>
    /// Result object shared by every parser and by FinalizeSummary; each stage appends to its
    /// lists, so their order reflects parse order until FinalizeSummary re-sorts Findings and
    /// de-duplicates IndexSuggestions.
    /// </summary>
    public class Advice
    {
        public string Engine;                       // "SQL Server" | "PostgreSQL" | "MySQL" | "Oracle"
        public List<string> Summary = new List<string>();
        public ResProfile Resources = new ResProfile();
        /// <summary>
        /// One row per plan operator in parse order; OpRow.Id is the 1-based position in this list.
        /// </summary>
        public List<OpRow> Operators = new List<OpRow>();
        public List<Finding> Findings = new List<Finding>();
        public List<string> IndexSuggestions = new List<string>();

        // Rewrite (demo) — present only when a safe rewrite is offered
        public string RewriteTitle;
        /// <summary>
        /// Only AddCommonSelectStarFinding sets this and the two neighbouring fields, so they stay
        /// null unless the SQL text matched a SELECT * pattern.
        /// </summary>
        public string RewriteSql;
        public string RewriteNote;

        // Structured tree for the interactive plan view
        public PlanNode PlanTree;

        /// <summary>
        /// Set to true after a parser returns without throwing, even when that parser stopped early
        /// and only wrote Message.
        /// </summary>
        public bool Ok;
        public string Message;
    }

    /// <summary>
    /// Node of the display tree. For SQL Server and PostgreSQL, CostPct is the inclusive subtree
    /// cost as a share of the plan total, unlike OpRow.CostPct, which is the operator's own
    /// exclusive share.
    /// </summary>
    public class PlanNode
    {
        public string Op;            // operator (e.g. PG "Hash Join")
        public string Obj;           // object / index referenced
        public double Rows;          // estimated rows out
        public double CostPct;       // relative cost %
        public bool IsScan;
        public bool IsSeek;
        public List<PlanNode> Children = new List<PlanNode>();
        /// <summary>
        /// Multi-line text joined with "\n"; each builder chooses its own fields.
        /// </summary>
        public string Detail;        // hover tooltip text
    }

    /// <summary>Analyze a plan of the given format and SQL text.</summary>
    public static Advice Analyze(string planText, string planFormat, string sqlText)
    {
        // Returned on every path, including failures, so callers always get an object and should
        // check Ok before reading the lists.
        var a = new Advice();
        try
        {
            // A blank plan returns before Engine is set, so Engine stays null in this case.
            if (string.IsNullOrWhiteSpace(planText))
            {
                a.Ok = false; a.Message = "No execution plan has been captured for this query yet."; return a;
            }
            // Lower-casing makes the tags case-insensitive, and a null format becomes "" and falls
            // through to auto-detection.
            var fmt = (planFormat ?? "").ToLowerInvariant();
            if (fmt == "sqlxml") { a.Engine = "SQL Server"; AnalyzeSqlServer(planText, sqlText, a); }
            else if (fmt == "pgjson") { a.Engine = "PostgreSQL"; AnalyzePostgres(planText, sqlText, a); }
            else if (fmt == "myjson") { a.Engine = "MySQL"; AnalyzeMySql(planText, sqlText, a); }
            else if (fmt == "orjson") { a.Engine = "Oracle"; AnalyzeOracle(planText, sqlText, a); }
            else
            {
                // Auto-detect by content
                if (planText.TrimStart().StartsWith("<")) { a.Engine = "SQL Server"; AnalyzeSqlServer(planText, sqlText, a); }
                else { a.Engine = "PostgreSQL"; AnalyzePostgres(planText, sqlText, a); }
            }
            // A parser that returned early (no Plan node, no query_block, empty Oracle array) has
            // set only Message; the steps below still run, so Summary ends up with the fallback
            // line.
            a.Ok = true;
            // Runs before FinalizeSummary. It inserts its MED finding at index 0, and the stable
            // severity sort keeps it ahead of other MED findings but behind any HIGH ones.
            AddCommonSelectStarFinding(sqlText, a);
            FinalizeSummary(a, sqlText);
        }
        catch (Exception ex)
        {
            // Anything already written to the Advice before the exception stays in place; only Ok
            // and Message signal the failure.
            a.Ok = false; a.Message = "Could not parse the stored plan: " + ex.Message;
        }
        return a;
    }

    // ---------------------------------------------------------------- SQL Server
    static void AnalyzeSqlServer(string xml, string sqlText, Advice a)
    {
        // Malformed XML throws here, and Analyze's catch reports it.
        var doc = XDocument.Parse(xml);
        // Matching on LocalName ignores the showplan XML namespace, so element names can be
        // written without it.
        Func<string, IEnumerable<XElement>> elements = n =>
            doc.Descendants().Where(e => e.Name.LocalName == n);

        // The total is the sum of StatementSubTreeCost over every statement in the batch. Values
        // that fail to parse are skipped, so a plan with no readable cost gives 0 and makes every
        // CostPct below 0.
        double totalCost = 0;
        foreach (var s in elements("StmtSimple"))
        {
            var c = Attr(s, "StatementSubTreeCost");
            if (c != null && double.TryParse(c, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                totalCost += v;
        }
        a.Resources.EstCost = totalCost; a.Resources.HasCost = totalCost > 0;

        // Defaults to 1 and reads only the first QueryPlan; a missing, unparsable or non-positive
        // DegreeOfParallelism keeps 1.
        int dop = 1;
        var q = elements("QueryPlan").FirstOrDefault();
        if (q != null && int.TryParse(Attr(q, "DegreeOfParallelism"), out var d) && d > 0) dop = d;
        a.Resources.Dop = dop;

        // Descendants returns document order, so operators from all statements are listed
        // depth-first, parents before children, and the Ids follow that order.
        var relops = elements("RelOp").ToList();
        double io = 0, cpu = 0;
        foreach (var r in relops)
        {
            // A failed TryParse still sets its out value to 0, so missing attributes count as zero
            // cost, IO, CPU or rows.
            double.TryParse(Attr(r, "EstimatedTotalSubtreeCost"), NumberStyles.Any, CultureInfo.InvariantCulture, out var cost);
            double.TryParse(Attr(r, "EstimateIO"), NumberStyles.Any, CultureInfo.InvariantCulture, out var io1);
            double.TryParse(Attr(r, "EstimateCPU"), NumberStyles.Any, CultureInfo.InvariantCulture, out var cpu1);
            double.TryParse(Attr(r, "EstimateRows"), NumberStyles.Any, CultureInfo.InvariantCulture, out var rows);
            io += io1; cpu += cpu1;

            var op = Attr(r, "PhysicalOp") ?? "";
            var obj = FirstObjectName(r);
            // Substring tests: "Table Scan", "Index Scan" and "Clustered Index Scan" all count as
            // scans, and "Index Seek" and "Clustered Index Seek" as seeks.
            bool scan = op.IndexOf("Scan", StringComparison.OrdinalIgnoreCase) >= 0;
            bool seek = op.IndexOf("Seek", StringComparison.OrdinalIgnoreCase) >= 0;

            // Exclusive subtree cost: this operator's own cost minus direct RelOp children's cost.
            double childrenCost = DirectChildRelOps(r).Sum(c =>
            {
                double.TryParse(Attr(c, "EstimatedTotalSubtreeCost"), NumberStyles.Any, CultureInfo.InvariantCulture, out var cc);
                return cc;
            });
            // Example: subtree cost 10 with direct children at 4 and 3 gives a self cost of 3;
            // against a total of 20 that is CostPct 15. The result is clamped at 0 if the children
            // report more than the parent.
            double selfCost = Math.Max(0, cost - childrenCost);

            a.Operators.Add(new OpRow
            {
                Id = a.Operators.Count + 1,
                Operation = op,
                Object = obj,
                EstRows = rows,
                CostPct = totalCost > 0 ? Math.Round(selfCost / totalCost * 100, 0) : 0,
                IsScan = scan,
                IsSeek = seek
            });
        }
        // The IO/CPU split comes from the summed EstimateIO and EstimateCPU, for example 0.3 IO
        // and 0.1 CPU gives 75% IO and 25% CPU. If both sums are 0, the percentages keep their
        // default of 0.
        double total = io + cpu;
        if (total > 0) { a.Resources.IoPct = (int)Math.Round(io / total * 100); a.Resources.CpuPct = 100 - a.Resources.IoPct; }

        // MemPct is a fixed marker value of 10, set only when the first MemoryGrantInfo reports a
        // positive SerialRequiredMemory. It is not a measured share.
        var mg = elements("MemoryGrantInfo").FirstOrDefault();
        if (mg != null && long.TryParse(Attr(mg, "SerialRequiredMemory"), out var mem) && mem > 0)
            a.Resources.MemPct = 10; // signal memory is in play

        // Picks the scan with the highest exclusive cost share and reports it only when that share
        // is at least 30%. When shares tie, the earliest operator wins.
        var dominant = a.Operators.Where(o => o.IsScan).OrderByDescending(o => o.CostPct).FirstOrDefault();
        if (dominant != null && dominant.CostPct >= 30)
            a.Findings.Add(new Finding { Severity = "HIGH", Title = "Dominant operator: " + dominant.Operation,
                Detail = dominant.Operation + " on " + dominant.Object + " is ~" + dominant.CostPct + "% of estimated cost. A seekable index could replace the scan if the query is selective.",
                Metric = "est. rows " + Fmt(dominant.EstRows) });

        // Every missing-index group gives a finding, HIGH at an impact of 50 or more and MED below
        // that. Metric holds the DDL, which is null when BuildSqlServerMissingIndexDdl cannot form
        // a key, and only non-empty DDL becomes a suggestion.
        foreach (var mi in elements("MissingIndexGroup"))
        {
            double.TryParse(Attr(mi, "Impact"), NumberStyles.Any, CultureInfo.InvariantCulture, out var impact);
            var ddl = BuildSqlServerMissingIndexDdl(mi);
            a.Findings.Add(new Finding { Severity = impact >= 50 ? "HIGH" : "MED",
                Title = "Missing index (impact ~" + Math.Round(impact, 0) + "%)",
                Detail = "The optimizer estimates a new index would reduce this statement's cost by ~" + Math.Round(impact, 0) + "%.",
                Metric = ddl });
            if (!string.IsNullOrEmpty(ddl)) a.IndexSuggestions.Add(ddl);
        }

        // Reads the flattened operator rows, so each Key Lookup operator in any statement adds its
        // own finding.
        foreach (var op in a.Operators.Where(o => o.Operation.IndexOf("Key Lookup", StringComparison.OrdinalIgnoreCase) >= 0))
            a.Findings.Add(new Finding { Severity = "MED", Title = "Key Lookup on " + op.Object,
                Detail = "Rows are fetched from the base table after an index seek. A covering index (INCLUDE the selected columns) removes the lookup.",
                Metric = op.CostPct + "% of cost" });

        // Any SpillToTempDb element anywhere in the document adds a single finding, however many
        // spills there are.
        if (elements("SpillToTempDb").Any())
            a.Findings.Add(new Finding { Severity = "HIGH", Title = "tempdb spill", Detail = "An operator spilled to tempdb (insufficient memory grant). Reduce row width, update statistics, or add supporting indexes.", Metric = "" });

        // The largest per-operator row estimate, truncated to a whole number; 0 when there are no
        // operators.
        a.Resources.EstRows = (long)(a.Operators.Count > 0 ? a.Operators.Max(o => o.EstRows) : 0);

        // ---- Structured tree (root = first RelOp in order) ----
        var root = elements("RelOp").FirstOrDefault();
        if (root != null)
            a.PlanTree = BuildSqlServerNode(root, totalCost);
    }

    /// <summary>Build the rendered plan tree from a SQL Server RelOp element recursively.</summary>
    static PlanNode BuildSqlServerNode(XElement relop, double totalCost)
    {
        // Attributes are re-read from the element here rather than taken from the OpRow list,
        // because the tree shows inclusive subtree cost where OpRow shows exclusive cost.
        double.TryParse(Attr(relop, "EstimatedTotalSubtreeCost"), NumberStyles.Any, CultureInfo.InvariantCulture, out var cost);
        double.TryParse(Attr(relop, "EstimateRows"), NumberStyles.Any, CultureInfo.InvariantCulture, out var rows);
        double.TryParse(Attr(relop, "EstimateIO"), NumberStyles.Any, CultureInfo.InvariantCulture, out var io);
        double.TryParse(Attr(relop, "EstimateCPU"), NumberStyles.Any, CultureInfo.InvariantCulture, out var cpu);
        var op = Attr(relop, "PhysicalOp") ?? "";
        var logical = Attr(relop, "LogicalOp") ?? "";
        var obj = FirstObjectName(relop);

        // Against a total of 20, a node whose subtree costs 10 shows 50%, so a single statement's
        // root is about 100% and children show nested shares.
        var node = new PlanNode
        {
            Op = op,
            Obj = obj,
            Rows = rows,
            CostPct = totalCost > 0 ? Math.Round(cost / totalCost * 100, 0) : 0,
            IsScan = op.IndexOf("Scan", StringComparison.OrdinalIgnoreCase) >= 0,
            IsSeek = op.IndexOf("Seek", StringComparison.OrdinalIgnoreCase) >= 0,
            Detail = "Physical: " + op
                     + (string.IsNullOrEmpty(logical) ? "" : "\nLogical: " + logical)
                     + (string.IsNullOrEmpty(obj) ? "" : "\nObject: " + obj)
                     + "\nEst. rows: " + Fmt(rows)
                     + "\nEst. subtree cost: " + Fmt(cost)
                     + "\nEst. IO: " + Fmt(io) + "  ·  Est. CPU: " + Fmt(cpu)
        };

        // Direct RelOp children only (in order)
        foreach (var child in DirectChildRelOps(relop))
            node.Children.Add(BuildSqlServerNode(child, totalCost));

        // Recursion depth equals plan depth, and each child is found by DirectChildRelOps, so
        // every RelOp under the root appears exactly once.
        return node;
    }

    /// <summary>RelOp descendants whose nearest RelOp ancestor is <paramref name="relop"/>.</summary>
    static IEnumerable<XElement> DirectChildRelOps(XElement relop)
    {
        // For each RelOp below this one, Ancestors walks upward from the parent, so the first
        // RelOp it meets is the nearest. Only those whose nearest RelOp is this element are kept,
        // which leaves out grandchildren and keeps document order.
        var list = new List<XElement>();
        foreach (var d in relop.Descendants().Where(e => e.Name.LocalName == "RelOp"))
        {
            var anc = d.Ancestors().FirstOrDefault(e => e.Name.LocalName == "RelOp");
            if (ReferenceEquals(anc, relop)) list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Builds CREATE INDEX DDL from the first MissingIndex of a group. Key columns are equality
    /// columns followed by inequality columns, and INCLUDE columns are added after them. Returns
    /// null when there is no MissingIndex or no key column.
    /// </summary>
    static string BuildSqlServerMissingIndexDdl(XElement mgrp)
    {
        var mi = mgrp.Descendants().FirstOrDefault(e => e.Name.LocalName == "MissingIndex");
        if (mi == null) return null;
        string table = Attr(mi, "Table"), schema = Attr(mi, "Schema");
        var eq = new List<string>(); var ineq = new List<string>(); var incl = new List<string>();
        foreach (var colg in mi.Descendants().Where(e => e.Name.LocalName == "ColumnGroup"))
        {
            var usage = Attr(colg, "Usage");
            foreach (var c in colg.Descendants().Where(e => e.Name.LocalName == "Column"))
            {
                var name = Attr(c, "Name") ?? "";
                // Usage values are compared case-sensitively; columns with any other usage are
                // dropped.
                if (usage == "EQUALITY") eq.Add(name);
                else if (usage == "INEQUALITY") ineq.Add(name);
                else if (usage == "INCLUDE") incl.Add(name);
            }
        }
        var key = eq.Concat(ineq).ToList();
        if (key.Count == 0) return null;
        // Example: Table "[Orders]" with equality column "[CustomerId]" and inequality column
        // "[OrderDate]" gives IX_Orders_CustomerId_OrderDate, with brackets trimmed and spaces
        // removed. A missing table becomes "tbl", and the name is cut to 120 characters.
        string idxName = "IX_" + (table ?? "tbl").Trim('[', ']') + "_" + string.Join("_", key.Select(c => c.Trim('[', ']'))).Replace(" ", "");
        if (idxName.Length > 120) idxName = idxName.Substring(0, 120);
        // Schema, table and key column names are inserted exactly as the attributes give them,
        // with their brackets, and only the generated index name is wrapped in new brackets.
        string ddl = "CREATE INDEX [" + idxName + "] ON " + schema + "." + table + " (" + string.Join(", ", key) + ")";
        if (incl.Count > 0) ddl += " INCLUDE (" + string.Join(", ", incl) + ")";
        return ddl + ";";
    }

    // ---------------------------------------------------------------- PostgreSQL
    static void AnalyzePostgres(string json, string sqlText, Advice a)
    {
        // The JsonElements used below, including those passed to BuildPgNode, belong to this
        // document and are valid only until it is disposed at the end of the method, so the tree
        // must be built inside this method.
        using var doc = JsonDocument.Parse(json);
        var root = ExtractPgRootPlan(doc.RootElement);
        // Returns with Resources, Operators and PlanTree empty; FinalizeSummary then has nothing
        // to chain.
        if (root == null) { a.Message = "Plan JSON had no Plan node."; return; }
        var plan = root.Value;

        // The root node's Total Cost is inclusive of the whole plan, so it is the denominator for
        // every percentage below.
        double totalCost = GetD(plan, "Total Cost");
        a.Resources.EstCost = totalCost; a.Resources.HasCost = totalCost > 0;
        a.Resources.EstRows = (long)GetD(plan, "Plan Rows");

        var list = new List<JsonElement>();
        // Pre-order flattening puts parents before children, so Ids run depth-first from the root.
        FlattenPg(plan, list);

        foreach (var n in list)
        {
            var nodeType = GetS(n, "Node Type");
            var total = GetD(n, "Total Cost");
            var rowsEst = GetD(n, "Plan Rows");
            var rel = GetS(n, "Relation Name");
            var idxName = GetS(n, "Index Name");
            // Only "Seq Scan" counts as a scan, and "Index Scan" and "Index Only Scan" count as
            // seeks; node types such as Bitmap Heap Scan are neither.
            bool scan = nodeType.IndexOf("Seq Scan", StringComparison.OrdinalIgnoreCase) >= 0;
            bool seek = nodeType.IndexOf("Index Scan", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        nodeType.IndexOf("Index Only", StringComparison.OrdinalIgnoreCase) >= 0;
            string obj = !string.IsNullOrEmpty(idxName) ? rel + " / " + idxName : rel;

            // Exclusive subtree cost: this node's own cost minus direct child nodes' cost.
            double childCost = 0;
            if (n.ValueKind == JsonValueKind.Object && n.TryGetProperty("Plans", out var childrenArr) && childrenArr.ValueKind == JsonValueKind.Array)
                foreach (var c in childrenArr.EnumerateArray()) childCost += GetD(c, "Total Cost");
            // Example: a Hash Join with total 100 whose children total 40 and 30 has a self cost
            // of 30; against a root total of 200 that is 15%.
            double selfCost = Math.Max(0, total - childCost);

            a.Operators.Add(new OpRow
            {
                Id = a.Operators.Count + 1,
                Operation = nodeType,
                Object = obj,
                EstRows = rowsEst,
                CostPct = totalCost > 0 ? Math.Round(selfCost / totalCost * 100, 0) : 0,
                IsScan = scan,
                IsSeek = seek
            });

            if (scan && !string.IsNullOrEmpty(rel))
            {
                double est = GetD(n, "Plan Rows");
                // Severity compares the node's inclusive cost with the root cost, with a floor of
                // 1 to avoid dividing by zero. A scan costing 60 under a root of 150 is 0.4, so
                // HIGH.
                a.Findings.Add(new Finding { Severity = (total / Math.Max(totalCost, 1)) >= 0.3 ? "HIGH" : "MED",
                    Title = "Sequential Scan on " + rel,
                    Detail = "PostgreSQL reads the whole table. If the query is selective, an index on the filtered/joined column(s) enables an Index Scan.",
                    Metric = "est rows " + Fmt(est) + " · cost " + Fmt(total) });
                // A suggestion is added only when a column can be read from the node's Filter
                // text. The column part of the index name is passed through Clean, while the
                // relation name is used as given.
                string filterCol = GuessFilterColumn(GetS(n, "Filter"));
                if (!string.IsNullOrEmpty(filterCol))
                    a.IndexSuggestions.Add("CREATE INDEX ix_" + rel + "_" + Clean(filterCol) + " ON " + rel + " (" + filterCol + ");");
            }
            // The threshold is the loop's own estimated output rows, not its inputs.
            if (nodeType.IndexOf("Nested Loop", StringComparison.OrdinalIgnoreCase) >= 0 && GetD(n, "Plan Rows") > 100000)
                a.Findings.Add(new Finding { Severity = "MED", Title = "Large Nested Loop", Detail = "A nested loop over many rows can be slow; a hash/merge join may be cheaper. Check that statistics are current (ANALYZE).", Metric = "" });
        }

        // Heuristic: the exclusive shares of all scan and seek nodes are treated as IO, capped at
        // 100, and the remainder is reported as CPU.
        double ioPct = a.Operators.Where(o => o.IsScan || o.IsSeek).Sum(o => o.CostPct);
        a.Resources.IoPct = (int)Math.Min(100, Math.Round(ioPct));
        a.Resources.CpuPct = 100 - a.Resources.IoPct;
        // Substring matching also catches "Hash Join", "HashAggregate" and "Incremental Sort";
        // MemPct 15 is only a marker that memory-using nodes are present.
        if (list.Any(n => GetS(n, "Node Type").IndexOf("Sort", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          GetS(n, "Node Type").IndexOf("Hash", StringComparison.OrdinalIgnoreCase) >= 0))
            a.Resources.MemPct = 15;

        // ---- Structured tree (root = plan) ----
        a.PlanTree = BuildPgNode(plan, totalCost);
    }

    /// <summary>Build the rendered plan tree from a PostgreSQL plan node recursively.</summary>
    static PlanNode BuildPgNode(JsonElement n, double totalCost)
    {
        // Same scan/seek and object rules as AnalyzePostgres, applied recursively to build the
        // display tree.
        var nodeType = GetS(n, "Node Type");
        var total = GetD(n, "Total Cost");
        var rows = GetD(n, "Plan Rows");
        var rel = GetS(n, "Relation Name");
        var idxName = GetS(n, "Index Name");
        string obj = !string.IsNullOrEmpty(idxName) ? rel + " / " + idxName : rel;
        bool scan = nodeType.IndexOf("Seq Scan", StringComparison.OrdinalIgnoreCase) >= 0;
        bool seek = nodeType.IndexOf("Index Scan", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nodeType.IndexOf("Index Only", StringComparison.OrdinalIgnoreCase) >= 0;

        // CostPct here uses the inclusive Total Cost, so the root is 100% whenever totalCost is
        // positive.
        var node = new PlanNode
        {
            Op = nodeType,
            Obj = obj,
            Rows = rows,
            CostPct = totalCost > 0 ? Math.Round(total / totalCost * 100, 0) : 0,
            IsScan = scan,
            IsSeek = seek,
            Detail = "Node: " + nodeType
                     + (string.IsNullOrEmpty(obj) ? "" : "\nRelation: " + obj)
                     + "\nEst. rows: " + Fmt(rows)
                     + "\nStartup cost: " + Fmt(GetD(n, "Startup Cost"))
                     + "\nTotal cost: " + Fmt(total)
                     + (string.IsNullOrEmpty(GetS(n, "Filter")) ? "" : "\nFilter: " + GetS(n, "Filter"))
        };

        // Children are added in the order of the "Plans" array; leaf nodes have no such property
        // and end the recursion.
        if (n.ValueKind == JsonValueKind.Object && n.TryGetProperty("Plans", out var childrenArr) && childrenArr.ValueKind == JsonValueKind.Array)
            foreach (var c in childrenArr.EnumerateArray())
                node.Children.Add(BuildPgNode(c, totalCost));

        return node;
    }

    /// <summary>EXPLAIN (FORMAT JSON) returns an array with one object containing "Plan".</summary>
    static JsonElement? ExtractPgRootPlan(JsonElement top)
    {
        // Only the first array element is inspected. A bare object holding "Plan" is also
        // accepted, and anything else returns null.
        if (top.ValueKind == JsonValueKind.Array && top.GetArrayLength() > 0)
        {
            var first = top[0];
            if (first.ValueKind == JsonValueKind.Object && first.TryGetProperty("Plan", out var planArr))
                return planArr;
        }
        if (top.ValueKind == JsonValueKind.Object && top.TryGetProperty("Plan", out var plan))
            return plan;
        return null;
    }

    static void FlattenPg(JsonElement node, List<JsonElement> outList)
    {
        // Adds the node before recursing, which gives pre-order; non-object nodes are added but
        // have no children.
        outList.Add(node);
        if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("Plans", out var kids) && kids.ValueKind == JsonValueKind.Array)
            foreach (var c in kids.EnumerateArray()) FlattenPg(c, outList);
    }

    // -------------------------------------------------------------------- MySQL
    static void AnalyzeMySql(string json, string sqlText, Advice a)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // EXPLAIN FORMAT=JSON output is expected as an object with a query_block property;
        // anything else stops the MySQL analysis with a message.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("query_block", out var qb)) {
            a.Message = "Plan JSON had no query_block."; return;
        }

        double totalCost = 0;
        // GetS returns number values as raw text, so query_cost parses whether it is stored as a
        // JSON string or a number. A failed parse leaves totalCost at 0.
        if (qb.ValueKind == JsonValueKind.Object && qb.TryGetProperty("cost_info", out var ci) && ci.ValueKind == JsonValueKind.Object)
            double.TryParse(GetS(ci, "query_cost"), NumberStyles.Any, CultureInfo.InvariantCulture, out totalCost);
        a.Resources.EstCost = totalCost; a.Resources.HasCost = totalCost > 0;

        // Collect table access entries from nested_loop / table (EXPLAIN FORMAT=JSON structure)
        var tables = new List<JsonElement>();
        CollectMySqlTables(qb, tables);

        // Percentages below are shares of the summed table read_cost, not of query_cost. For
        // example, read costs of 30 and 10 give 75% and 25%.
        double totalRead = 0;
        foreach (var t in tables)
        {
            if (t.ValueKind == JsonValueKind.Object && t.TryGetProperty("cost_info", out var tci))
                totalRead += GetD(tci, "read_cost");
        }

        foreach (var t in tables)
        {
            var tableName = GetS(t, "table_name");
            var access = GetS(t, "access_type");        // ALL, index, range, ref, eq_ref, const
            var key = GetS(t, "key");
            var rowsPerScan = GetD(t, "rows_examined_per_scan");
            var readCost = 0.0;
            if (t.ValueKind == JsonValueKind.Object && t.TryGetProperty("cost_info", out var tci))
                readCost = GetD(tci, "read_cost");

            // "index" (full index scan) is neither a scan nor a seek here; it gets its own finding
            // further down.
            bool fullScan = access.Equals("ALL", StringComparison.OrdinalIgnoreCase);
            bool indexUse = access.Equals("eq_ref", StringComparison.OrdinalIgnoreCase) ||
                            access.Equals("ref", StringComparison.OrdinalIgnoreCase) ||
                            access.Equals("const", StringComparison.OrdinalIgnoreCase) ||
                            access.Equals("range", StringComparison.OrdinalIgnoreCase);

            a.Operators.Add(new OpRow
            {
                Id = a.Operators.Count + 1,
                Operation = MySqlAccessLabel(access),
                Object = string.IsNullOrEmpty(key) ? tableName : tableName + " / " + key,
                EstRows = rowsPerScan,
                CostPct = totalRead > 0 ? Math.Round(readCost / totalRead * 100, 0) : 0,
                IsScan = fullScan,
                IsSeek = indexUse
            });

            if (fullScan)
            {
                // HIGH when more than 10000 rows are examined per scan. The read cost is added to
                // the metric only when it is positive.
                a.Findings.Add(new Finding { Severity = rowsPerScan > 10000 ? "HIGH" : "MED",
                    Title = "Full table scan on " + tableName,
                    Detail = "MySQL reads every row (access_type = ALL). Add an index on the WHERE/JOIN column(s) to enable a ref/range access path.",
                    Metric = "rows/scan " + Fmt(rowsPerScan) + (readCost > 0 ? " · read cost " + Fmt(readCost) : "") });
                // If a key was chosen poorly or missing, suggest an index on referenced columns
                string colHint = FirstUsedKeyColumn(t);
                if (!string.IsNullOrEmpty(colHint))
                    a.IndexSuggestions.Add("CREATE INDEX ix_" + tableName + "_" + Clean(colHint) + " ON " + tableName + " (" + colHint + ");");
            }
            if (access.Equals("index", StringComparison.OrdinalIgnoreCase))
                a.Findings.Add(new Finding { Severity = "MED", Title = "Full index scan on " + tableName,
                    Detail = "The whole index is scanned. A more selective index or a covering index may allow a range/ref access instead.",
                    Metric = "" });
        }

        // Fixed 80/20 IO/CPU split, not derived from the plan.
        a.Resources.IoPct = 80; a.Resources.CpuPct = 20;
        a.Resources.EstRows = (long)(a.Operators.Count > 0 ? a.Operators.Max(o => o.EstRows) : 0);
    }

    static void CollectMySqlTables(JsonElement node, List<JsonElement> outList)
    {
        // Walks every nested object and array element. A property named "table" is collected and
        // not searched further, so the list holds table entries in JSON order and nested tables
        // inside a collected one are not visited.
        if (node.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in node.EnumerateObject())
        {
            if (prop.Name == "table" && prop.Value.ValueKind == JsonValueKind.Object)
            {
                outList.Add(prop.Value);
                continue;
            }
            if (prop.Value.ValueKind == JsonValueKind.Object)
                CollectMySqlTables(prop.Value, outList);
            else if (prop.Value.ValueKind == JsonValueKind.Array)
                foreach (var el in prop.Value.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.Object)
                        CollectMySqlTables(el, outList);
        }
    }

    /// <summary>
    /// Case-insensitive mapping; an unknown access type is returned unchanged, and null or empty
    /// becomes "Access".
    /// </summary>
    static string MySqlAccessLabel(string access) => (access ?? "").ToLowerInvariant() switch
    {
        "all" => "Full Table Scan",
        "index" => "Full Index Scan",
        "range" => "Index Range Scan",
        "ref" => "Index Lookup (ref)",
        "eq_ref" => "Unique Index Lookup",
        "const" => "Const",
        _ => string.IsNullOrEmpty(access) ? "Access" : access
    };

    /// <summary>
    /// Returns the first non-empty element of used_key_parts, using string values as they are and
    /// other kinds as raw JSON text. Returns null when the array is missing or holds no usable
    /// value.
    /// </summary>
    static string FirstUsedKeyColumn(JsonElement t)
    {
        if (t.ValueKind == JsonValueKind.Object && t.TryGetProperty("used_key_parts", out var kp) && kp.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in kp.EnumerateArray())
            {
                var s = el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText();
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        return null;
    }

    // -------------------------------------------------------------------- Oracle
    static void AnalyzeOracle(string json, string sqlText, Advice a)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Each array element is one plan step with id, optional parent, cost, op, opt, object,
        // rows and predicate fields.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0) { a.Message = "Oracle plan JSON was empty."; return; }

        // Oracle's JSON is flat per step with "parent" pointers
        var cost = new Dictionary<double, double>();
        var hasCost = new Dictionary<double, bool>();
        var children = new Dictionary<double, List<double>>();
        foreach (var el in root.EnumerateArray())
        {
            double id = GetD(el, "id");
            // A step counts as costed only when "cost" exists and is not JSON null; a costed step
            // with value 0 keeps 0 rather than being summed from children.
            bool hc = el.TryGetProperty("cost", out var c) && c.ValueKind != JsonValueKind.Null;
            hasCost[id] = hc;
            cost[id] = hc ? GetD(el, "cost") : 0;
            if (el.TryGetProperty("parent", out var pp) && pp.ValueKind != JsonValueKind.Null)
            {
                double pid = GetD(el, "parent");
                // Steps with no parent or a null parent become roots and are never added to any
                // child list.
                if (!children.TryGetValue(pid, out var kids)) children[pid] = kids = new List<double>();
                kids.Add(id);
            }
        }

        // Steps without a cost take the sum of their children's cost (deepest ids first).
        var subtree = new Dictionary<double, double>();
        // Descending ids fill children before parents when children have larger ids. Example: step
        // 1 without cost, with children 2 (cost 5) and 3 (cost 7), gets 12. A child not yet in
        // subtree counts as 0.
        foreach (var id in cost.Keys.OrderByDescending(x => x))
        {
            if (hasCost[id]) subtree[id] = cost[id];
            else
            {
                double sum = 0;
                if (children.TryGetValue(id, out var kids))
                    foreach (var k in kids) sum += subtree.TryGetValue(k, out var kc) ? kc : 0;
                subtree[id] = sum;
            }
        }

        // The largest subtree cost is taken as the plan total, which is normally the root step.
        double totalCost = subtree.Count > 0 ? subtree.Values.Max() : 0;
        a.Resources.EstCost = totalCost; a.Resources.HasCost = totalCost > 0;

        foreach (var el in root.EnumerateArray())
        {
            var op = GetS(el, "op");
            var opt = GetS(el, "opt");
            var obj = GetS(el, "object");
            var rows = GetD(el, "rows");
            double id = GetD(el, "id");
            // Every id read in the first loop is in subtree, so the fallback to the raw cost
            // applies only to ids not seen there.
            double stepCost = subtree.TryGetValue(id, out var sc) ? sc : GetD(el, "cost");
            var isScan = (op.IndexOf("TABLE ACCESS", StringComparison.OrdinalIgnoreCase) >= 0 && opt.IndexOf("FULL", StringComparison.OrdinalIgnoreCase) >= 0) ||
                         op.IndexOf("FAST FULL SCAN", StringComparison.OrdinalIgnoreCase) >= 0;
            // Index range or unique scans and TABLE ACCESS BY ROWID count as seeks; full table
            // access or a fast full index scan counts as a scan.
            var isSeek = (op.IndexOf("INDEX", StringComparison.OrdinalIgnoreCase) >= 0 &&
                          (opt.IndexOf("RANGE SCAN", StringComparison.OrdinalIgnoreCase) >= 0 || opt.IndexOf("UNIQUE SCAN", StringComparison.OrdinalIgnoreCase) >= 0)) ||
                         (op.IndexOf("TABLE ACCESS", StringComparison.OrdinalIgnoreCase) >= 0 && opt.IndexOf("ROWID", StringComparison.OrdinalIgnoreCase) >= 0);

            // Exclusive cost: this step's cost minus its direct children's cost.
            double childSum = 0;
            if (children.TryGetValue(id, out var kids))
                foreach (var k in kids) childSum += subtree.TryGetValue(k, out var kc) ? kc : 0;
            // Example: the costless step 1 above has subtree 12 and children 5 and 7, so its own
            // cost is 0 and the children carry the percentages.
            double selfCost = Math.Max(0, stepCost - childSum);

            // Operation joins op and option, for example "TABLE ACCESS FULL"; Trim removes the
            // trailing space when opt is empty.
            a.Operators.Add(new OpRow { Id = a.Operators.Count + 1, Operation = (op + " " + opt).Trim(), Object = obj, EstRows = rows,
                CostPct = totalCost > 0 ? Math.Round(selfCost / totalCost * 100, 0) : 0, IsScan = isScan, IsSeek = isSeek });

            if (isScan && !string.IsNullOrEmpty(obj))
            {
                // HIGH when the step's estimated rows exceed 100000.
                a.Findings.Add(new Finding { Severity = rows > 100000 ? "HIGH" : "MED",
                    Title = "Full table scan on " + obj,
                    Detail = "Oracle reads the full table/segment. If selective, an index on the predicate column(s) enables INDEX RANGE SCAN + TABLE ACCESS BY ROWID.",
                    Metric = "rows " + Fmt(rows) + " · cost " + Fmt(stepCost) });
                // Guess indexed predicate column from access predicates
                string predCol = GuessFilterColumn(GetS(el, "access") + " " + GetS(el, "filter"));
                if (!string.IsNullOrEmpty(predCol))
                    a.IndexSuggestions.Add("CREATE INDEX ix_" + Clean(obj) + "_" + Clean(predCol) + " ON " + obj + " (" + predCol + ");");
            }
        }

        // Fixed 85/15 split. No PlanTree is built for Oracle or MySQL, so FinalizeSummary chains
        // their operators instead.
        a.Resources.IoPct = 85; a.Resources.CpuPct = 15;
        a.Resources.EstRows = (long)(a.Operators.Count > 0 ? a.Operators.Max(o => o.EstRows) : 0);
    }

    // ---------------------------------------------------------------- shared
    static double GetD(JsonElement el, string key)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var p) ? (p.ValueKind == JsonValueKind.Number ? (p.TryGetDouble(out var k) ? k : 0) : (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0)) : 0;

    /// <summary>
    /// Never returns null: a missing key, a non-object element, null, an object or an array all
    /// give "", numbers give their raw JSON text and booleans give "true" or "false". This lets
    /// callers use IndexOf and Equals directly.
    /// </summary>
    static string GetS(JsonElement el, string key)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out var p)) return "";
        return p.ValueKind switch
        {
            JsonValueKind.String => p.GetString() ?? "",
            JsonValueKind.Number => p.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => ""
        };
    }

    static void AddCommonSelectStarFinding(string sqlText, Advice a)
    {
        if (string.IsNullOrEmpty(sqlText)) return;
        var t = sqlText.TrimStart();
        // Three patterns: text starting with "SELECT *", "SELECT" then newline then "*" anywhere,
        // or "SELECT" followed by two spaces and "*" anywhere.
        if (t.StartsWith("SELECT *", StringComparison.OrdinalIgnoreCase) ||
            t.IndexOf("SELECT\n*", StringComparison.OrdinalIgnoreCase) >= 0 ||
            t.ToUpperInvariant().Contains("SELECT  *"))
        {
            // Inserted at the front so that, after the stable severity sort, it leads the other
            // MED findings.
            a.Findings.Insert(0, new Finding { Severity = "MED", Title = "SELECT *",
                Detail = "Selecting all columns increases IO and prevents covering indexes. List only the columns you actually use.",
                Metric = "" });
            a.RewriteTitle = "Replace SELECT * with explicit columns"; a.RewriteNote =
                "Reduces row width and enables covering indexes. Column list shown is a placeholder — replace with the columns your code consumes. Logic is preserved.";
            a.RewriteSql = BuildSelectListRewrite(sqlText);
        }
    }

    static string BuildSelectListRewrite(string sqlText)
    {
        // Keeps the text from the first upper-cased "FROM" onward. When it is not found, or found
        // at position 0, the placeholder tail "FROM ..." is used.
        int from = sqlText.ToUpperInvariant().IndexOf("FROM");
        var tail = from > 0 ? sqlText.Substring(from) : "FROM ...";
        return "SELECT /* list only needed columns, e.g. */ col1, col2, col3\n" + tail;
    }

    static void FinalizeSummary(Advice a, string sqlText)
    {
        // Summary lines are added in a fixed order: dominant operator, scan count, cost, then
        // suggestion count, with a fallback line only when none apply.
        var scans = a.Operators.Where(o => o.IsScan).ToList();
        // Highest exclusive cost share overall, scans or not; when shares tie, the first in
        // Operators wins.
        var top = a.Operators.OrderByDescending(o => o.CostPct).FirstOrDefault();
        if (top != null) a.Summary.Add("Dominant operator: " + top.Operation + " on " + top.Object + " (~" + top.CostPct + "% of estimated cost).");
        if (scans.Count > 0) a.Summary.Add(scans.Count + " scan operator(s) detected" + (a.IndexSuggestions.Count > 0 ? " — indexing / reading less data helps most." : "."));
        // The IO/CPU part is printed only when IoPct is positive, so a SQL Server plan with no IO
        // or CPU estimates shows the cost alone.
        if (a.Resources.HasCost) a.Summary.Add("Estimated cost " + Fmt(a.Resources.EstCost) + (a.Resources.IoPct > 0 ? ", " + a.Resources.IoPct + "% IO / " + a.Resources.CpuPct + "% CPU." : "."));
        if (a.IndexSuggestions.Count > 0) a.Summary.Add(a.IndexSuggestions.Count + " index suggestion(s) below (validate before applying).");
        if (a.Summary.Count == 0) a.Summary.Add("No obvious inefficiencies detected in the captured plan.");
        // Order findings by severity
        var order = new Dictionary<string, int> { { "HIGH", 0 }, { "MED", 1 }, { "INFO", 2 } };
        a.Findings = a.Findings.OrderBy(f => order.TryGetValue(f.Severity, out var r) ? r : 3).ToList();
        // Exact-string de-duplication that keeps the first occurrence; the count in the summary
        // line above is taken before this step.
        a.IndexSuggestions = a.IndexSuggestions.Distinct().ToList();

        // If no tree was built by the parser, synthesize a flat linear chain from
        // the operator list (left-to-right).
        if (a.PlanTree == null && a.Operators.Count > 0)
        {
            PlanNode first = null, prev = null;
            foreach (var op in a.Operators)
            {
                var node = new PlanNode
                {
                    Op = op.Operation,
                    Obj = op.Object,
                    Rows = op.EstRows,
                    CostPct = op.CostPct,
                    IsScan = op.IsScan,
                    IsSeek = op.IsSeek,
                    Detail = "Operation: " + op.Operation
                             + (string.IsNullOrEmpty(op.Object) ? "" : "\nObject: " + op.Object)
                             + "\nEst. rows: " + Fmt(op.EstRows)
                             + "\nCost: " + op.CostPct + "%"
                };
                if (first == null) first = node;
                else prev.Children.Add(node);
                prev = node;
            }
            a.PlanTree = first;
        }
    }

    /// <summary>
    /// Matches the attribute by local name and returns null when it is absent; int.TryParse and
    /// double.TryParse return false for null, so callers fall back to their defaults.
    /// </summary>
    static string Attr(XElement e, string name) => e.Attributes().FirstOrDefault(x => x.Name.LocalName == name)?.Value;

    static string FirstObjectName(XElement relop)
    {
        // Takes the first Object anywhere under the operator, including under nested child
        // operators, so an operator with no object of its own can show a descendant's table.
        var o = relop.Descendants().FirstOrDefault(e => e.Name.LocalName == "Object");
        if (o == null) return "";
        var table = Attr(o, "Table") ?? ""; var idx = Attr(o, "Index") ?? "";
        var t = table.Trim('[', ']'); var i = idx.Trim('[', ']');
        // Brackets are trimmed from both names, and the result is "table · index" or just the
        // table when there is no index.
        return string.IsNullOrEmpty(i) ? t : t + " · " + i;
    }

    static string GuessFilterColumn(string predicate)
    {
        // Null or empty predicate text gives null, so the caller adds no suggestion.
        if (string.IsNullOrEmpty(predicate)) return null;
        // Takes the first identifier followed by =, < or >, then drops any qualifier. Example:
        // "t.customer_id = 5" gives customer_id. PostgreSQL casts and Oracle's quotes are removed
        // first, so "((status)::text = 'x'::text)" gives status and "\"O\".\"STATUS\"='X'" gives
        // STATUS. With no match it returns null, and no index is suggested.
        var m = Regex.Match(Regex.Replace(predicate, @"::[A-Za-z_][\w ]*|""", ""), @"([A-Za-z_][A-Za-z0-9_\.]*)\)*\s*[=<>]");
        if (m.Success)
        {
            string col = m.Groups[1].Value;
            int dot = col.LastIndexOf('.'); if (dot >= 0) col = col.Substring(dot + 1);
            return col;
        }
        return null;
    }

    /// <summary>Extract a short, safe identifier from a SQL text for generating safe index names.</summary>
    static string Clean(string s)
    {
        // Keeps only letters, digits and underscores, so "ORDERS.STATUS" becomes "ORDERSSTATUS";
        // empty input or a result with no kept characters gives "col".
        if (string.IsNullOrEmpty(s)) return "col";
        var sb = new StringBuilder();
        foreach (var ch in s) if (char.IsLetterOrDigit(ch) || ch == '_') sb.Append(ch);
        return sb.Length == 0 ? "col" : sb.ToString();
    }

    /// <summary>
    /// Example: 1234567 gives "1.2M", 1500 gives "1.5K" and 12.345 gives "12.35".
    /// </summary>
    static string Fmt(double d)
    {
        if (d >= 1000000) return Math.Round(d / 1000000, 1) + "M";
        if (d >= 1000) return Math.Round(d / 1000, 1) + "K";
        return Math.Round(d, 2).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Percentages and markers filled by the engine parsers. IoPct and CpuPct add up to 100
    /// whenever they are set.
    /// </summary>
    public class ResProfile
    {
        public int IoPct, CpuPct, MemPct, NetPct;
        /// <summary>
        /// Only the SQL Server parser changes this; the other engines keep 1.
        /// </summary>
        public int Dop = 1;
        public double EstCost;
        public long EstRows;
        public long LogicalReads;
        public bool HasCost;
    }

    /// <summary>
    /// Id is the 1-based position in Advice.Operators. CostPct is the operator's exclusive share of
    /// the plan total, rounded to a whole percent.
    /// </summary>
    public class OpRow
    {
        public int Id; public string Operation = ""; public string Object;
        public double EstRows, ActRows, CostPct;
        public bool IsScan, IsSeek;
    }

    public class Finding
    {
        /// <summary>
        /// Severity is expected to be HIGH, MED or INFO, which FinalizeSummary ranks 0, 1, 2; any
        /// other value sorts last.
        /// </summary>
        public string Severity = "INFO"; public string Title = ""; public string Detail = ""; public string Metric;
    }
}
