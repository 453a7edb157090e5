using SQLPlanner.Services;
using SQLPlanner.Services.Bi;
using DatabaseManager.Core;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);

// Data Protection: persist keys to disk so they survive app process recycles.
// Critical on IIS — without persistence, every recycle invalidates AntiForgery
// tokens and authentication cookies, forcing all users to re-login and making
// form postbacks fail with "invalid verification token" until the user re-fetches.
var dpKeysPath = Path.Combine(AppContext.BaseDirectory, "DataProtection-Keys");
var dataProtection = builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(dpKeysPath))
    // Pin an explicit application name so keys stay readable even if the
    // install directory is renamed or the app is moved on disk.
    .SetApplicationName("SQLPlanner");
// DPAPI exists only on Windows; elsewhere the keys stay in that folder unencrypted.
if (OperatingSystem.IsWindows()) dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);

// Add services
DbTuning.Configuration = builder.Configuration;
builder.Services.AddControllersWithViews();
// Script-driven posts must send the antiforgery token in a header with this name. Forms still use
// the hidden field.
builder.Services.AddAntiforgery(options => options.HeaderName = "RequestVerificationToken");
// Session needs an IDistributedCache. This in-memory store loses all session data on restart and
// is not shared between instances.
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession(options =>
{
    options.IdleTimeout = TimeSpan.FromMinutes(30);
    options.Cookie.HttpOnly = true;
    // Essential, so the session cookie is still issued when a cookie-consent policy has not been
    // accepted.
    options.Cookie.IsEssential = true;
    options.Cookie.SecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest;
});
// "Cookies" matches the default scheme name that AddCookie registers under. If one of these two
// names changes, the other must change with it.
builder.Services.AddAuthentication("Cookies")
    .AddCookie(options =>
    {
        options.LoginPath = "/Account/Login";
        options.LogoutPath = "/Account/Logout";
        // Forbidden requests are sent to the login page, not to a separate access-denied view.
        options.AccessDeniedPath = "/Account/Login";
        // With sliding expiration, a request made after more than half of the 8 hours have passed
        // reissues the cookie with a fresh 8 hours.
        options.ExpireTimeSpan = TimeSpan.FromHours(8);
        options.SlidingExpiration = true;
        options.Cookie.HttpOnly = true;
        // Secure=always breaks cookie auth over http://, which is how the
        // app is normally accessed on LAN/local installs — user ends up
        // logged out as soon as they navigate to a new page.
        options.Cookie.SecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest;
    });
builder.Services.AddScoped<IAuthenticationService, AuthenticationService>();
builder.Services.AddScoped<IWaitAnalysisService, WaitAnalysisService>();
// This registers IHttpClientFactory for the services that call out over HTTP.
builder.Services.AddHttpClient();
builder.Services.AddScoped<IQueryAiAdvisorService, QueryAiAdvisorService>();
builder.Services.AddScoped<IQueryDetailService, QueryDetailService>();
builder.Services.AddScoped<IDashboardService, DashboardService>();
builder.Services.AddScoped<ITrialLicenseService, TrialLicenseService>();
builder.Services.AddScoped<ILicenseChecker, LicenseChecker>();
builder.Services.AddScoped<ICollectorHealthService, CollectorHealthService>();
builder.Services.AddScoped<IWaitAlertService, WaitAlertService>();
builder.Services.AddScoped<IReportService, ReportService>();
builder.Services.AddScoped<IWindowsServerHealthService, WindowsServerHealthService>();
builder.Services.AddScoped<IEventLogService, EventLogService>();
builder.Services.AddScoped<IItsmService, ItsmService>();
builder.Services.AddScoped<IHandoverNoteService, HandoverNoteService>();
builder.Services.AddScoped<IJobExecLogService, JobExecLogService>();
builder.Services.AddScoped<IIndexDefragService, IndexDefragService>();
builder.Services.AddScoped<IIndexShrinkDbService, IndexShrinkDbService>();
builder.Services.AddScoped<IDBScripterService, DBScripterService>();
builder.Services.AddScoped<IServerHealthService, ServerHealthService>();
builder.Services.AddScoped<IDataModelerService, DataModelerService>();
builder.Services.AddScoped<ISettingsService, SettingsService>();
builder.Services.AddScoped<IAIAssistantService, AIAssistantService>();
builder.Services.AddScoped<IEngineDiagnosticsService, EngineDiagnosticsService>();
// Singleton so the probe cache is shared across all sessions.
builder.Services.AddSingleton<IOllamaAvailabilityService, OllamaAvailabilityService>();
// Singleton — the bundled catalog is loaded once
builder.Services.AddSingleton<IQueryCatalogService, QueryCatalogService>();
builder.Services.AddScoped<IAiDashboardService, AiDashboardService>();
builder.Services.AddScoped<ILicenseEntryService, LicenseEntryService>();
builder.Services.AddScoped<IServerConnectionService, ServerConnectionService>();
builder.Services.AddScoped<IRegistrationService, RegistrationService>();
builder.Services.AddScoped<IMonitoredJobListService, MonitoredJobListService>();
builder.Services.AddScoped<ILiveMonitorService, LiveMonitorService>();
builder.Services.AddScoped<IAuditDashboardService, AuditDashboardService>();
builder.Services.AddScoped<IAuditLogService, AuditLogService>();
builder.Services.AddScoped<IAuditExportService, AuditExportService>();
builder.Services.AddScoped<IAuditIntegrityService, AuditIntegrityService>();
builder.Services.AddScoped<IAuditExclusionService, AuditExclusionService>();
builder.Services.AddScoped<IAuditAlertRuleService, AuditAlertRuleService>();
builder.Services.AddScoped<IAuditPermissionDeniedService, AuditPermissionDeniedService>();
builder.Services.AddScoped<IAuditComplianceWizardService, AuditComplianceWizardService>();
builder.Services.AddScoped<IAuditArchiveService, AuditArchiveService>();
builder.Services.AddMemoryCache();

