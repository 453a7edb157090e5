/*
 * Checks the modelling layer's validator and its two canonicalizers. ModelValidator's issues are
 * flattened to "Severity: Message" strings and compared exactly, with counts showing no extra
 * issues. TypeCanonicalizer maps each dialect's native types to SQL Server types, and
 * DefaultCanonicalizer rewrites a column default for its type or drops it as null.
 */
using SQLPlanner.Modeling;
using Xunit;

namespace SQLPlanner.Tests
{
    public class ModelingTests
    {
        static ModelColumn Col(string name, string type, bool pk = false, bool identity = false) =>
            new() { Name = name, DataType = type, IsPrimaryKey = pk, IsIdentity = identity };

        static ModelTable Table(string schema, string name, params ModelColumn[] cols) =>
            new() { Schema = schema, Name = name, Columns = cols.ToList() };

        /// <summary>
        /// Joins severity and message so one string comparison checks both.
        /// </summary>
        static List<string> Issues(ModelSchema m) =>
            ModelValidator.Validate(m).Select(i => i.Severity + ": " + i.Message).ToList();

        [Fact]
        public void Validator_TableChecks()
        {
            var m = new ModelSchema();
            m.Tables.Add(Table("", "Orders", Col("Id", "int", pk: true)));
            // Orders and orders clash because names compare ignoring case once the empty schema is
            // read as dbo.
            m.Tables.Add(Table("dbo", "orders", Col("Id", "int", pk: true)));       // empty schema counts as dbo
            m.Tables.Add(Table("sales", "Orders", Col("Id", "int", pk: true)));     // other schema: no clash
            m.Tables.Add(Table("dbo", "Empty"));
            // Log yields three issues: Msg and msg clash, strng is unknown, and there is no
            // primary key. "double precision" is accepted.
            m.Tables.Add(Table("dbo", "Log", Col("Msg", "strng"), Col("msg", "varchar(50)"), Col("At", "double precision")));

            var issues = Issues(m);

            Assert.Contains("Error: Duplicate table name 'dbo.Orders' (2 tables). Table names must be unique within a schema.", issues);
            Assert.Contains("Error: Table has no columns.", issues);
            Assert.Contains("Warning: Table has no primary key.", issues);                   // only Log: Empty stops at no columns
            Assert.Single(issues, i => i.Contains("no primary key"));
            Assert.Contains("Error: Duplicate column name 'Msg'.", issues);
            Assert.Contains("Error: Unrecognized data type 'strng'. Pick a valid type from the list.", issues);
            // Five in all: the duplicate table, no columns, no primary key, the duplicate column
            // and the unknown type.
            Assert.Equal(5, issues.Count);
        }

        /// <summary>
        /// decimal(10,0) counts as an integer type for identity and decimal(10,2) does not. For
        /// MySQL, an identity column needs an index led by it, and "Seq DESC" counts once the sort
        /// word is dropped.
        /// </summary>
        [Theory]
        [InlineData("SqlServer", "decimal(10,2)", false, "Identity (auto-increment) column must be an integer type, not 'decimal(10,2)'.")]
        [InlineData("SqlServer", "decimal(10,0)", false, null)]
        [InlineData("MySql", "bigint", false, "MySQL requires an AUTO_INCREMENT column to be the primary key or the first column of an index.")]
        [InlineData("MySql", "bigint", true, null)]
        public void Validator_IdentityRules(string dbType, string type, bool indexed, string? error)
        {
            var t = Table("dbo", "T", Col("Code", "nvarchar(10)", pk: true), Col("Seq", type, identity: true));
            if (indexed) t.Indexes.Add(new ModelIndex { Name = "IX_Seq", Columns = { "Seq DESC" } });
            var issues = Issues(new ModelSchema { DbType = dbType, Tables = { t } });

            if (error is null) Assert.Empty(issues);
            else Assert.Equal(new[] { "Error: " + error }, issues);
        }

        [Fact]
        public void Validator_IndexForeignKeyAndViewRules()
        {
            var parent = Table("dbo", "Customer", Col("Id", "int", pk: true), Col("Code", "varchar(50)"), Col("Name", "varchar(50)"));
            parent.Indexes.Add(new ModelIndex { Name = "UX_Code", IsUnique = true, Columns = { "Code" } });
            // IX_Id on "Id desc" duplicates the primary key once the sort word is ignored; IX_Nope
            // names a missing column.
            parent.Indexes.Add(new ModelIndex { Name = "IX_Id", Columns = { "Id desc" } });
            parent.Indexes.Add(new ModelIndex { Name = "IX_Nope", Columns = { "Nope" } });
            // FK_Id pairs integer with int, which must pass as equal types. FK_Code points at a
            // unique index but widens varchar(50) to 100, which gives a warning. FK_Name points at
            // a plain column, which is an error.
            var child = Table("dbo", "Orders", Col("Id", "int", pk: true), Col("CustId", "integer"), Col("CustCode", "varchar(100)"), Col("CustName", "varchar(50)"));
            child.ForeignKeys.Add(new ModelForeignKey { Name = "FK_Id", RefTable = "Customer", Columns = { "CustId" }, RefColumns = { "Id" } });
            child.ForeignKeys.Add(new ModelForeignKey { Name = "FK_Code", RefTable = "Customer", Columns = { "CustCode" }, RefColumns = { "Code" } });
            child.ForeignKeys.Add(new ModelForeignKey { Name = "FK_Name", RefTable = "Customer", Columns = { "CustName" }, RefColumns = { "Name" } });
            var m = new ModelSchema { Tables = { parent, child } };
            // The view has no schema, so it is read as dbo.Customer and clashes with the table.
            m.Views.Add(new ModelView { Name = "Customer", Definition = "SELECT 1" });

            var issues = Issues(m);

            Assert.Contains("Warning: Index duplicates the primary key; Generate DDL skips it.", issues);
            Assert.Contains("Error: Index refers to column 'Nope', which does not exist.", issues);
            Assert.Contains("Warning: CustCode (varchar(100)) references Customer.Code (varchar(50)); the types should match.", issues);
            Assert.Contains("Error: Referenced column(s) name are not the primary key or a unique index of Customer; the database will reject this foreign key.", issues);
            Assert.Contains("Error: A view and a table share the name 'dbo.Customer'.", issues);
            // Exactly five issues, so int against integer and FK_Code's target raise nothing.
            Assert.Equal(5, issues.Count);                                        // int vs integer and FK_Code to a unique index pass
        }

