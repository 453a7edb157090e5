namespace SQLPlanner.Models
{
    /// <summary>
    /// ServerId is a long here, while ServerConnectionFormModel.EditServerId is a string, so ids
    /// are converted when moving between the list and the form.
    /// </summary>
    public class MonitoredServerRow
    {
        public long ServerId { get; set; }
        public string FriendlyName { get; set; } = "";
        public string HostName { get; set; } = "";
        /// <summary>monitored_servers.EngineType — drives DNS port default until user overrides.</summary>
        public string EngineType { get; set; } = "SqlServer";
        public string AuthText { get; set; } = "";
        /// <summary>
        /// Nullable, so a missing poll time is null rather than a sentinel date.
        /// </summary>
        public System.DateTime? LastPolledUtc { get; set; }
    }

    /// <summary>Add/Edit Server Connection form.</summary>
    public class ServerConnectionFormModel
    {
        /// <summary>
        /// Nullable string; values need parsing before they can be compared with a long ServerId.
        /// </summary>
        public string? EditServerId { get; set; }
        public string FriendlyName { get; set; } = "";
        public string HostName { get; set; } = "";
        /// <summary>
        /// Port is nullable, unlike HostName, so an absent port stays null rather than "".
        /// </summary>
        public string? Port { get; set; }
        public string DefaultDatabase { get; set; } = "";
        /// <summary>DB2 / Oracle / Postgre / MySQL — UI choice drives detail_key and poller.</summary>
        public string EngineType { get; set; } = "SqlServer";
        /// <summary>0 = Windows identity (LocalSystem) — only meaningful for SQL Server path; one-shot runs skip impersonation when 0.</summary>
        public byte AuthType { get; set; } = 1;
        /// <summary>Required when AuthType = 1 (SQL login) or for non-SQL-Server engines.</summary>
        public string LoginName { get; set; } = "";
        /// <summary>
        /// Password is nullable; null is distinct from an empty password.
        /// </summary>
        public string? Password { get; set; }
        /// <summary>Collection cadence in milliseconds (1000 / 2000 / 3000 = 1s / 2s / 3s). SQL Server only.</summary>
        public int SampleIntervalMs { get; set; } = 1000;
        /// <summary>Windows time zone id (IANA-style on Linux) applied to ReadHeartbeat alert timestamps.</summary>
        public string TimeZoneId { get; set; } = "UTC";
        /// <summary>Encryption intent. Engine-specific values stored verbatim under heartbeat's reserved
        /// `ssl_mode` key for non-SqlServer rows. For SqlServer rows the column maps to the legacy
        /// `ConnectionType` key instead.</summary>
        public string SslMode { get; set; } = "None";
    }

    /// <summary>Result of a multi-engine Server Health probe.</summary>
    public class EngineProbeDto
    {
        /// <summary>
        /// Numeric facts such as CpuCount, MemoryGb and DatabaseCount are strings, so an empty
        /// value can mean "not collected" without a sentinel number.
        /// </summary>
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string EngineType { get; set; } = "";
        public string Version { get; set; } = "";
        public string HostName { get; set; } = "";
        public string StartTime { get; set; } = "";
        public string UptimeDays { get; set; } = "";
        public string CpuCount { get; set; } = "";
        public string MemoryGb { get; set; } = "";
        public string MaxConnections { get; set; } = "";
        public string DatabaseCount { get; set; } = "";
        public System.Collections.Generic.List<EngineProbeItem> Items { get; set; } = new System.Collections.Generic.List<EngineProbeItem>();
        public string SkippedSections { get; set; } = "";
    }

    /// <summary>One row from a multi-engine Server Health probe — UI renders key-value table.
    /// Mirrors SQL-side PowerShell rows (Uptime, Max Connections, DB Size Total GB/Data/Log, plus 'Storage Type').</summary>
    public class EngineProbeItem
    {
        /// <summary>
        /// Label and Value are both free text, so rows from different engines fit the same table.
        /// </summary>
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>Result of inline Test Connection (best-effort adapter open).</summary>
    public class ServerConnectionTestResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Detail is nullable. Message defaults to "" and is always present, while Detail may be
        /// absent.
        /// </summary>
        public string? Detail { get; set; }
    }
}