// ── BI Studio services ──────────────────────────────────────────────────────
builder.Services.AddScoped<BiConfig>();
builder.Services.AddScoped<BiSqlExecutor>();
builder.Services.AddScoped<BiCache>();
// Run registry — singleton so it is shared across requests.
builder.Services.AddSingleton<BiRuns>();
builder.Services.AddScoped<BiConnectionService>();
builder.Services.AddScoped<BiParamStore>();
// BiRuns and BiNotesStore are singletons. They must not take any of the scoped BI services in
// their constructors.
builder.Services.AddSingleton<BiNotesStore>();
builder.Services.AddScoped<BiWidgetEngine>();
builder.Services.AddScoped<BiDatasetService>();
builder.Services.AddScoped<BiFolderService>();
builder.Services.AddScoped<BiDashboardService>();
builder.Services.AddScoped<BiSubReportService>();
builder.Services.AddScoped<BiFileSourceService>();
builder.Services.AddScoped<BiSecureService>();
builder.Services.AddScoped<BiPortabilityService>();
builder.Services.AddScoped<BiShareService>();
builder.Services.AddScoped<BiUsageService>();
builder.Services.AddScoped<BiSubscriptionService>();
builder.Services.AddScoped<BiSubscriptionScheduler>();
builder.Services.AddScoped<BiEmailSender>();
builder.Services.AddScoped<BiSubscriptionRunner>();

// This also drops the platform's other default providers, so logs go only to the console and the
// debugger.
builder.Logging.ClearProviders();
builder.Logging.AddConsole();
builder.Logging.AddDebug();

var app = builder.Build();

// Configure the HTTP request pipeline
if (app.Environment.IsDevelopment())
{
    app.UseDeveloperExceptionPage();
}
else
{
    // This is registered first so that it catches exceptions from every later middleware. HSTS is
    // applied only outside Development.
    app.UseExceptionHandler("/Home/Error");
    app.UseHsts();
}

// Browsers default to Windows-1252 for HTML/JS/CSS responses that don't
// declare a charset; our files are UTF-8, so any non-ASCII glyph (e.g. "—",
// "✕", "⚠", "·") renders as mojibake like "â€"". Force ";charset=utf-8"
// on text-based static responses so the browser decodes them correctly.
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = ctx =>
    {
        // This only adds a charset when none is present. For example, "text/css" becomes
        // "text/css; charset=utf-8", while "text/html; charset=iso-8859-1" is left alone.
        var ct = ctx.Context.Response.ContentType;
        if (!string.IsNullOrEmpty(ct)
            && !ct.Contains("charset", StringComparison.OrdinalIgnoreCase)
            && (ct.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                || ct == "application/javascript"
                || ct == "application/json"
                || ct == "image/svg+xml"))
        {
            ctx.Context.Response.ContentType = ct + "; charset=utf-8";
        }
    }
});
app.UseRouting();
// Authentication must run before UseAuthorization so that authorization sees the signed-in user.
// Session sits between them, after UseRouting, so that controllers can read it.
app.UseAuthentication();
app.UseSession();
app.UseAuthorization();

app.MapControllerRoute(
    name: "aiDashboard",
    pattern: "AiDashboard/{action=Index}/{id?}",
    defaults: new { controller = "AiDashboard", action = "Index" });
    
app.MapControllerRoute(
    name: "liveMonitor",
    pattern: "LiveMonitor/{action=Index}/{id?}",
    defaults: new { controller = "LiveMonitor", action = "Index" });

// A bare "/" resolves to Account/Login.
app.MapControllerRoute(
    name: "default",
    pattern: "{controller=Account}/{action=Login}/{id?}");

app.Run();

// The tests start the app in-process through this class.
public partial class Program { }
