/*
 * Defines the General Menu as static data with no logic: six categories holding 45 items, in list
 * order. Each item carries display text, an icon and a title, plus either a Controller and Action
 * pair or, for exactly one item, an ExternalUrl. These strings are not checked against real
 * controllers at compile time. A renamed controller or action therefore leaves its entry pointing
 * at a name that no longer exists until it is edited here.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Helpers;

/// <summary>
/// Categories and items of the General Menu dropdown. Every item is either a
/// controller/action or an explicit ExternalUrl.
/// </summary>
public static class SiteNavigation
{
    /// <summary>
    /// A getter-only static auto-property: the list is built once, when the class is first used,
    /// and the same instance is returned to every caller for the life of the process. With no
    /// setter, the property cannot be replaced, but the List itself stays mutable. An Add or Remove
    /// made by one caller would change the menu for everyone afterwards, and List&lt;T&gt; has no
    /// locking for concurrent writes. Code that builds the menu on each request should only read
    /// it.
    /// </summary>
    public static List<NavCategory> Categories { get; } = new()
    {
        new NavCategory
        {
            // Dashboards holds nine items, and the six category names are all distinct. The
            // Dashboard/Index item here is also where AccountController sends users after a
            // successful sign-in, and when an already signed-in user opens the login page.
            // Renaming or removing that action therefore affects more than this menu.
            Name = "Dashboards",
            Icon = "bi-speedometer2",
            Items = new()
            {
                new NavItem
                {
                    // Every controller-based item sets the same five properties in this order. The
                    // Controller/Action pairs are all distinct across the 44 such items, so the
                    // pair can pick out one entry. Icon cannot do that, because values such as
                    // bi-speedometer2 and bi-hdd repeat across items and categories. Title is free
                    // text and may be long, as it is here.
                    Text  = "Live Activity Monitor",
                    Icon  = "bi-broadcast",
                    Title = "Real-Time Live Activity, Sessions, Waits & Health Command Center across IaaS, PaaS, On-Premise & Cloud (SQL Server, PostgreSQL, MySQL, Oracle).",
                    Controller = "LiveMonitor",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Analyze DB Server Waits",
                    Icon  = "bi-reception-4",
                    Title = "Advanced Database Server Waits and Performance Analysis.",
                    Controller = "Analysis",
                    Action     = "WaitAnalysis"
                },
                new NavItem
                {
                    Text  = "MS SQL Server Dashboard",
                    Icon  = "bi-speedometer2",
                    Title = "View MS SQL Server Health, Performance and Alerts.",
                    Controller = "Dashboard",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Windows Server Dashboard",
                    Icon  = "bi-hdd",
                    Title = "View Windows Server Health, Performance, IIS, Services, Storage Reports and Alerts.",
                    Controller = "WindowsServer",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Windows Event Log Dashboard",
                    Icon  = "bi-card-list",
                    Title = "View Windows Event Log Reports and Alerts.",
                    Controller = "EventLog",
                    Action     = "Analytics"
                },
                new NavItem
                {
                    Text  = "High Availability Monitoring",
                    Icon  = "bi-shuffle",
                    Title = "Monitor SQL Server Always On availability groups and replicas.",
                    Controller = "Report",
                    Action     = "HighAvailability"
                },
                new NavItem
                {
                    Text  = "SQL Server Audits Dashboard",
                    Icon  = "bi-eye-fill",
                    Title = "Create SQL Server Audit Job and View Dashboard.",
                    Controller = "Audit",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "SQL Planner AI Assistant",
                    Icon  = "bi-lightning-fill",
                    Title = "Ask anything about server monitoring data and performance health.",
                    Controller = "AIAssistant",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "AI Dashboard",
                    Icon  = "bi-speedometer2",
                    Title = "Dynamic AI Monitoring Dashboard powered by Local Ollama & Query Catalog.",
                    Controller = "AiDashboard",
                    Action     = "Index"
                }
            }
        },
        // ── Database Tools ────────
        new NavCategory
        {
            Name = "Database Tools",
            Icon = "bi-terminal-fill",
            Items = new()
            {
                new NavItem
                {
                    // Database Tools holds five items. The Bi controller serves two of them,
                    // Builder and Reports, and a third, Settings, under Administration & Help.
                    // Matching on Controller alone therefore finds more than one entry, and the
                    // action name is needed to tell them apart.
                    Text  = "DB Manager (Query Studio)",
                    Icon  = "bi-terminal-fill",
                    Title = "Query, view, script and manage your database servers.",
                    Controller = "DatabaseManager",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Compare Database Schema",
                    Icon  = "bi-arrow-left-right",
                    Title = "Compare two database schemas and generate a sync script.",
                    Controller = "SchemaCompare",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Data Modeler",
                    Icon  = "bi-grid-fill",
                    Title = "Generate data model, database design, reverse engineering.",
                    Controller = "DataModeler",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "BI Dashboard Designer",
                    Icon  = "bi-align-start",
                    Title = "Build drag-and-drop BI dashboards and reports.",
                    Controller = "Bi",
                    Action     = "Builder"
                },
                new NavItem
                {
                    Text  = "My BI Reports",
                    Icon  = "bi-folder2-open",
                    Title = "Browse and open published BI reports.",
                    Controller = "Bi",
                    Action     = "Reports"
                }
            }
        },
        new NavCategory
        {
            Name = "Create Jobs & Monitoring",
            Icon = "bi-plus-circle-fill",
            Items = new()
            {
                new NavItem
                {
                    // Create Jobs & Monitoring holds five items. The Audit controller appears here
                    // with NewJob and under Dashboards with Index, so the action name is again
                    // what separates two entries. Create is the action for two items here that use
                    // different controllers, Alert and BackupJob.
                    Text  = "Create MS SQL Server Monitoring Job",
                    Icon  = "bi-plus-circle-fill",
                    Title = "Create a job to monitor SQL Server performance, health, storage and alert settings.",
                    Controller = "Alert",
                    Action     = "Create"
                },
                new NavItem
                {
                    Text  = "Create/Manage DB Wait Stats Collector",
                    Icon  = "bi-arrow-left-right",
                    Title = "Create a collector job to monitor Database Server (SQL Server, MySQL, PostgreSQL, Oracle) and analyse DB Server performance by wait.",
                    Controller = "ServerConnection",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Create SQL Server Audits Job",
                    Icon  = "bi-card-list",
                    Title = "Create a job to monitor SQL Server audit (DDL, operations, logins, server/database changes).",
                    Controller = "Audit",
                    Action     = "NewJob"
                },
                new NavItem
                {
                    Text  = "Create SQL Backup Job",
                    Icon  = "bi-save-fill",
                    Title = "Create SQL Server database and schedule database backup jobs.",
                    Controller = "BackupJob",
                    Action     = "Create"
                },
                new NavItem
                {
                    Text  = "Create Scripting Job",
                    Icon  = "bi-terminal-fill",
                    Title = "Generate schema and data scripts for selected databases/objects.",
                    Controller = "DBScripter",
                    Action     = "Index"
                }
            }
        },
        new NavCategory
        {
            Name = "Analyze SQL Server (Reports)",
            Icon = "bi-bar-chart-line-fill",
            Items = new()
            {
                new NavItem
                {
                    // Analyze SQL Server (Reports) holds ten items, seven of which go to the
                    // Report controller. An eighth Report item, HighAvailability, sits under
                    // Dashboards, so the Report controller's actions are spread across two
                    // categories rather than grouped in one.
                    Text  = "Analyze Server Performance / Health",
                    Icon  = "bi-bar-chart-line-fill",
                    Title = "Analyse SQL Server resource usage (Expensive Queries, Deadlocks, Blockers, etc.).",
                    Controller = "ServerHealth",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Analyze Performance Counter Metrics",
                    Icon  = "bi-bar-chart-line-fill",
                    Title = "Generate SQL Server performance KPI reports (connections, activities, buffer, cache, lazy writes, etc.).",
                    Controller = "Report",
                    Action     = "AnalyzeServerPerformanceKPI"
                },
                new NavItem
                {
                    Text  = "Analyze Server Disk & DB Storage",
                    Icon  = "bi-hdd",
                    Title = "Storage growth and usage trends at server and database level.",
                    Controller = "Report",
                    Action     = "AnalyzeDbDriveStorage"
                },
                new NavItem
                {
                    Text  = "Analyze Index Fragmentation & Defrag",
                    Icon  = "bi-wrench-adjustable",
                    Title = "View index fragmentation and perform defragmentation as needed.",
                    Controller = "IndexDefrag",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Database Server Estate Report",
                    Icon  = "bi-diagram-3-fill",
                    Title = "Version, edition and configuration for every monitored SQL Server, PostgreSQL, MySQL and Oracle instance.",
                    Controller = "Report",
                    Action     = "ServerEstate"
                },
                new NavItem
                {
                    Text  = "View Historical Alerts List",
                    Icon  = "bi-exclamation-triangle-fill",
                    Title = "Browse historical alerts generated by monitoring jobs.",
                    Controller = "Report",
                    Action     = "AlertNotifications"
                },
                new NavItem
                {
                    Text  = "SQL Agent Job Execution Status",
                    Icon  = "bi-clock-fill",
                    Title = "Historical execution history for SQL Server Agent jobs.",
                    Controller = "Report",
                    Action     = "AgentJobReport"
                },
                new NavItem
                {
                    Text  = "Disk Space Report (All Servers)",
                    Icon  = "bi-hdd",
                    Title = "Consolidated disk space report for all monitored servers.",
                    Controller = "Report",
                    Action     = "DiskSpaceReport"
                },
                new NavItem
                {
                    Text  = "Azure SQL DB Space Report",
                    Icon  = "bi-cloud-fill",
                    Title = "Azure SQL DB space report across all monitored servers.",
                    Controller = "Report",
                    Action     = "DbSpaceReport"
                },
                new NavItem
                {
                    Text  = "Database Backup History Report",
                    Icon  = "bi-save-fill",
                    Title = "Historical database backup report across all monitored servers.",
                    Controller = "Report",
                    Action     = "BackupHistory"
                }
            }
        },
        new NavCategory
        {
            Name = "Operations & Ticketing",
            Icon = "bi-list-task",
            Items = new()
            {
                new NavItem
                {
                    // Operations & Ticketing holds five items, each pointing at the Index action
                    // of its own controller. No other item in the whole list uses any of these
                    // five controllers.
                    Text  = "View / Edit Monitoring & Audit Jobs",
                    Icon  = "bi-pencil-square",
                    Title = "View and maintain all configured SQL Server monitoring and audit jobs.",
                    Controller = "MonitoredJobList",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "ServiceNow Ticket Management",
                    Icon  = "bi-tags-fill",
                    Title = "Authorise and create ServiceNow incidents and review ITSM ticket history.",
                    Controller = "Itsm",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Check Job Log",
                    Icon  = "bi-card-list",
                    Title = "View SQL Planner job execution logs and status.",
                    Controller = "JobExecLog",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Handover Notes / Task Management",
                    Icon  = "bi-list-task",
                    Title = "Manage handover notes and team tasks for operations.",
                    Controller = "HandoverNotes",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Restore SQL Database",
                    Icon  = "bi-box-arrow-in-down",
                    Title = "Restore databases from backups.",
                    Controller = "DBRestore",
                    Action     = "Index"
                }
            }
        },
        new NavCategory
        {
            Name = "Administration & Help",
            Icon = "bi-gear-fill",
            Items = new()
            {
                new NavItem
                {
                    // Administration & Help holds eleven items, the most of any category. It
                    // contains the only item with an ExternalUrl, and that item sets no Controller
                    // or Action, so code that builds a link must check ExternalUrl before relying
                    // on those two. Six items here share the Help controller and differ only by
                    // action. Settings/Index and Bi/Settings are separate entries despite the
                    // shared word.
                    Text  = "Settings",
                    Icon  = "bi-wrench-adjustable",
                    Title = "Configure SQL Planner application and connection settings.",
                    Controller = "Settings",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "BI Module Settings",
                    Icon  = "bi-gear-fill",
                    Title = "Configure BI report paths, viewer URL and retention.",
                    Controller = "Bi",
                    Action     = "Settings"
                },
                new NavItem
                {
                    Text  = "Customers",
                    Icon  = "bi-people-fill",
                    Title = "Customers the monitored servers and jobs belong to.",
                    Controller = "Customer",
                    Action     = "Index"
                },
                // External link: no Controller/Action.
                new NavItem
                {
                    Text        = "Online Document",
                    Icon        = "bi-book-fill",
                    Title       = "View online documentation and user guides.",
                    ExternalUrl = "https://product-docs.example/docs/"
                },
                new NavItem
                {
                    Text  = "License Details",
                    Icon  = "bi-award-fill",
                    Title = "Apply SQL Planner License and View Usage.",
                    Controller = "License",
                    Action     = "Index"
                },
                new NavItem
                {
                    Text  = "Where to Start in SQL Planner",
                    Icon  = "bi-play-circle-fill",
                    Title = "Where to start from in SQL Planner.",
                    Controller = "Help",
                    Action     = "WhereToStart"
                },
                new NavItem
                {
                    Text  = "Automate Backup",
                    Icon  = "bi-hdd",
                    Title = "How to automate Backup, AutoRestore and DBCC CheckDB.",
                    Controller = "Help",
                    Action     = "AutomateBackup"
                },
                new NavItem
                {
                    Text  = "How to Create Monitoring Job & Alert",
                    Icon  = "bi-speedometer2",
                    Title = "How to create a monitoring job and configure alerts.",
                    Controller = "Help",
                    Action     = "MonitoringJobGuide"
                },
                new NavItem
                {
                    Text  = "Data Modeler Guide",
                    Icon  = "bi-diagram-3-fill",
                    Title = "Design, reverse engineer, forward engineer and migrate database schemas with the Data Modeler.",
                    Controller = "Help",
                    Action     = "DataModelerGuide"
                },
                new NavItem
                {
                    Text  = "Database Scripting & Object Backup",
                    Icon  = "bi-terminal-fill",
                    Title = "Database scripting and object-level backup automation.",
                    Controller = "Help",
                    Action     = "ScriptingAutomation"
                },
                new NavItem
                {
                    Text  = "Change SMTP Setting (Email Alerts)",
                    Icon  = "bi-envelope-fill",
                    Title = "Change SMTP settings to receive email alerts.",
                    Controller = "Help",
                    Action     = "NotificationSetting"
                }
            }
        }
    };
}
