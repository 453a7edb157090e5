// Stand-in for SQL Server: SET SHOWPLAN_XML ON, where a batch is not run but answered with the
// showplan document of the stand-in's own plan for it.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class Engine
{
    private static readonly XNamespace Sp = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";
    private bool _showplan;

    /// <summary>One row, one document: a StmtSimple for each statement, with the plan of those that read tables.</summary>
    private void Showplan(BlockStmt block)
    {
        var statements = new XElement(Sp + "Statements");
        foreach (var q in Flatten(block).OfType<SqlStmt>().Where(q => q.Tokens.Count > 0))
        {
            var st = new XElement(Sp + "StmtSimple", new XAttribute("StatementText", Lexer.Render(q.Tokens)),
                new XAttribute("StatementId", statements.Elements().Count() + 1), new XAttribute("StatementType", q.Tokens[0].Upper));
            if (q.Tokens[0].Upper is "SELECT" or "WITH" or "INSERT" or "UPDATE" or "DELETE")
            {
                var root = Plan(q.Tokens);
                st.Add(new XAttribute("StatementSubTreeCost", root.Attribute("EstimatedTotalSubtreeCost").Value), new XAttribute("StatementEstRows", root.Attribute("EstimateRows").Value),
                    new XElement(Sp + "QueryPlan", new XAttribute("DegreeOfParallelism", 1), root));
                int id = 0;
                foreach (var r in root.DescendantsAndSelf(Sp + "RelOp")) r.SetAttributeValue("NodeId", id++);
            }
            statements.Add(st);
        }
        // Version and Build are fixed strings here, whereas SQL Server writes those of the server
        // that made the plan.
        var doc = new XElement(Sp + "ShowPlanXML", new XAttribute("Version", "1.564"), new XAttribute("Build", "16.0.1000.6"),
            new XElement(Sp + "BatchSequence", new XElement(Sp + "Batch", statements)));
        AddResult(new[] { ("Microsoft SQL Server 2005 XML Showplan", SqlKind.NVarChar) }, new List<object[]> { new object[] { doc.ToString(SaveOptions.DisableFormatting) } });
    }

    private static IEnumerable<Stmt> Flatten(Stmt s) => s is BlockStmt b ? b.Body.SelectMany(Flatten) : new[] { s };

    /// <summary>
    /// The statement's table reads as SQLite's EXPLAIN QUERY PLAN gives them (SCAN or SEARCH, with
    /// the index used), joined by nested loops in its order. Estimates: a scan reads the table's
    /// rows, a seek the rows per value of its first key column; costs follow SQL Server's per-page
    /// and per-row figures, taking about a hundred rows a page.
    /// </summary>
    private XElement Plan(List<Token> tokens)
    {
        tokens = Rewriter.SelectAliases(tokens);
        var reads = new List<(string Op, string[] Name, string Index, double Rows)>();
        using (var cmd = Command(tokens))
        {
            cmd.CommandText = "EXPLAIN QUERY PLAN " + cmd.CommandText;
            var details = new List<string>();
            try { using var r = cmd.ExecuteReader(); while (r.Read()) details.Add(r.GetString(3)); }
            catch (SqliteException e) { throw Map(e, cmd.CommandText); }
            foreach (var d in details)
            {
                var m = Regex.Match(d, @"^(SCAN|SEARCH) (\S+)(?: AS \S+)? ?(?:USING (AUTOMATIC )?(?:COVERING )?(?:INDEX ?(\S*)|INTEGER PRIMARY KEY|PRIMARY KEY))?(?: \((\w+)=)?");
                var table = m.Success ? TableTokens(tokens, m.Groups[2].Value) : null;
                if (table == null) continue;
                // Row estimates come from running COUNT(*) and COUNT(DISTINCT) against the table's
                // data while the plan is made, where SQL Server's estimates come from its
                // statistics and cardinality estimator.
                double rows = Convert.ToDouble(Scalar(Lexer.Lex("COUNT(*) FROM").Concat(table).ToList()), CultureInfo.InvariantCulture);
                bool seek = m.Groups[1].Value == "SEARCH" && !m.Groups[3].Success;
                if (seek && m.Groups[5].Success)
                    rows = m.Groups[5].Value == "rowid" ? 1 : rows / Math.Max(1, Convert.ToDouble(Scalar(Lexer.Lex("COUNT(DISTINCT [" + m.Groups[5].Value + "]) FROM").Concat(table).ToList()), CultureInfo.InvariantCulture));
                var index = m.Groups[3].Success || !m.Groups[4].Success || m.Groups[4].Value.Length == 0 ? null : m.Groups[4].Value;
                var op = seek ? (index == null ? "Clustered Index Seek" : "Index Seek") : index == null ? "Table Scan" : "Index Scan";
                reads.Add((op, table.Where(x => x.Kind != Tk.Dot).Select(x => x.Text).Prepend("dbo").TakeLast(2).ToArray(), index, Math.Max(1, Math.Round(rows))));
            }
        }
        if (reads.Count == 0) return RelOp("Constant Scan", 1, 0, 0.0000011, 0.0000011, new XElement(Sp + "ConstantScan"));
        XElement root = null;
        double outRows = 0, cost = 0;
        foreach (var (op, name, index, rows) in reads)
        {
            // The I/O and CPU figures come only from the row count, with no page counts or cached
            // state, so equal row counts always give equal costs.
            double io = op.EndsWith("Seek") ? 0.003125 : 0.003125 + 0.000740741 * Math.Max(0, Math.Ceiling(rows / 100) - 1), cpu = 0.0001581 + 0.0000011 * (rows - 1);
            var obj = new XElement(Sp + "Object", new XAttribute("Database", "[" + CurrentDb + "]"), new XAttribute("Schema", "[" + name[0] + "]"), new XAttribute("Table", "[" + name[1] + "]"));
            if (index != null) obj.Add(new XAttribute("Index", "[" + index + "]"));
            // the inner side of a nested loop runs once for each outer row
            double runs = root == null ? 1 : Math.Max(1, outRows), total = (io + cpu) * runs;
            var read = RelOp(op, rows, io, cpu, total, new XElement(Sp + (op == "Table Scan" ? "TableScan" : "IndexScan"), new XAttribute("Ordered", op.EndsWith("Seek") ? 1 : 0), obj));
            if (root == null) { root = read; outRows = rows; cost = total; continue; }
            outRows *= rows;
            cost += total + 0.00000418 * runs;
            root = RelOp("Nested Loops", outRows, 0, 0.00000418 * runs, cost, new XElement(Sp + "NestedLoops", new XAttribute("Optimized", 0), root, read));
            root.SetAttributeValue("LogicalOp", "Inner Join");
        }
        return root;
    }

    private static XElement RelOp(string op, double rows, double io, double cpu, double total, XElement body) => new(Sp + "RelOp",
        new XAttribute("PhysicalOp", op), new XAttribute("LogicalOp", op), new XAttribute("EstimateRows", G(rows)), new XAttribute("EstimateIO", G(io)),
        new XAttribute("EstimateCPU", G(cpu)), new XAttribute("EstimatedTotalSubtreeCost", G(total)), new XAttribute("Parallel", 0), new XAttribute("EstimatedExecutionMode", "Row"), body);

    private static string G(double v) => v.ToString("G7", CultureInfo.InvariantCulture);

    /// <summary>The name tokens of the table a FROM or JOIN item names, found by its name or its alias.</summary>
    private static List<Token> TableTokens(List<Token> t, string name)
    {
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (!(t[i].Is("FROM") || t[i].Is("JOIN") || t[i].Is("UPDATE") || t[i].Is("INTO") || t[i].Kind == Tk.Comma)) continue;
            int e = i + 1;
            if (t[e].Kind is not (Tk.Word or Tk.QuotedIdent or Tk.Temp)) continue;
            while (e + 2 < t.Count && t[e + 1].Kind == Tk.Dot && t[e + 2].Kind is Tk.Word or Tk.QuotedIdent) e += 2;
            int a = e + 1 < t.Count && t[e + 1].Is("AS") ? e + 2 : e + 1;
            var parts = t.GetRange(i + 1, e - i).Where(x => x.Kind != Tk.Dot).Select(x => x.Text).ToList();
            if (parts[^1].Equals(name, StringComparison.OrdinalIgnoreCase) || string.Join(".", parts.TakeLast(2)).Equals(name, StringComparison.OrdinalIgnoreCase)
                || a < t.Count && t[a].Kind is Tk.Word or Tk.QuotedIdent && t[a].Text.Equals(name, StringComparison.OrdinalIgnoreCase))
                return t.GetRange(i + 1, e - i);
        }
        return null;
    }
}