        /// <summary>
        /// Blank input falls back to nvarchar(255), and trimmed input keeps its case. tinyint(1)
        /// means bit only when signed, and bigint unsigned widens to decimal(20,0). A quoted ")"
        /// inside an enum does not end it. "postgres" works as a dialect name, and arrays in either
        /// notation become nvarchar(max). An Oracle NUMBER without precision becomes
        /// decimal(38,10), NUMBER(1) becomes bit and NUMBER(12,0) becomes bigint.
        /// </summary>
        [Theory]
        [InlineData("  ", "MySql", "nvarchar(255)")]
        [InlineData(" NVARCHAR(20) ", "SqlServer", "NVARCHAR(20)")]
        [InlineData("tinyint(1)", "MySql", "bit")]
        [InlineData("tinyint(1) unsigned", "MySql", "tinyint")]
        [InlineData("bigint unsigned", "MySql", "decimal(20,0)")]
        [InlineData("enum('a','b)')", "MySql", "nvarchar(255)")]
        [InlineData("datetime", "MySql", "datetime2(0)")]
        [InlineData("timestamp(3)", "MySql", "datetime2(3)")]
        [InlineData("character varying", "PostgreSql", "nvarchar(max)")]
        [InlineData("character varying(20)", "postgres", "nvarchar(20)")]
        [InlineData("timestamp(3) with time zone", "PostgreSql", "datetimeoffset(3)")]
        [InlineData("timestamp without time zone", "PostgreSql", "datetime2(6)")]
        [InlineData("integer[]", "PostgreSql", "nvarchar(max)")]
        [InlineData("_int4", "PostgreSql", "nvarchar(max)")]
        [InlineData("NUMBER", "Oracle", "decimal(38,10)")]
        [InlineData("NUMBER(10,2)", "Oracle", "decimal(10,2)")]
        [InlineData("NUMBER(1)", "Oracle", "bit")]
        [InlineData("NUMBER(12,0)", "Oracle", "bigint")]
        [InlineData("VARCHAR2(100 CHAR)", "Oracle", "nvarchar(100)")]
        [InlineData("RAW(16)", "Oracle", "uniqueidentifier")]
        [InlineData("INTERVAL DAY(0) TO SECOND(3)", "Oracle", "time(3)")]
        public void TypeCanonicalizer_MapsNativeTypes(string native, string dialect, string expected) =>
            Assert.Equal(expected, TypeCanonicalizer.ToCanonical(native, dialect));

        /// <summary>
        /// SQL Server defaults pass unchanged, while blanks, nextval calls and NULL casts drop to
        /// null. A ::text cast and its brackets are removed, keeping the doubled quote. true
        /// becomes 1 for bit, and now ( ) or CURRENT_TIMESTAMP(3) becomes getdate(). The bit
        /// literal b'101' becomes 5, and bare values for text columns are quoted, as 5 becomes '5'.
        /// </summary>
        [Theory]
        [InlineData("(getdate())", "int", "SqlServer", "(getdate())")]
        [InlineData("  ", "int", "MySql", null)]
        [InlineData("nextval('t_id_seq'::regclass)", "int", "PostgreSql", null)]
        [InlineData("NULL::character varying", "nvarchar(10)", "PostgreSql", null)]
        [InlineData("('it''s'::text)", "nvarchar(10)", "PostgreSql", "'it''s'")]
        [InlineData("true", "bit", "PostgreSql", "1")]
        [InlineData("now ( )", "datetime2(6)", "PostgreSql", "getdate()")]
        [InlineData("CURRENT_TIMESTAMP(3)", "datetime2(3)", "MySql", "getdate()")]
        [InlineData("gen_random_uuid()", "uniqueidentifier", "PostgreSql", "newid()")]
        [InlineData("b'101'", "bigint", "MySql", "5")]
        [InlineData("5", "nvarchar(10)", "Oracle", "'5'")]
        [InlineData("active", "nvarchar(10)", "MySql", "'active'")]
        public void DefaultCanonicalizer_RewritesDefaults(string raw, string type, string dialect, string? expected) =>
            Assert.Equal(expected, DefaultCanonicalizer.ToCanonical(raw, type, dialect));
    }
}
