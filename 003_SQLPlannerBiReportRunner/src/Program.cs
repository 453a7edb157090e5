using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SQLPlanner.Services.Bi;

namespace SQLPlanner.BiReportRunner;

/// <summary>
/// Headless BI report runner.
/// Invoked by the Windows scheduled task as:
///   BiReportRunner.exe BIReport_Subscription|&lt;subscription_id&gt;
/// and runs the subscription through the shared BiSubscriptionRunner.
/// </summary>
public class Program {
    private static async Task<int> Main(string[] args) {
        if (args.Length == 0) {
            Console.WriteLine("Usage: BiReportRunner.exe BIReport_Subscription|<subscriptionId>");
            return 1;
        }

        var parts = args[0].Split('|');
        // Exactly one '|' is allowed. The prefix ignores case, and the id may carry a sign or
        // surrounding whitespace, so "-3" passes.
        if (parts.Length != 2 || !parts[0].Equals("BIReport_Subscription", StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(parts[1], out var subscriptionId)) {
            Console.WriteLine($"Unrecognized argument: {args[0]}");
            Console.WriteLine("Usage: BiReportRunner.exe BIReport_Subscription|<subscriptionId>");
            return 1;
        }

        // A scheduled run starts in another folder: the settings are the ones beside the program.
        var bldr = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        // The web app's folder (Bi:WebContentRoot, relative to the program) is the content root, so
        // file-backed datasets come from its App_Data and a relative report folder lies under it.
        var webRoot = bldr.Environment.ContentRootPath = Path.GetFullPath(bldr.Configuration["Bi:WebContentRoot"] ?? ".", AppContext.BaseDirectory);
        if (bldr.Configuration["Bi:ReportPath"] is { } reportPath) bldr.Configuration["Bi:ReportPath"] = Path.GetFullPath(reportPath, webRoot);
        bldr.Services.AddMemoryCache();
        bldr.Services.AddScoped<BiConfig>();
        bldr.Services.AddScoped<BiSqlExecutor>();
        bldr.Services.AddScoped<BiCache>();
        bldr.Services.AddSingleton<BiRuns>();
        bldr.Services.AddScoped<BiConnectionService>();
        bldr.Services.AddScoped<BiParamStore>();
        bldr.Services.AddScoped<BiWidgetEngine>();
        bldr.Services.AddScoped<BiDatasetService>();
        bldr.Services.AddScoped<BiFolderService>();
        bldr.Services.AddScoped<BiDashboardService>();
        bldr.Services.AddScoped<BiSubReportService>();
        bldr.Services.AddScoped<BiFileSourceService>();
        bldr.Services.AddScoped<BiSecureService>();
        bldr.Services.AddScoped<BiShareService>();
        bldr.Services.AddScoped<BiUsageService>();
        bldr.Services.AddScoped<BiSubscriptionService>();
        bldr.Services.AddScoped<BiEmailSender>();
        bldr.Services.AddScoped<BiSubscriptionRunner>();

        using var host = bldr.Build();
        // Scoped services come from this one scope, so the runner and the BiConfig below share its
        // instances and are disposed with it.
        using var scope = host.Services.CreateScope();
        var runner = scope.ServiceProvider.GetRequiredService<BiSubscriptionRunner>();
        // Resolve the viewer URL once here and hand it to the shared runner.
        runner.ViewerBaseUrl = await scope.ServiceProvider.GetRequiredService<BiConfig>().ViewerUrlAsync();
        var status = await runner.RunAsync(subscriptionId);
        Console.WriteLine($"BI subscription {subscriptionId}: {status}");
        // Skipped and Inactive count as success so the scheduled task does not flag them; any
        // other status string, including an unknown one, exits 1.
        return status is "Success" or "Skipped" or "Inactive" ? 0 : 1;
    }
}
