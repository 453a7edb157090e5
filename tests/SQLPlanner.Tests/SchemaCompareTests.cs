/*
 * Tests the schema comparison engine on schemas built in memory, with no database connection.
 * Small helpers build tables, schemas and views. Most tests feed two schemas to SchemaComparer and
 * pass the result on to a platform script generator from ProviderFactory or to RiskAnalyzer.
 * Others hand script units straight to DependencyOrderer or to the selection check. Keys are
 * written as Kind::schema.name throughout.
 */
using SchemaComparison.Engine;
using Xunit;

namespace SQLPlanner.Tests
{
    public class SchemaCompareTests
    {
        /// <summary>
        /// Every table goes in schema dbo, and columns get ordinal positions 1, 2, 3 in argument
        /// order.
        /// </summary>
        private static TableModel Table(string name, params (string Name, string Type, bool Nullable)[] columns)
        {
            var t = new TableModel { Schema = "dbo", Name = name };
            for (int i = 0; i < columns.Length; i++)
                t.Columns.Add(new ColumnModel { Name = columns[i].Name, DataType = columns[i].Type, IsNullable = columns[i].Nullable, OrdinalPosition = i + 1 });
            return t;
        }

        private static SchemaModel Schema(params TableModel[] tables)
        {
            var m = new SchemaModel { DatabaseName = "db" };
            // Tables are keyed by lowercased qualified name, such as dbo.orders, which is how
            // later tests index them.
            foreach (var t in tables) m.Tables[t.QualifiedName.ToLowerInvariant()] = t;
            return m;
        }

        private static ModuleModel View(string name, string definition) =>
            new ModuleModel { Kind = DbObjectKind.View, Schema = "dbo", Name = name, Definition = definition };

        [Fact]
        public void Comparer_FindsAddedDroppedChangedAndIdenticalObjects()
        {
            // Customers exists only in source and Legacy only in target, Items match, and Orders
            // differ by a narrower Note and an extra Old column in target.
            var source = Schema(Table("Orders", ("Id", "int", false), ("Note", "nvarchar(50)", true)),
                                Table("Customers", ("Id", "int", false)),
                                Table("Items", ("Id", "int", false)));
            var target = Schema(Table("Orders", ("Id", "int", false), ("Note", "nvarchar(20)", true), ("Old", "int", true)),
                                Table("Legacy", ("Id", "int", false)),
                                Table("Items", ("Id", "int", false)));
            source.Views["dbo.v_orders"] = View("v_orders", "SELECT Id FROM dbo.Orders");
            target.Views["dbo.v_orders"] = View("v_orders", "SELECT  Id\r\nFROM dbo.Orders");   // whitespace only
            source.Views["dbo.v_notes"] = View("v_notes", "SELECT Note FROM dbo.Orders");
            target.Views["dbo.v_notes"] = View("v_notes", "SELECT Id FROM dbo.Orders");

            var result = new SchemaComparer(new ComparisonOptions()).Compare(source, target, "SQL Server");
            DiffStatus StatusOf(string key) => result.Differences.Single(d => d.Key == key).Status;

            Assert.Equal(DiffStatus.OnlyInSource, StatusOf("Table::dbo.Customers"));
            Assert.Equal(DiffStatus.OnlyInTarget, StatusOf("Table::dbo.Legacy"));
            Assert.Equal(DiffStatus.Identical, StatusOf("Table::dbo.Items"));
            // Under default options the whitespace-only difference in v_orders counts as
            // identical, while v_notes selects a different column.
            Assert.Equal(DiffStatus.Identical, StatusOf("View::dbo.v_orders"));
            Assert.Equal(DiffStatus.Different, StatusOf("View::dbo.v_notes"));

            var orders = result.Differences.Single(d => d.Key == "Table::dbo.Orders");
            Assert.Equal(DiffStatus.Different, orders.Status);
            // Type changes read source type first: nvarchar(50) in source, nvarchar(20) in target.
            Assert.Contains("Column 'Note' type changed: nvarchar(50) -> nvarchar(20)", orders.Details);
            Assert.Contains("Column removed: Old", orders.Details);
            // Each count covers one table; the views and Orders fall under identical or different
            // instead.
            Assert.Equal(1, result.OnlyInSourceCount);
            Assert.Equal(1, result.OnlyInTargetCount);
            Assert.True(result.HasChanges);
        }

        [Fact]
        public void Comparer_SkipsExcludedSchemasAndUnselectedKinds()
        {
            var source = Schema(Table("Customers", ("Id", "int", false)));
            source.Views["dbo.v"] = View("v", "SELECT 1");
            var options = new ComparisonOptions();
            // Excluding DBO in upper case still removes the dbo objects, so schema matching
            // ignores case.
            options.ExcludedSchemas.Add("DBO");
            options.IncludedKinds.Remove(DbObjectKind.View);

            var result = new SchemaComparer(options).Compare(source, Schema(), "SQL Server");

            // The table is dropped by schema exclusion and the view by its unselected kind, so
            // nothing is compared against the empty target.
            Assert.Empty(result.Differences);
        }

