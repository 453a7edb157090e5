extern alias StandIn;
using System.Net;
using Microsoft.Extensions.Configuration;
using StandIn::SqlServerStandIn;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>
    /// The repository database as the product sees it: the SQL Server stand-in on a free port of
    /// 127.0.0.1, with the schema scripts of 002_SQLPlanner/src/Database applied through it.
    /// </summary>
    public sealed class RepositoryDatabase : IDisposable
    {
        private readonly System.Net.Sockets.TcpListener _listener;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        public string ConnectionString { get; }
        public IConfiguration Configuration { get; }
        /// <summary>Database Mail (sp_send_dbmail) of the stand-in delivers here.</summary>
        public MailSink Mail { get; } = new MailSink();
        /// <summary>The key of the shipped settings files, under which the first rows were encrypted.</summary>
        public const string CryptoKey = "planner-local-key-2026";

        public RepositoryDatabase()
        {
            var settings = new Settings { Port = 0, MailPort = Mail.Port };
            var catalog = new Catalog(_folder, new[] { "SQLPlanner_License_Cloud" });
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "002_SQLPlanner"))) dir = Path.GetDirectoryName(dir)!;
            var scripts = Directory.GetFiles(Path.Combine(dir, "002_SQLPlanner", "src", "Database"), "*.sql").ToList();
            if (StandIn::SqlServerStandIn.Program.Apply(catalog, "SQLPlanner_Compact_DB", scripts) != 0)
                throw new InvalidOperationException("The repository scripts did not apply through the stand-in.");
            _listener = StandIn::SqlServerStandIn.Program.Start(settings, catalog);
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            ConnectionString = $"Data Source=127.0.0.1,{port};Initial Catalog=SQLPlanner_Compact_DB;User ID={settings.Login};Password={settings.Password};Encrypt=False";
            Configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SQLPlanner_Compact_DB"] = ConnectionString, ["CryptoEngine:EncryptionKey"] = CryptoKey })
                .Build();
            // the product's mail goes by Database Mail through this stand-in
            Execute("UPDATE ApplicationConfiguration SET Val = @v WHERE ParameterDetails = 'EMAILSETTING' AND [Keys] = @k",
                ("@k", "SMTP"), ("@v", $"127.0.0.1,{port}"));
        }

        /// <summary>Runs one statement in the repository database (test setup).</summary>
        public object? Execute(string sql, params (string Name, object? Value)[] parameters)
        {
            using var cn = new Microsoft.Data.SqlClient.SqlConnection(ConnectionString);
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cn);
            foreach (var (n, v) in parameters) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
            cn.Open();
            var r = cmd.ExecuteScalar();
            return r is DBNull ? null : r;
        }

        public void Dispose()
        {
            _listener.Stop();
            Mail.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("repository")]
    public sealed class RepositoryCollection : ICollectionFixture<RepositoryDatabase> { }
}
