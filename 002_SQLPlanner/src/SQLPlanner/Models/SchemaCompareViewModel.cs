using System.Collections.Generic;

namespace SQLPlanner.Models
{
    /// <summary>
    /// CurrentStep starts at 1 and matches the numbered step sections below, which run from 1 to 7.
    /// </summary>
    public class SchemaCompareViewModel
    {
        public int CurrentStep { get; set; } = 1;

        // Step 1 — technology
        public string SelectedTechnology { get; set; } = "SqlServer";
        /// <summary>
        /// Continue starts enabled for the default SqlServer choice.
        /// </summary>
        public bool TechContinueEnabled { get; set; } = true;
        /// <summary>
        /// TechNote has no initializer, so it is null until a note is set.
        /// </summary>
        public string TechNote { get; set; }
        public bool ShowPortFields { get; set; }              // false for SqlServer — port fields hidden

        // Step 2 — connections
        public string SrcServer { get; set; }
        public string SrcPort { get; set; }
        public string SrcUser { get; set; }
        /// <summary>
        /// Both sides default to "Windows" auth and "Default" SSL, so a connection can be attempted
        /// before either is touched.
        /// </summary>
        public string SrcAuth { get; set; } = "Windows";
        public string SrcSsl { get; set; } = "Default";
        public string TgtServer { get; set; }
        public string TgtPort { get; set; }
        public string TgtUser { get; set; }
        public string TgtAuth { get; set; } = "Windows";
        public string TgtSsl { get; set; } = "Default";
        public string ConnMessage { get; set; }               // null or empty = no message

        // Step 3 — databases, comparing and report
        public List<string> SourceDatabases { get; set; } = new List<string>();
        public List<string> TargetDatabases { get; set; } = new List<string>();
        public string SelectedSourceDb { get; set; }
        public string SelectedTargetDb { get; set; }
        public string CompareMessage { get; set; }            // null or empty = no message

        // Step 4 — report results
        public string SummaryHtml { get; set; } = "";         // Badges, Alert, and Table rows
        public string GroupsHtml { get; set; } = "";          // Migration groups HTML from JS
        public string RisksHtml { get; set; } = "";           // Migration risks HTML from JS
        public string ReadNotesHtml { get; set; } = "";       // Read notes HTML from JS

        // Step 5 — diff
        public string DiffHeadsHtml { get; set; } = "";       // Server/DB labels inside Add/Remove cards
        /// <summary>
        /// JSON array for diff selection. Each row: liType (add|remove), path, full,
        /// srvDb (Client/Server label for server cards), diffKey (opsGrpKey|group|script) matching
        /// scriptMap and regenerate — unique across clients/servers/DBs/script variants.
        /// </summary>
        public string ClientDataScript { get; set; } = "";

        // Step 6 — script
        public string ScriptText { get; set; } = "";          // Live migration script
        /// <summary>
        /// A key that itself contains ';' would be split into two, e.g. "a;b" yields keys "a" and
        /// "b".
        /// </summary>
        public string SelectedKeys { get; set; } = "";        // Semicolon-separated

        // Step 7 — execution
        public string ExecMessage { get; set; }               // null or empty = no message
        /// <summary>
        /// The warning class is set even when ExecMessage is empty, so the view must check the
        /// message before showing the box.
        /// </summary>
        public string ExecMessageCss { get; set; } = "sc-msg-warn";

        // Pre-generate registration gate
        public bool ShowRegistrationPopup { get; set; }
        public string DeployLogHtml { get; set; } = "";
    }
}