        /// <summary>
        /// Each row pairs a platform with the column-add statement its generator must emit; for
        /// MySql only the ADD COLUMN clause is pinned.
        /// </summary>
        public static IEnumerable<object[]> Generators() => new[]
        {
            new object[] { "SqlServer", "ALTER TABLE [dbo].[Orders] ADD [Note] nvarchar(50) NULL;" },
            new object[] { "PostgreSql", "ALTER TABLE \"dbo\".\"Orders\" ADD COLUMN IF NOT EXISTS \"Note\" nvarchar(50) NULL;" },
            new object[] { "MySql", "ADD COLUMN `Note` nvarchar(50) NULL;" },
            new object[] { "Oracle", "ALTER TABLE \"dbo\".\"Orders\" ADD (\"Note\" nvarchar(50));" },
        };

        [Theory]
        [MemberData(nameof(Generators))]
        public void Generator_AddsTheMissingColumnOnly(string platform, string expectedStatement)
        {
            var source = Schema(Table("Orders", ("Id", "int", false), ("Note", "nvarchar(50)", true)));
            var target = Schema(Table("Orders", ("Id", "int", false)));
            var options = new ComparisonOptions();
            var diff = new SchemaComparer(options).Compare(source, target, platform);

            // The platform string serves both as the DbPlatform enum name and as the comparer's
            // platform argument.
            var units = ProviderFactory.Create(Enum.Parse<DbPlatform>(platform)).GenerateScriptUnits(source, target, diff, options);

            var unit = Assert.Single(units);
            Assert.Equal("Table::dbo.Orders", unit.Key);
            Assert.Equal(DiffStatus.Different, unit.Status);
            Assert.Contains(expectedStatement, unit.Sql);
            // The unchanged Id column produces no statement: no DROP anywhere and exactly one
            // whole-word ADD.
            Assert.DoesNotContain("DROP", unit.Sql, StringComparison.OrdinalIgnoreCase);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(unit.Sql, @"\bADD\b"));
        }

        [Fact]
        public void SqlServerGenerator_DropsADefaultBeforeItsColumn_AnExistingTypeBeforeItsCreate_AndKeepsIgnoreDupKey()
        {
            var source = Schema(Table("Orders", ("Id", "int", false)));
            source.Tables["dbo.orders"].Indexes.Add(new IndexModel { Name = "UX_Orders_Id", IsUnique = true, KeyColumns = { "Id" }, IgnoreDupKey = true });
            // Target's extra Status column carries a named default, which has to be dropped before
            // the column itself.
            var target = Schema(Table("Orders", ("Id", "int", false), ("Status", "int", false)));
            target.Tables["dbo.orders"].Columns[1].DefaultDefinition = "((0))";
            target.Tables["dbo.orders"].Columns[1].DefaultConstraintName = "DF_Orders_Status";
            ModuleModel Type(string definition) => new ModuleModel { Kind = DbObjectKind.UserDefinedType, Schema = "dbo", Name = "Code", Definition = definition };
            source.UserDefinedTypes["dbo.code"] = Type("CREATE TYPE [dbo].[Code] FROM nvarchar(20) NULL");
            // The types differ only in base length, which the generator handles by dropping and
            // re-creating the type.
            target.UserDefinedTypes["dbo.code"] = Type("CREATE TYPE [dbo].[Code] FROM nvarchar(10) NULL");
            var options = new ComparisonOptions { UseGuardedDdl = false };
            var diff = new SchemaComparer(options).Compare(source, target, "SqlServer");

            // All units are joined so the patterns can match across unit boundaries.
            var sql = string.Join("\n", ProviderFactory.Create(DbPlatform.SqlServer).GenerateScriptUnits(source, target, diff, options).Select(u => u.Sql));

            Assert.Matches(@"DROP CONSTRAINT \[DF_Orders_Status\];\s+ALTER TABLE \[dbo\]\.\[Orders\] DROP COLUMN \[Status\];", sql);
            // GO puts DROP TYPE and CREATE TYPE in separate batches.
            Assert.Matches(@"DROP TYPE \[dbo\]\.\[Code\];\s+GO\s+CREATE TYPE \[dbo\]\.\[Code\] FROM nvarchar\(20\)", sql);
            Assert.Contains("IGNORE_DUP_KEY = ON", sql);
        }

