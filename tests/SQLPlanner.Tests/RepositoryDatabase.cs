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

        public RepositoryDatabase()
        {
            var settings = new Settings { Port = 0 };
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
                .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:SQLPlanner_Compact_DB"] = ConnectionString })
                .Build();
        }

        public void Dispose()
        {
            _listener.Stop();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("repository")]
    public sealed class RepositoryCollection : ICollectionFixture<RepositoryDatabase> { }
}
