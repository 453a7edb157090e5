/*
 * Checks that PlanTreeBuilder turns three kinds of execution-plan output into one flat list of
 * nodes: Oracle PLAN_TABLE rows, MySQL tree text from EXPLAIN or EXPLAIN ANALYZE, and MySQL
 * EXPLAIN FORMAT=JSON. In that list each node's ParentId points at another node's Id. Each test
 * builds its input inline, reads Nodes from the result and compares a tuple projection of them.
 * The whole sequence must match, so node order and every projected field count.
 */
using DatabaseManager.Core;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>
    /// The tests share no state; each fact builds its own input and reads only the returned nodes.
    /// </summary>
    public class PlanTreeBuilderTests
    {
        [Fact]
        public void FromOracleRows_LinksParentsAndQualifiesObjects()
        {
            // PLAN_TABLE rows as ODP.NET returns them (NUMBER → decimal), out of ID order.
            var rows = new List<IDictionary<string, object>>
            {
                new Dictionary<string, object> { ["ID"] = 2m, ["PARENT_ID"] = 1m, ["OPERATION"] = "TABLE ACCESS", ["OPTIONS"] = "FULL",
                    ["OBJECT_OWNER"] = "HR", ["OBJECT_NAME"] = "DEPARTMENTS", ["COST"] = 3m, ["CARDINALITY"] = 27m },
                new Dictionary<string, object> { ["ID"] = 0m, ["PARENT_ID"] = DBNull.Value, ["OPERATION"] = "SELECT STATEMENT", ["OPTIONS"] = DBNull.Value,
                    ["OBJECT_OWNER"] = DBNull.Value, ["OBJECT_NAME"] = DBNull.Value, ["COST"] = 6m, ["CARDINALITY"] = 106m },
                new Dictionary<string, object> { ["ID"] = 3m, ["PARENT_ID"] = 1m, ["OPERATION"] = "TABLE ACCESS", ["OPTIONS"] = "FULL",
                    ["OBJECT_OWNER"] = "HR", ["OBJECT_NAME"] = "EMPLOYEES", ["COST"] = 3m, ["CARDINALITY"] = 107m },
                new Dictionary<string, object> { ["ID"] = 1m, ["PARENT_ID"] = 0m, ["OPERATION"] = "HASH JOIN", ["COST"] = 6m, ["CARDINALITY"] = 106m },
            };

            // Nodes come out in ID order, not input order, so the ID 2 row given first ends up
            // third. Decimal values become int Ids and double Cost and Rows, and DBNull becomes
            // null. OBJECT_OWNER and OBJECT_NAME are joined with a dot into Object, so HR and
            // EMPLOYEES give HR.EMPLOYEES.
            var nodes = PlanTreeBuilder.FromOracleRows(rows).Nodes
                .Select(n => (n.Id, n.ParentId, n.Operation, n.Options, n.Object, n.Cost, n.Rows));

            // The HASH JOIN row has no OPTIONS, OBJECT_OWNER or OBJECT_NAME keys at all, yet it
            // yields the same nulls as the DBNull values of the root row.
            Assert.Equal(new (int, int?, string, string, string, double?, double?)[]
            {
                (0, null, "SELECT STATEMENT", null, null, 6, 106),
                (1, 0, "HASH JOIN", null, null, 6, 106),
                (2, 1, "TABLE ACCESS", "FULL", "HR.DEPARTMENTS", 3, 27),
                (3, 1, "TABLE ACCESS", "FULL", "HR.EMPLOYEES", 3, 107),
            }, nodes);
        }

        [Fact]
        public void FromMySqlTreeText_NestsByIndentAndTakesUpperCost()
        {
            // Nesting comes from indentation alone: four more spaces make a line a child of the
            // nearest less-indented line above it. The last line, back at four spaces, therefore
            // hangs under the first node, not under the deep Index range scan.
            const string tree =
@"-> Nested loop inner join  (cost=4.95 rows=9)
    -> Filter: (`<subquery2>`.b is not null)  (cost=2.83..1.80 rows=9)
        -> Table scan on <subquery2>  (cost=0.29..2.61 rows=9)
            -> Materialize with deduplication  (cost=2.83..5.29 rows=9)
                -> Filter: (t2.b is not null)  (cost=2.06 rows=9)
                    -> Index range scan on t2 using PRIMARY over (id < 10)  (cost=2.06 rows=9)
    -> Index lookup on t1 using a (a=`<subquery2>`.b)  (cost=2.35 rows=1)";

            // With a single top-level line, nodes are numbered from 1 in line order. Where cost is
            // a range, its second number is kept even when it is smaller: 2.83..1.80 gives 1.80
            // and 0.29..2.61 gives 2.61.
            var nodes = PlanTreeBuilder.FromMySqlTreeText(tree, actual: false).Nodes
                .Select(n => (n.Id, n.ParentId, n.Operation, n.Object, n.Options, n.Cost, n.Rows));

            // Each line is split into parts. "on t2" becomes Object and "using PRIMARY" becomes
            // Options, and after "Filter:" the condition becomes Options. Trailing parts such as
            // "over (id < 10)" and the "(a=...)" lookup condition appear in none of the fields.
            Assert.Equal(new (int, int?, string, string, string, double?, double?)[]
            {
                (1, null, "Nested loop inner join", null, null, 4.95, 9),
                (2, 1, "Filter", null, "(`<subquery2>`.b is not null)", 1.80, 9),
                (3, 2, "Table scan", "<subquery2>", null, 2.61, 9),
                (4, 3, "Materialize with deduplication", null, null, 5.29, 9),
                (5, 4, "Filter", null, "(t2.b is not null)", 2.06, 9),
                (6, 5, "Index range scan", "t2", "using PRIMARY", 2.06, 9),
                (7, 1, "Index lookup", "t1", "using a", 2.35, 1),
            }, nodes);
        }

        [Fact]
        public void FromMySqlTreeText_ReadsActualsAndRootsSeveralTopLevelNodes()
        {
            // EXPLAIN ANALYZE from MySQL bug #97296: a select-list subquery is a second top-level node.
            const string analyze =
@"-> Index scan on ten using PRIMARY  (cost=1.25 rows=10) (actual time=0.274..0.424 rows=10 loops=1)
-> Select #2 (subquery in projection; dependent)
    -> Aggregate: count(0)  (never executed)
        -> Filter: (one_m.a < ten.a)  (cost=33787.30 rows=332906) (never executed)";

            // Two lines sit at the top indent, so a root with Id 0, Operation Query and Options "2
            // parts" is added above them, and both become its children.
            var nodes = PlanTreeBuilder.FromMySqlTreeText(analyze, actual: true).Nodes;

            Assert.Equal(new (int, int?, string, string)[]
            {
                (0, null, "Query", "2 parts"),
                (1, 0, "Index scan", "using PRIMARY"),
                (2, 0, "Select #2 (subquery in projection; dependent)", null),
                (3, 2, "Aggregate", "count(0)"),
                (4, 3, "Filter", "(one_m.a < ten.a)"),
            }, nodes.Select(n => (n.Id, n.ParentId, n.Operation, n.Options)));
            // In actual mode the second number of actual time gives ActualMs, so 0.274..0.424
            // gives 0.424. The rows and loops values fill ActualRows and Loops, while the
            // estimated cost still fills Cost.
            Assert.Equal((0.424, 10.0, 1.0, 1.25, false), (nodes[1].ActualMs, nodes[1].ActualRows, nodes[1].Loops, nodes[1].Cost, nodes[1].NeverExecuted));
            // A "(never executed)" line sets NeverExecuted and leaves ActualMs null, but it still
            // keeps its estimated cost of 33787.30.
            Assert.Equal((null, 33787.30, true), (nodes[4].ActualMs, nodes[4].Cost, nodes[4].NeverExecuted));
        }

        [Fact]
        public void FromMySqlJson_BuildsSortOverLeftDeepNestedLoop()
        {
            // EXPLAIN FORMAT=JSON (MySQL 8.0) of customers ⋈ orders ⋈ order_items ORDER BY c.name.
            const string json = @"{
  ""query_block"": {
    ""select_id"": 1,
    ""cost_info"": { ""query_cost"": ""12.85"" },
    ""ordering_operation"": {
      ""using_temporary_table"": true,
      ""using_filesort"": true,
      ""cost_info"": { ""sort_cost"": ""6.00"" },
      ""nested_loop"": [
        { ""table"": { ""table_name"": ""c"", ""access_type"": ""ALL"", ""possible_keys"": [""PRIMARY""],
            ""rows_examined_per_scan"": 4, ""rows_produced_per_join"": 4, ""filtered"": ""100.00"",
            ""cost_info"": { ""read_cost"": ""0.25"", ""eval_cost"": ""0.40"", ""prefix_cost"": ""0.65"", ""data_read_per_join"": ""1K"" },
            ""used_columns"": [""id"", ""name""] } },
        { ""table"": { ""table_name"": ""o"", ""access_type"": ""ref"", ""possible_keys"": [""fk_customer""], ""key"": ""fk_customer"",
            ""used_key_parts"": [""customer_id""], ""key_length"": ""4"", ""ref"": [""shop.c.id""],
            ""rows_examined_per_scan"": 1, ""rows_produced_per_join"": 5, ""filtered"": ""100.00"", ""using_index"": true,
            ""cost_info"": { ""read_cost"": ""1.25"", ""eval_cost"": ""0.50"", ""prefix_cost"": ""2.40"", ""data_read_per_join"": ""80"" },
            ""used_columns"": [""id"", ""customer_id""] } },
        { ""table"": { ""table_name"": ""i"", ""access_type"": ""ref"", ""possible_keys"": [""fk_order""], ""key"": ""fk_order"",
            ""used_key_parts"": [""order_id""], ""key_length"": ""4"", ""ref"": [""shop.o.id""],
            ""rows_examined_per_scan"": 1, ""rows_produced_per_join"": 6, ""filtered"": ""100.00"",
            ""cost_info"": { ""read_cost"": ""3.85"", ""eval_cost"": ""0.60"", ""prefix_cost"": ""6.85"", ""data_read_per_join"": ""144"" },
            ""used_columns"": [""order_id"", ""qty""] } }
      ]
    }
  }
}";

            // The JSON is read from the top down. query_block becomes a node named by its
            // select_id, with query_cost as Cost, and ordering_operation becomes a Sort node with
            // no cost even though sort_cost is present. Three tables need two join nodes. Each
            // table keeps rows_produced_per_join as Rows and prefix_cost as Cost. access_type ALL
            // becomes Full table scan, and ref becomes Index lookup with "using" plus the key.
            var nodes = PlanTreeBuilder.FromMySqlJson(json).Nodes
                .Select(n => (n.Id, n.ParentId, n.Operation, n.Object, n.Options, n.Rows, n.Cost));

            // ((c ⋈ o) ⋈ i): the outer join holds the last table, the inner join the first two.
            Assert.Equal(new (int, int?, string, string, string, double?, double?)[]
            {
                (1, null, "Query block #1", null, null, null, 12.85),
                (2, 1, "Sort", null, null, null, null),
                (3, 2, "Nested loop join", null, null, null, null),
                (4, 3, "Nested loop join", null, null, null, null),
                (5, 4, "Full table scan", "c", null, 4, 0.65),
                (6, 4, "Index lookup", "o", "using fk_customer", 5, 2.40),
                (7, 3, "Index lookup", "i", "using fk_order", 6, 6.85),
            }, nodes);
        }
    }
}
