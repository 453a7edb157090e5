/*
 * Entry point for a single report run. It checks the one argument, loads appsettings.json from the
 * executable's directory, reads the connection string, crypto key and optional log path, then
 * makes one call to ReportRunner.GenerateAsync. It returns 1 for usage or configuration errors and
 * 0 otherwise.
 */
using DatabaseManagerReportGenerator;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading.Tasks;

// Runs one saved Database Manager dashboard's report, by dashboard id:
//   DatabaseManagerReportGenerator.exe DBManager_ReportGenerate|<dashboardId>
//
// The dashboard itself lives in DbManager_Dashboards; its email delivery settings
// (recipients, include-data, minimum-rows threshold, subject template) live in
// DbManager_ScheduledReports.
public class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: DatabaseManagerReportGenerator.exe DBManager_ReportGenerate|<dashboardId>");
            return 1;
        }

        // "DBManager_ReportGenerate|42" splits into the prefix and "42"; a string with an extra
        // pipe gives more than two parts and is rejected, the prefix is matched
        // case-insensitively, and any arguments after the first are ignored.
        var arg = args[0].Split('|');
        if (arg.Length != 2 || !arg[0].Equals("DBManager_ReportGenerate", StringComparison.OrdinalIgnoreCase)
            || !long.TryParse(arg[1], out long dashboardId))
        {
            Console.WriteLine("Unrecognized argument: " + args[0]);
            Console.WriteLine("Usage: DatabaseManagerReportGenerator.exe DBManager_ReportGenerate|<dashboardId>");
            return 1;
        }

        // With optional set to false, a missing appsettings.json throws at Build instead of
        // returning 1.
        var config = new ConfigurationBuilder()
                                .SetBasePath(AppContext.BaseDirectory)
                                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
                                .Build();

        string? connectionString = config.GetConnectionString("SQLPlanner_Compact_DB");
        if (string.IsNullOrEmpty(connectionString))
        {
            Console.WriteLine("Connection string 'SQLPlanner_Compact_DB' is not configured in appsettings.json.");
            return 1;
        }
        string? cryptoKey = config["CryptoEngine:EncryptionKey"];
        if (cryptoKey == null)
        {
            Console.WriteLine("CryptoEngine:EncryptionKey is not configured in appsettings.json.");
            return 1;
        }
        // LogFilePath may be absent, in which case the runner logs to the console.
        string? logFilePath = config["LogFilePath"];

        // Report failures are caught inside GenerateAsync, so the exit code is 0 even when no
        // email was sent.
        await ReportRunner.GenerateAsync(connectionString, cryptoKey, dashboardId, logFilePath);
        return 0;
    }
}
