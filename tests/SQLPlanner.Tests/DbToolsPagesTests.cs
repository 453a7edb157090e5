/*
 * Exercises the database tool pages and the services behind them against live servers. The theory
 * renders each tool's Index view through the shared in-process web app and checks for the layout
 * shell plus one marker tied to the model. The shrink test runs generated T-SQL on the repository
 * server, and the PostgreSQL test drives schema compare end to end over HTTP. Two more tests read
 * schemas straight through the engine's providers. The database tests that create databases name
 * them from a GUID and drop them in a finally block, clearing connection pools first.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;
using static SQLPlanner.Tests.WebApp;

namespace SQLPlanner.Tests
{
    /// <summary>The database tools' pages (schema compare, DB scripter, restore, index defrag, index/shrink) in the web app in-process.</summary>
    [Collection("repository")]
    public class DbToolsPagesTests
    {
        private readonly WebApp _app;
        private readonly RepositoryDatabase _db;

        public DbToolsPagesTests(RepositoryDatabase db) { _app = new WebApp(db); _db = db; }

        /// <summary>
        /// Each row is controller, model and marker. A null model renders the view without one, and
        /// the marker is a fragment only that view with that model produces, such as the execution
        /// message wrapped in its CSS class for schema compare at step 4.
        /// </summary>
        public static TheoryData<string, object?, string> Views() => new()
        {
            { "SchemaCompare", new SchemaCompareViewModel { CurrentStep = 4, SummaryHtml = "<span class=\"sc-add\">1</span>", ExecMessage = "deployed", ExecMessageCss = "sc-msg-ok",
                                                           ClientDataScript = "window.scData={};", SelectedKeys = "Table::public.a" }, "<div class=\"sc-msg-ok mb-2\">deployed</div>" },
            { "DBScripter", null, "action=\"/DBScripter/SaveSchedule\"" },
            { "DBRestore", new DBRestoreFormModel { Connected = true, ServerName = "sql01" }, "Connected to sql01" },
            { "IndexDefrag", new IndexDefragIndexViewModel { IsConnected = true, Server = "sql01", Databases = { "sales" } }, "<option>sales</option>" },
            { "IndexShrinkDb", null, "action=\"/IndexShrinkDb/SaveSchedule\"" },
        };

        [Theory]
        [MemberData(nameof(Views))]
        public async Task Page_RendersItsModel_OnTheLayout(string controller, object? model, string marker)
        {
            var html = await _app.Render(controller, "Index", model);

            // The shell class comes from the layout, so finding it shows the view rendered inside
            // the layout and not on its own.
            Assert.Contains("class=\"sp-shell\"", html);
            Assert.Contains(marker, html);
        }

        [Fact]
        public void IndexShrinkDb_ShrinkDataFilesAndRebuild_IsOneBatchThatRuns()
        {
            // Eight lowercase hex characters from a GUID give a name that no earlier run left
            // behind.
            var database = "shrink_" + Guid.NewGuid().ToString("N")[..8];
            // Only the catalog name in the repository connection string changes, so the test
            // tables go into their own database rather than the repository.
            using var cn = new SqlConnection(_db.ConnectionString.Replace("SQLPlanner_Compact_DB", database));
            cn.Open();
            new SqlCommand("CREATE TABLE dbo.Orders (Id INT PRIMARY KEY, CustomerId INT); CREATE INDEX IX_Orders_CustomerId ON dbo.Orders (CustomerId); CREATE TABLE dbo.Customers (Id INT PRIMARY KEY);", cn).ExecuteNonQuery();
            var messages = new List<string>();
            cn.InfoMessage += (_, e) => messages.AddRange(e.Errors.Cast<SqlError>().Select(x => x.Message));
            var service = new IndexShrinkDbService(_db.Configuration, NullLogger<IndexShrinkDbService>.Instance);

            var sql = service.BuildSqlCommand(new IndexShrinkDbFormModel { DbName = database, ShrinkDb = true, ShrinkLevel = "DATAFILE", RebuildIndex = true, FillFactor = 90, ReorganizeIndex = true, UpdateStats = true });
            new SqlCommand(sql, cn).ExecuteNonQuery();

            // The batch is expected to report one message per table, Customers and Orders. Sorting
            // first keeps the check independent of the order in which tables are visited, and the
            // trailing space is part of the expected text.
            Assert.Equal(new[] { "Rebuilding of Index on table - Customers completed. ", "Rebuilding of Index on table - Orders completed. " }, messages.Order());
        }

        private const string Postgres = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres";

        /// <summary>
        /// Opens a new connection to the named database for each call and runs one statement
        /// without reading results. CREATE and DROP DATABASE go through postgres, because a session
        /// cannot drop the database it is connected to.
        /// </summary>
        private static void Pg(string database, string sql)
        {
            using var pg = new NpgsqlConnection(Postgres.Replace("Database=postgres", "Database=" + database));
            pg.Open();
            using var cmd = new NpgsqlCommand(sql, pg);
            cmd.ExecuteNonQuery();
        }

        [Fact]
        public async Task SchemaCompare_OfTwoPostgreSqlDatabases_DeploysTheSelection_AndRecomparesEqual()
        {
            // The GUID's N format is lowercase hex, so the names survive PostgreSQL's folding of
            // unquoted identifiers and match the option text asserted later.
            var suffix = Guid.NewGuid().ToString("N")[..8];
            string src = "sc_src_" + suffix, tgt = "sc_tgt_" + suffix;
            Pg("postgres", $"CREATE DATABASE {src}");
            Pg("postgres", $"CREATE DATABASE {tgt}");
            try
            {
                // Source has customers with name varchar(100), orders referencing it, and a view;
                // target has only customers with varchar(50). That gives two objects only in
                // source and one different, as asserted below.
                Pg(src, "CREATE TABLE customers (id int PRIMARY KEY, name varchar(100) NOT NULL); " +
                        "CREATE TABLE orders (id int PRIMARY KEY, customer_id int REFERENCES customers(id)); CREATE VIEW v_orders AS SELECT id FROM orders;");
                Pg(tgt, "CREATE TABLE customers (id int PRIMARY KEY, name varchar(50) NOT NULL);");
                var client = await _app.SignedIn();
                var page = await (await client.GetAsync("/SchemaCompare/Index")).Content.ReadAsStringAsync();
                var side = new[] { "Server", "127.0.0.1", "Port", "5432", "Auth", "Sql", "User", "postgres", "Password", "postgres" };
                // Each pair is sent for both sides, so Server becomes srcServer and tgtServer with
                // the same value, while technology is appended once.
                var connect = side.Chunk(2).SelectMany(p => new[] { ("src" + p[0], p[1]), ("tgt" + p[0], p[1]) }).Append(("technology", "PostgreSql")).ToArray();

                page = await Post(client, "LoadDatabases", Form(page, connect));
                Assert.Contains($"<option>{tgt}</option>", page);

                // Compare goes as multipart with objectKinds twice, so Table and View travel as
                // two values of one field; the antiforgery token comes from the last page
                // returned.
                var compare = new MultipartFormDataContent();
                foreach (var (name, value) in new[] { ("technology", "PostgreSql"), ("sourceDb", src), ("targetDb", tgt), ("direction", "S2T"), ("objectKinds", "Table"),
                                                      ("objectKinds", "View"), ("ignoreWhitespace", "true"), ("guardedDdl", "true"), ("__RequestVerificationToken", Token(page)) })
                    compare.Add(new StringContent(value), name);
                page = await Post(client, "Compare", compare);
                Assert.Contains("<span class=\"sc-num\">2</span> only in source", page);
                Assert.Contains("<span class=\"sc-num\">1</span> different", page);
                // The hidden selectedKeys field lists every difference key, one per line, as
                // Kind::schema.name, and is HTML-decoded before it is split.
                var keys = WebUtility.HtmlDecode(Regex.Match(page, "name=\"selectedKeys\" value=\"([^\"]*)\"").Groups[1].Value);
                Assert.Equal(new[] { "Table::public.customers", "Table::public.orders", "View::public.v_orders" }, keys.Split('\n').Order());

                // a selection that matches nothing is not sent to the target
                Assert.Contains("Nothing to execute", await Post(client, "Execute", Form(page, ("selectedKeys", ""), ("confirmExecute", "true"))));
                Assert.Contains("Deployment succeeded", await Post(client, "Execute", Form(page, ("selectedKeys", keys), ("confirmExecute", "true"))));

                // After deployment the same pair is compared again: customers now matches, and
                // orders and the view exist on both sides, so all three count as identical.
                page = await Post(client, "Recompare", Form(page, ("scProgressToken", "")));
                Assert.Contains("<span class=\"sc-num\">0</span> only in source", page);
                Assert.Contains("<span class=\"sc-num\">0</span> different", page);
                Assert.Contains("<span class=\"sc-num\">3</span> identical", page);
            }
            finally
            {
                // Pooled connections this process holds to the test databases are released before
                // the forced drops, which run even when an assertion fails.
                NpgsqlConnection.ClearAllPools();
                Pg("postgres", $"DROP DATABASE IF EXISTS {src} WITH (FORCE)");
                Pg("postgres", $"DROP DATABASE IF EXISTS {tgt} WITH (FORCE)");
            }
        }

        [Fact]
        public void PostgreSqlSchema_ReadsAnIndexWithIncludedColumns_AndTheSameTriggerNameOnTwoTables()
        {
            var db = "sc_read_" + Guid.NewGuid().ToString("N")[..8];
            Pg("postgres", $"CREATE DATABASE {db}");
            try
            {
                // Table a gets one index with an INCLUDE column, and a trigger named set_upd is
                // created on both a and b through one shared function.
                Pg(db, "CREATE TABLE a (id int, v int); CREATE TABLE b (id int); CREATE INDEX ix_a ON a (id) INCLUDE (v); " +
                       "CREATE FUNCTION touch() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN RETURN NEW; END $$; " +
                       "CREATE TRIGGER set_upd BEFORE UPDATE ON a FOR EACH ROW EXECUTE FUNCTION touch(); CREATE TRIGGER set_upd BEFORE UPDATE ON b FOR EACH ROW EXECUTE FUNCTION touch();");

                var model = new SchemaComparison.Engine.PostgreSqlSchemaProvider().ReadSchema(new SchemaComparison.Engine.ConnectionInfo
                    { Platform = SchemaComparison.Engine.DbPlatform.PostgreSql, Server = "127.0.0.1", Port = 5432, Database = db, UserName = "postgres", Password = "postgres" },
                    new SchemaComparison.Engine.ComparisonOptions());

                // The included column must not show up as a second index on a, and the two
                // same-named triggers must remain two entries.
                Assert.Single(model.Tables["public.a"].Indexes);
                Assert.Equal(2, model.Triggers.Count);
            }
            finally
            {
                NpgsqlConnection.ClearAllPools();
                Pg("postgres", $"DROP DATABASE IF EXISTS {db} WITH (FORCE)");
            }
        }

        [Fact]
        public void MySqlSchema_KeepsARoutineItsUserCannotRead_WithoutADefinition()
        {
            // Setup creates a login named after the database with SELECT on its tables and EXECUTE
            // on p1 only, and the schema is read through that login.
            var db = "sc_rt_" + Guid.NewGuid().ToString("N")[..8];
            static void My(string sql)
            {
                using var c = new MySqlConnector.MySqlConnection("Server=127.0.0.1;User ID=root;Password=Root#2026");
                c.Open();
                new MySqlConnector.MySqlCommand(sql, c).ExecuteNonQuery();
            }
            My($"CREATE DATABASE {db}; CREATE PROCEDURE {db}.p1() SELECT 1; CREATE USER '{db}'@'%' IDENTIFIED BY 'Ro#2026'; " +
               $"GRANT SELECT ON {db}.* TO '{db}'@'%'; GRANT EXECUTE ON PROCEDURE {db}.p1 TO '{db}'@'%';");
            try
            {
                var model = new SchemaComparison.Engine.MySqlSchemaProvider().ReadSchema(new SchemaComparison.Engine.ConnectionInfo
                    { Platform = SchemaComparison.Engine.DbPlatform.MySql, Server = "127.0.0.1", Port = 3306, Database = db, UserName = db, Password = "Ro#2026" },
                    new SchemaComparison.Engine.ComparisonOptions());

                // The procedure stays in the model with a null definition, and a read warning
                // names it.
                Assert.Null(model.Procedures["p1"].Definition);
                Assert.Contains(model.ReadWarnings, w => w.Contains("p1"));
            }
            finally
            {
                // Pools are cleared so no session of the restricted login is left open when it is
                // dropped.
                MySqlConnector.MySqlConnection.ClearAllPools();
                My($"DROP DATABASE IF EXISTS {db}; DROP USER IF EXISTS '{db}'@'%';");
            }
        }


        private static async Task<string> Post(HttpClient client, string action, HttpContent content)
        {
            // Every action posts to the schema compare controller and must answer 200 before its
            // body is returned, so a failing step stops the test at that step.
            var response = await client.PostAsync("/SchemaCompare/" + action, content);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }
    }
}
