using SQLPlanner.Models;

namespace SQLPlanner.Services;

public partial class LiveMonitorService : ILiveMonitorService
{
    public partial class ServerDbInfo
    {
        /// <summary>
        /// SQL Server connection string for the server's default database (master when none is set),
        /// as BuildSqlServerCs builds it.
        /// </summary>
        public string ConnectionString => BuildSqlServerCs(this);

        /// <summary>Seconds a command may run; the SqlCommand default.</summary>
        public int CommandTimeout { get; set; } = 30;

        /// <summary>The Oracle service name: the default database, XE when none is set (as BuildOracleCs).</summary>
        public string ConnectionDatabase => string.IsNullOrEmpty(DefaultDatabase) ? "XE" : DefaultDatabase.Trim();

        public string UserName => LoginName;
    }
}