        [Fact]
        public void DependencyOrderer_DropsFirstThenParentsBeforeChildren()
        {
            var child = Table("OrderLines", ("Id", "int", false), ("OrderId", "int", false));
            child.ForeignKeys.Add(new ForeignKeyModel { Name = "FK_Lines_Orders", ReferencedSchema = "dbo", ReferencedTable = "Orders" });
            // OrderLines references Orders through a foreign key; the view unit has no model in
            // either schema.
            var source = Schema(child, Table("Orders", ("Id", "int", false)));
            var units = new List<ScriptUnit>
            {
                new ScriptUnit(DbObjectKind.View, "dbo.v_lines", DiffStatus.OnlyInSource, "v"),
                new ScriptUnit(DbObjectKind.Table, "dbo.OrderLines", DiffStatus.OnlyInSource, "c"),
                new ScriptUnit(DbObjectKind.Table, "dbo.Orders", DiffStatus.OnlyInSource, "p"),
                new ScriptUnit(DbObjectKind.Table, "dbo.Legacy", DiffStatus.OnlyInTarget, "d"),
            };

            // Expected order: the target-only Legacy drop first, then Orders before OrderLines
            // because of the foreign key, then the view.
            var ordered = DependencyOrderer.Order(units, source, Schema(Table("Legacy", ("Id", "int", false))));

            Assert.Equal(new[] { "Table::dbo.Legacy", "Table::dbo.Orders", "Table::dbo.OrderLines", "View::dbo.v_lines" },
                         ordered.Select(u => u.Key));
        }

        [Fact]
        public void RiskAnalyzer_FlagsDataLossAndBlockingChanges()
        {
            // Code narrows from nvarchar(50) to 10 and turns NOT NULL, Name widens from 100 to
            // 200, and Old and Legacy exist only in target.
            var source = Schema(Table("Orders", ("Id", "int", false), ("Code", "nvarchar(10)", false), ("Name", "nvarchar(200)", true)));
            var target = Schema(Table("Orders", ("Id", "int", false), ("Code", "nvarchar(50)", true), ("Name", "nvarchar(100)", true), ("Old", "int", true)),
                                Table("Legacy", ("Id", "int", false)));
            // With drops of target-only objects turned on, the Legacy table is expected among the
            // risks.
            var options = new ComparisonOptions { IncludeDropsForTargetOnlyObjects = true };
            var diff = new SchemaComparer(options).Compare(source, target, "SQL Server");

            var risks = RiskAnalyzer.Analyze(diff, source, target, options);
            RiskSeverity SeverityOf(string fragment) => risks.Single(r => r.Message.Contains(fragment)).Severity;

            Assert.Equal(RiskSeverity.DataLoss, SeverityOf("'Old' exists only in target"));
            // Messages quote the target type before the source type, so nvarchar(50) ->
            // nvarchar(10) is the narrowing of Code.
            Assert.Equal(RiskSeverity.DataLoss, SeverityOf("nvarchar(50) -> nvarchar(10)"));      // narrowing
            Assert.Equal(RiskSeverity.Warning, SeverityOf("nvarchar(100) -> nvarchar(200)"));    // widening
            Assert.Equal(RiskSeverity.Warning, SeverityOf("'Code' becomes NOT NULL"));
            Assert.Equal(RiskSeverity.DataLoss, risks.Single(r => r.ObjectName == "dbo.Legacy").Severity);
            // The unchanged Id column raises no risk.
            Assert.DoesNotContain(risks, r => r.Message.Contains("'Id'"));
        }

        [Fact]
        public void RiskAnalyzer_BlocksSelectionMissingItsParentTable()
        {
            var child = Table("OrderLines", ("Id", "int", false));
            child.ForeignKeys.Add(new ForeignKeyModel { Name = "FK_Lines_Orders", ReferencedSchema = "dbo", ReferencedTable = "Orders" });
            var source = Schema(child, Table("Orders", ("Id", "int", false)));
            var units = new List<ScriptUnit>
            {
                new ScriptUnit(DbObjectKind.Table, "dbo.OrderLines", DiffStatus.OnlyInSource, "c"),
                new ScriptUnit(DbObjectKind.Table, "dbo.Orders", DiffStatus.OnlyInSource, "p"),
            };

            // Selecting OrderLines alone leaves its parent Orders unselected and absent from the
            // empty target; adding Orders to the selection satisfies the dependency.
            var missing = RiskAnalyzer.CheckSelectionDependencies(units, new HashSet<string> { "Table::dbo.OrderLines" }, source, Schema());
            var satisfied = RiskAnalyzer.CheckSelectionDependencies(units, new HashSet<string> { "Table::dbo.OrderLines", "Table::dbo.Orders" }, source, Schema());

            // The single problem reported names the foreign key.
            Assert.Contains("FK_Lines_Orders", Assert.Single(missing));
            Assert.Empty(satisfied);
        }
    }
}
