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
        var folder = Path.IsPathRooted(settings.DataFolder) ? settings.DataFolder : Path.Combine(Directory.GetCurrentDirectory(), settings.DataFolder);
        var catalog = new Catalog(folder, settings.RefusedDatabases);
        var listener = new TcpListener(IPAddress.Loopback, settings.Port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{settings.Port}, data in {folder}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Session(client, catalog, settings).Run()) { IsBackground = true }.Start();
        }
    }
}
