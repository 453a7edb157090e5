// Stand-in for SQL Server: listens on 127.0.0.1 and serves each connection on its own thread.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace SqlServerStandIn;

public sealed class Settings
{
    public int Port { get; set; } = 1433;
    public string DataFolder { get; set; } = "data";
    public List<string> RefusedDatabases { get; set; } = new();
    public string Login { get; set; } = "sa";
    public string Password { get; set; } = "StandIn#2026";
    /// <summary>The SMTP server Database Mail sends through (sp_send_dbmail).</summary>
    public string MailHost { get; set; } = "127.0.0.1";
    public int MailPort { get; set; } = 2525;
    public string MailFrom { get; set; } = "sqlserver@localhost";
    /// <summary>The certificate (with its key) TLS is served with; clients trust it once it is in their trust store.</summary>
    public string CertificateFile { get; set; } = ServerCertificate.DefaultFile;

    /// <summary>The one SQL login the stand-in knows.</summary>
    public bool Accepts(string user, string password) => string.Equals(user, Login, StringComparison.OrdinalIgnoreCase) && password == Password;
}

public static class Program
{
    public static int Main(string[] args)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var settings = File.Exists(file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) : new Settings();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": settings.Port = int.Parse(args[i + 1]); break;
                case "--data": settings.DataFolder = args[i + 1]; break;
            }
        }
        // --certificate: makes the certificate if missing and prints its file, for the trust store.
        if (args.Contains("--certificate"))
        {
            ServerCertificate.Get(settings.CertificateFile);
            Console.WriteLine(settings.CertificateFile);
            return 0;
        }
        var folder = Path.IsPathRooted(settings.DataFolder) ? settings.DataFolder : Path.Combine(Directory.GetCurrentDirectory(), settings.DataFolder);
        var catalog = new Catalog(folder, settings.RefusedDatabases);
        int apply = Array.IndexOf(args, "--apply");
        if (apply >= 0) return Apply(catalog, args[apply + 1], args.Skip(apply + 2).Where(a => !a.StartsWith("--")).ToList());
        var listener = Start(settings, catalog);
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, data in {folder}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Listens on 127.0.0.1 (port 0 takes a free one) and serves each client on its own thread.</summary>
    public static TcpListener Start(Settings settings, Catalog catalog)
    {
        Builtins.Settings = settings;
        var listener = new TcpListener(IPAddress.Loopback, settings.Port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                client.NoDelay = true;
                new Thread(() => new Session(client, catalog, settings).Run()) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    /// <summary>--apply DATABASE FILE...: runs each script, batch by batch, in that database.</summary>
    public static int Apply(Catalog catalog, string database, List<string> files)
    {
        using var engine = new Engine(catalog, database, "sa");
        int errors = 0;
        foreach (var file in files.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
        {
            foreach (var batch in DatabaseManager.Core.SqlScriptSplitter.SplitSqlServerBatches(File.ReadAllText(file)))
                foreach (var m in engine.ExecuteBatch(batch).OfType<MessageOutput>().Where(m => m.Error))
                {
                    errors++;
                    Console.Error.WriteLine($"{Path.GetFileName(file)}: error {m.Number}: {m.Text}");
                }
            Console.WriteLine($"{Path.GetFileName(file)}: applied");
        }
        return errors == 0 ? 0 : 1;
    }
}
