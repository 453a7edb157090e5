#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_Sidebar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__Sidebar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            string ctrl = ViewContext.RouteData.Values["controller"]?.ToString();
            string act  = ViewContext.RouteData.Values["action"]?.ToString();
            bool Is(string c, string a) =>
                string.Equals(ctrl, c, StringComparison.OrdinalIgnoreCase)
                && string.Equals(act, a, StringComparison.OrdinalIgnoreCase);

            WriteLiteral(@"
<nav id=""spSidebar"" class=""sp-sidebar"">
   

    <div class=""sp-sidebar-header"">
        <span class=""sp-sidebar-section-title"">Dashboards</span>
        <button type=""button"" class=""sp-sidebar-toggle"" id=""spSidebarToggle"" title=""Collapse / Expand"">
            <span class=""bi bi-chevron-left""></span>
        </button>
    </div>
    <a href=""");
            Write(Url.Action("Index", "Dashboard"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Dashboard","Index") ? " active" : "");
            WriteLiteral(@""" title=""MS SQL Server Dashboard"">
        <span class=""bi bi-speedometer2""></span>
        <span class=""sp-sidebar-text"">SQL Server Dashboard</span>
    </a>
    <a href=""");
            Write(Url.Action("Index", "LiveMonitor"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("LiveMonitor","Index") ? " active" : "");
            WriteLiteral(@""" title=""Live Activity Monitor — Real-Time Multi-Engine Database Command Center"">
        <span class=""bi bi-broadcast text-success""></span>
        <span class=""sp-sidebar-text"">Live Activity Monitor <span class=""badge bg-success"" style=""font-size: 8px; padding: 2px 4px; vertical-align: middle;"">LIVE</span></span>
    </a>
    <a href=""");
            Write(Url.Action("WaitAnalysis", "Analysis"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Analysis","WaitAnalysis") ? " active" : "");
            WriteLiteral(@""" title=""Analyze SQL Server Waits"">
        <span class=""bi bi-reception-4""></span>
        <span class=""sp-sidebar-text"">Analyze SQL Waits</span>
    </a>
    <a href=""");
            Write(Url.Action("HighAvailability", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","HighAvailability") ? " active" : "");
            WriteLiteral(@""" title=""High Availability (Always On) Monitoring"">
        <span class=""bi bi-shuffle""></span>
        <span class=""sp-sidebar-text"">HA Monitoring</span>
    </a>

    <div class=""sp-sidebar-sep""></div>
    <div class=""sp-sidebar-section"">Analyze SQL Server</div>

    <a href=""");
            Write(Url.Action("Index", "ServerHealth"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("ServerHealth","Index") ? " active" : "");
            WriteLiteral(@""" title=""Analyze Server Performance / Health (Deadlocks & Blocking)"">
        <span class=""bi bi-bar-chart-line-fill""></span>
        <span class=""sp-sidebar-text"">Server Health</span>
    </a>
    <a href=""");
            Write(Url.Action("AnalyzeServerPerformanceKPI", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","AnalyzeServerPerformanceKPI") ? " active" : "");
            WriteLiteral(@""" title=""Analyze Performance Counter Metrics"">
        <span class=""bi bi-bar-chart-line-fill""></span>
        <span class=""sp-sidebar-text"">Performance KPI</span>
    </a>
    <a href=""");
            Write(Url.Action("Index", "ServerHealth")+"#tab-io");
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("ServerHealth","Index") ? " active" : "");
            WriteLiteral(@""" title=""Analyze IO"">
        <span class=""bi bi-hdd""></span>
        <span class=""sp-sidebar-text"">Analyze IO</span>
    </a>
    <a href=""");
            Write(Url.Action("AnalyzeDbDriveStorage", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","AnalyzeDbDriveStorage") ? " active" : "");
            WriteLiteral(@""" title=""Analyze Server Disk & DB Storage"">
        <span class=""bi bi-hdd""></span>
        <span class=""sp-sidebar-text"">Disk & DB Storage</span>
    </a>
    <a href=""");
            Write(Url.Action("Index", "IndexDefrag"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("IndexDefrag","Index") ? " active" : "");
            WriteLiteral(@""" title=""Analyze Index Fragmentation & Defrag"">
        <span class=""bi bi-wrench-adjustable""></span>
        <span class=""sp-sidebar-text"">Index Defrag</span>
    </a>

    <div class=""sp-sidebar-sep""></div>
    <div class=""sp-sidebar-section"">Reports</div>

    <a href=""");
            Write(Url.Action("ServerEstate", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","ServerEstate") ? " active" : "");
            WriteLiteral(@""" title=""Database Server Estate Report — SQL Server, PostgreSQL, MySQL and Oracle"">
        <span class=""bi bi-diagram-3-fill""></span>
        <span class=""sp-sidebar-text"">Server Estate</span>
    </a>
    <a href=""");
            Write(Url.Action("AlertNotifications", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","AlertNotifications") ? " active" : "");
            WriteLiteral(@""" title=""View Historical Alerts List"">
        <span class=""bi bi-exclamation-triangle-fill""></span>
        <span class=""sp-sidebar-text"">Historical Alerts</span>
    </a>
    <a href=""");
            Write(Url.Action("AgentJobReport", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","AgentJobReport") ? " active" : "");
            WriteLiteral(@""" title=""SQL Agent Job Execution Status"">
        <span class=""bi bi-clock-fill""></span>
        <span class=""sp-sidebar-text"">Agent Job Status</span>
    </a>
    <a href=""");
            Write(Url.Action("DiskSpaceReport", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","DiskSpaceReport") ? " active" : "");
            WriteLiteral(@""" title=""Disk Space Report (All Servers)"">
        <span class=""bi bi-hdd""></span>
        <span class=""sp-sidebar-text"">Disk Space (All)</span>
    </a>
    <a href=""");
            Write(Url.Action("BackupHistory", "Report"));
            WriteLiteral("\" class=\"sp-sidebar-link");
            Write(Is("Report","BackupHistory") ? " active" : "");
            WriteLiteral("\" title=\"Database Backup History Report\">\n        <span class=\"bi bi-save-fill\"></span>\n        <span class=\"sp-sidebar-text\">Backup History</span>\n    </a>\n</nav>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
