/*
 * Reads storage-growth report data for one monitored job from SQL Server and returns it as lists
 * of string-valued rows. Each public method opens its own connection from _cs. It then runs either
 * inline SQL or one of three stored procedures, chosen by a report-type or level argument, and
 * maps result columns by name onto model properties, converting every value with the invariant
 * culture and turning NULL into an empty string. Date windows come from ResolveTrendWindow or from
 * inline parsing of a day count or an explicit start and end, and database names pass through
 * FormatDbNamesParam for lists or CleanSingleDbName for a single name. Every failure, including an
 * unparsable job id, is logged through _logger and yields 0 or a list rather than an exception.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class ReportService : IReportService
    {
        // ── DB Growth Trend: COUNT databases in requested window ─────────────

        public async Task<int> GetDbTrendDatabaseCountAsync(string jobId, string days, string startDate, string endDate)
        {
            // Any exception, such as Guid.Parse rejecting jobId or the connection failing, is
            // logged and turned into 0, so a caller sees the same result for an error as for a
            // window with no databases.
            try
            {
                // The resolved from and to bound CreateDateTime inclusively on both ends in the
                // query below.
                var (fromDt, toDt) = ResolveTrendWindow(days, startDate, endDate);
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                // COUNT(DISTINCT db_names) counts each database once, however many size snapshots
                // it has in the window; NOLOCK reads without waiting on writers.
                const string sql = @"SELECT COUNT(DISTINCT db_names) FROM dbo.Alert_DBSIZE WITH (NOLOCK) WHERE JobID = @JobID AND CreateDateTime >= @From AND CreateDateTime <= @To;";
                await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
                // JobID is typed explicitly as uniqueidentifier, while AddWithValue infers the SQL
                // type of the two date bounds from their DateTime values.
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@From", fromDt);
                cmd.Parameters.AddWithValue("@To",   toDt);
                var scalar = await cmd.ExecuteScalarAsync();
                // COUNT returns a single row, but the null and DBNull guards still map an empty or
                // NULL scalar to 0 before conversion.
                return scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error counting databases in the DB size trend window.");
                return 0;
            }
        }

        // ── DB Growth Trend: get all rows in date window ─────────────────────

        public async Task<List<DbSizeTrendRow>> GetDbSizeTrendAsync(string jobId, string days, string startDate, string endDate, string dbNames)
        {
            // The list is created outside the try, so rows read before a failure are still
            // returned after the failure is logged.
            var rows = new List<DbSizeTrendRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                var (fromDt, toDt) = ResolveTrendWindow(days, startDate, endDate);
                const string proc = "usp_get_db_size_growth_trend_rpt";
                // GetOverallDbSizeAsync calls the same procedure, and @Rpt_Type selects which
                // result this call receives.
                await using var cmd = new SqlCommand(proc, cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 120 };
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                // Names reach the procedure as a bracketed comma list or as the 1=1 and value; see
                // FormatDbNamesParam.
                cmd.Parameters.AddWithValue("@DB_Names", FormatDbNamesParam(dbNames));
                cmd.Parameters.AddWithValue("@StartDate", fromDt);
                cmd.Parameters.AddWithValue("@EndDate",   toDt);
                cmd.Parameters.AddWithValue("@Rpt_Type",  "DB_SIZE_TREND_GRAPH");
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var row = new DbSizeTrendRow();
                    // Columns are matched by name rather than position, so each property accepts
                    // several alias spellings. Unknown columns are skipped, and if two aliases for
                    // one property both appear, the later column wins.
                    for (int c = 0; c < rdr.FieldCount; c++)
                    {
                        // Invariant culture keeps numbers and dates in one format regardless of
                        // the machine's locale, so 12.5 stays 12.5 rather than 12,5. NULL becomes
                        // an empty string.
                        var col = rdr.IsDBNull(c) ? "" : Convert.ToString(rdr.GetValue(c), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                        switch (rdr.GetName(c))
                        {
                            case "db_names":
                            case "DB_Names":
                                row.DB_Names = col; break;
                            case "TotalSize":
                            case "TotalSize_GB":
                            case "TotalSizeGB":
                                row.TotalSizeGB = col; break;
                            case "DataSize":
                            case "DataSize_GB":
                                row.DataSizeGB = col; break;
                            case "Log_Size_GB":
                            case "LogSize":
                                row.LogSizeGB = col; break;
                            case "CheckDate":
                            case "CreateDateTime":
                                row.CheckDate = col; break;
                            case "JobID":
                                row.JobID = col; break;
                            default:
                                break;
                        }
                    }
                    // A row is added even when none of its columns matched, leaving its properties
                    // at their model defaults.
                    rows.Add(row);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching DB size trend."); }
            return rows;
        }

        // ── Disk Snapshot ─────────────────────────────────────────────────────

        public async Task<List<DiskDriveSnapshotRow>> GetDiskSnapshotAsync(string jobId, string driveName)
        {
            var rows = new List<DiskDriveSnapshotRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // Inline SQL: fetches latest per drive.
                var driveFilter = string.IsNullOrWhiteSpace(driveName) || driveName == "ALL"
                    ? "1=1"
                    : "[Drive_Name] = @DriveName";

                // Only driveFilter is interpolated, and it is one of two fixed strings. A blank or
                // ALL drive name gives 1=1, which leaves drives unrestricted; otherwise the name
                // travels as @DriveName. The subquery picks the job's newest CreateDateTime, and
                // rows must equal it exactly, so only the latest collection run appears. Grouping
                // by calendar day, job, drive and server gives one row per drive, with used space
                // as MAX size minus MAX free: 500 and 120 give 380.
                string sql = $@"SELECT D.JobID, A.ServerAddress, [Drive_Name],
                MAX([Drive_Size_GB]) DriveSizeGB,
                MAX([Drive_Size_GB])-MAX([Free_Space_GB]) Used_Space_GB,
                MAX([Free_Space_GB]) FreeSpaceGB,
                MAX([Space_Free_Percentage]) FreeSpaceInPercent,
                MAX(CAST([CreateDateTime] AS datetime)) [CreateDateTime]
                FROM [Alert_ServerDiskSpace] D with(nolock)
                INNER JOIN [AlertMe] A with(nolock) ON D.JobID = A.JobID
                WHERE CreateDateTime = (SELECT TOP 1 [CreateDateTime] FROM [Alert_ServerDiskSpace] with(nolock) WHERE JobID = @JobID ORDER BY [CreateDateTime] DESC)
                AND D.JobID = @JobID AND {driveFilter}
                GROUP BY DATEPART(YEAR,[CreateDateTime]),DATEPART(MONTH,[CreateDateTime]),DATEPART(DAY,[CreateDateTime]),D.JobID,Drive_Name,A.ServerAddress
                ORDER BY CreateDateTime DESC";

                await using var cmd = new SqlCommand(sql, cn);
                // JobID is bound as the string it arrived as, without the Guid.Parse that the
                // other methods apply.
                cmd.Parameters.AddWithValue("@JobID", jobId);
                // @DriveName is added only when the filter text references it, decided by
                // comparing against the same 1=1 literal chosen above.
                if (driveFilter != "1=1")
                    cmd.Parameters.AddWithValue("@DriveName", driveName);
                cmd.CommandTimeout = 120;

                await using var rdr = await cmd.ExecuteReaderAsync();
                // The names given here match the aliases in the SELECT above, such as
                // Used_Space_GB and FreeSpaceInPercent, so the two must change together.
                while (await rdr.ReadAsync())
                    rows.Add(new DiskDriveSnapshotRow
                    {
                        ServerAddress     = S(rdr, "ServerAddress"),
                        Drive_Name        = S(rdr, "Drive_Name"),
                        DriveSizeGB       = S(rdr, "DriveSizeGB"),
                        UsedSpaceGB       = S(rdr, "Used_Space_GB"),
                        FreeSpaceGB       = S(rdr, "FreeSpaceGB"),
                        FreeSpaceInPercent= S(rdr, "FreeSpaceInPercent"),
                        CreateDateTime    = S(rdr, "CreateDateTime"),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching disk snapshot."); }
            // On failure, the rows read so far are returned after logging.
            return rows;
        }

        // ── Disk Growth Trend ─────────────────────────────────────────────────

        public async Task<List<DiskGrowthTrendRow>> GetDiskGrowthTrendAsync(
            string jobId, string days, string startDate, string endDate, string driveName)
        {
            var rows = new List<DiskGrowthTrendRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                // A blank drive name is normalised to ALL, so the procedure receives ALL both for
                // blank input and for an explicit ALL.
                string driveFilter = string.IsNullOrWhiteSpace(driveName) || driveName == "ALL"
                    ? "ALL" : driveName;

                // Build date range
                DateTime from, to;
                string rptlevel;
                // An explicit range applies only when both dates are present and parse. Otherwise
                // days decides, so a startDate without an endDate is ignored.
                if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate) &&
                    DateTime.TryParse(startDate, out from) && DateTime.TryParse(endDate, out to))
                {
                    // An end value with no time part is stretched to 23:59:59 of that day so the
                    // whole end day is included; an end carrying a time is kept as given.
                    if (to.TimeOfDay == TimeSpan.Zero)
                        to = to.AddHours(23).AddMinutes(59).AddSeconds(59);
                    // Explicit ranges always report at DAY level, whatever their length.
                    rptlevel = "DAY";
                }
                else
                {
                    // A missing or unparsable day count falls back to 7.
                    int d = int.TryParse(days, out var dd) ? dd : 7;
                    // from is midnight d days ago and to is the last second of today, so days = 7
                    // spans eight calendar days including today.
                    from = DateTime.Today.AddDays(-d);
                    to = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59);
                    // Short windows get hourly points: days of 1 or 2 give HOUR and 3 or more give
                    // DAY. Zero or a negative count also gives HOUR, since it is not greater than
                    // 2.
                    rptlevel = d > 2 ? "DAY" : "HOUR";
                }

                const string proc = "usp_rpt_get_disk_Growth";
                await using var cmd = new SqlCommand(proc, cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 120 };
                cmd.Parameters.Add(new SqlParameter("@jobid", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@Startdate", from);
                cmd.Parameters.AddWithValue("@EndDate", to);
                cmd.Parameters.AddWithValue("@rptlevel", rptlevel);
                // The drive value, ALL or a specific name, is sent in the parameter named
                // @DB_Name.
                cmd.Parameters.AddWithValue("@DB_Name", driveFilter);

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var row = new DiskGrowthTrendRow();
                    // This uses the same by-name mapping as the DB trend: each property takes
                    // either alias, the later column wins if both appear, and unmatched columns
                    // are ignored.
                    for (int c = 0; c < rdr.FieldCount; c++)
                    {
                        var col = rdr.IsDBNull(c) ? "" : Convert.ToString(rdr.GetValue(c), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                        switch (rdr.GetName(c))
                        {
                            case "Drive_Name": row.Drive_Name = col; break;
                            case "Drive_Size_GB": row.DriveSizeGB = col; break;
                            case "DriveSizeGB":   row.DriveSizeGB = col; break;
                            case "Free_Space_GB": row.FreeSpaceGB = col; break;
                            case "FreeSpaceGB":   row.FreeSpaceGB = col; break;
                            case "Space_Free_Percentage": row.FreeSpacePercent = col; break;
                            case "FreeSpacePercent":      row.FreeSpacePercent = col; break;
                            // A CreateDateTime column and a CheckDate column both land in
                            // CheckDate, so callers read one field whichever name the procedure
                            // returns.
                            case "CreateDateTime": row.CheckDate = col; break;
                            case "CheckDate": row.CheckDate = col; break;
                            default: break;
                        }
                    }
                    rows.Add(row);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching disk growth trend."); }
            return rows;
        }

        // ── Overall DB Size ───────────────────────────────────────────────────

        public async Task<List<OverallDbSizeRow>> GetOverallDbSizeAsync(string jobId, string dbNames = "1=1 and ")
        {
            // The default dbNames is the 1=1 and value, which FormatDbNamesParam returns
            // unchanged, so omitting it sends the same @DB_Names as blank or ALL input.
            var rows = new List<OverallDbSizeRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                const string proc = "usp_get_db_size_growth_trend_rpt";
                await using var cmd = new SqlCommand(proc, cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 120 };
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@DB_Names",  FormatDbNamesParam(dbNames));
                // The window is fixed rather than taken from arguments: it runs from midnight 90
                // days ago to the current moment, including today's time of day.
                cmd.Parameters.AddWithValue("@StartDate", DateTime.Today.AddDays(-90));
                cmd.Parameters.AddWithValue("@EndDate",   DateTime.Now);
                // This report type selects a different result from the shared procedure, one whose
                // columns include ServerAddress, DB_STATE and Comment, which the trend mapping
                // lacks.
                cmd.Parameters.AddWithValue("@Rpt_Type",  "GRID_OVERALL_FILTERED_DB_SIZE");
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var row = new OverallDbSizeRow();
                    for (int c = 0; c < rdr.FieldCount; c++)
                    {
                        var col = rdr.IsDBNull(c) ? "" : Convert.ToString(rdr.GetValue(c), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                        // Only exact column names match here, without the alias variants accepted
                        // in the trend mapping.
                        switch (rdr.GetName(c))
                        {
                            case "DB_Names":       row.DB_Names        = col; break;
                            case "TotalSize_GB":  row.TotalSizeGB       = col; break;
                            case "DataSize_GB":   row.DataSizeGB        = col; break;
                            case "Log_Size_GB":   row.LogSizeGB         = col; break;
                            case "ServerAddress": row.ServerAddress     = col; break;
                            case "DB_STATE":      row.DbState           = col; break;
                            case "CreateDateTime":row.CreateDateTime    = col; break;
                            case "Comment":       row.Comment           = col; break;
                            default: break;
                        }
                    }
                    rows.Add(row);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching overall DB size."); }
            return rows;
        }

        // ── Private helpers ───────────────────────────────────────────────────

        private static string FormatDbNamesParam(string dbNames)
        {
            // Blank input, an existing 1=1 and value, or ALL in any letter case all collapse to
            // the same 1=1 and result.
            if (string.IsNullOrWhiteSpace(dbNames)) return "1=1 and ";
            var trimmed = dbNames.Trim();
            if (trimmed == "1=1 and" || trimmed == "1=1 and " ||
                trimmed.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                return "1=1 and ";
            // Example: db1; 'db2' ,[db3],db1 splits on commas and semicolons, and stripping
            // whitespace, quotes and backticks gives db1, db2, [db3], db1. Wrapping unbracketed
            // names gives [db1], [db2], [db3], [db1], and Distinct leaves three. Distinct compares
            // exactly, so [DB1] and [db1] both survive. A name bracketed on one side only, such as
            // [x, is stripped and rewrapped as [x].
            var parts = trimmed
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().Trim('\'', '"', '`').Trim())
                .Where(p => !string.IsNullOrEmpty(p) && p != "1=1 and")
                .Select(p => p.StartsWith("[") && p.EndsWith("]")
                    ? p
                    : "[" + p.Trim('[', ']') + "]")
                .Distinct();
            // Parts are joined with commas and no spaces. If every part was dropped, as with input
            // made only of separators, the 1=1 and value is returned instead.
            var joined = string.Join(",", parts);
            return string.IsNullOrWhiteSpace(joined) ? "1=1 and " : joined;
        }

        private static string CleanSingleDbName(string dbName)
        {
            if (string.IsNullOrWhiteSpace(dbName)) return "";
            // Strip any brackets [ ] and outer quotes
            return dbName.Trim().Trim('[', ']').Trim('\'', '"');
        }

        // ── DB Health: Table Space per DB ─────────────────────────────────────

        public async Task<List<DbHealthTableSpaceRow>> GetDbTableSpaceTrendAsync(
            string jobId, string dbName, string days, string? startDate = null, string? endDate = null)
        {
            var rows = new List<DbHealthTableSpaceRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();

                DateTime from, to;
                // An explicit range needs days to equal custom, ignoring case, plus two parsable
                // dates; every other case uses the day count. A null days throws at Equals, and
                // the catch then logs and returns the empty list.
                if (days.Equals("custom", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate) &&
                    DateTime.TryParse(startDate, out from) && DateTime.TryParse(endDate, out to))
                {
                    if (to.TimeOfDay == TimeSpan.Zero)
                        to = to.AddHours(23).AddMinutes(59).AddSeconds(59);
                }
                else
                {
                    // The fallback here is 15 days, not the 7 used for disk growth. days = custom
                    // with a missing or bad date also lands here, fails the integer parse, and so
                    // uses 15.
                    int d = int.TryParse(days, out var dd) ? dd : 15;
                    from = DateTime.Today.AddDays(-d);
                    to = DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59);
                }

                const string proc = "usp_rpt_DB_Space_Analysis";
                await using var cmd = new SqlCommand(proc, cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 120 };
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                // The name is passed bare, without the brackets FormatDbNamesParam would add.
                cmd.Parameters.AddWithValue("@DBNAME",    CleanSingleDbName(dbName));
                cmd.Parameters.AddWithValue("@StartDate", from);
                cmd.Parameters.AddWithValue("@EndDate",   to);
                // The three DB health methods share this procedure: @rptlevel selects a dated
                // table trend here, a database overall, or a table overall, and only this call
                // sends a date range.
                cmd.Parameters.AddWithValue("@rptlevel",  "TBL_SPC_DATEWISE_TREND");

                await using var rdr = await cmd.ExecuteReaderAsync();
                // GetDbTableSpaceOverallAsync uses the same column names and row type, so the two
                // mappings must stay in step if the row type or procedure columns change.
                while (await rdr.ReadAsync())
                    rows.Add(new DbHealthTableSpaceRow
                    {
                        TableName    = S(rdr, "tablename"),
                        RowCounts    = S(rdr, "RowCounts"),
                        ReservedMB   = S(rdr, "reserved_mb"),
                        DataMB       = S(rdr, "data_mb"),
                        IndexSizeMB  = S(rdr, "index_size_mb"),
                        UnusedMB     = S(rdr, "unused_mb"),
                        AsOnDatetime = S(rdr, "AsOnDatetime"),
                        DBName       = S(rdr, "DBNAME"),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching DbTableSpaceTrend."); }
            return rows;
        }

        /// <summary>
        /// Fetches database-level totals and the maximum data and log sizes for one cleaned
        /// database name at the DB_SPACE_OVERALL level, with no date range. Columns are mapped by
        /// exact name and unmatched ones are skipped. Errors are logged, and the rows read before
        /// the failure are returned.
        /// </summary>
        public async Task<List<DbHealthOverallRow>> GetDbSpaceOverallAsync(string jobId, string dbName)
        {
            var rows = new List<DbHealthOverallRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                const string proc = "usp_rpt_DB_Space_Analysis";
                await using var cmd = new SqlCommand(proc, cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 120 };
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@DBNAME",   CleanSingleDbName(dbName));
                cmd.Parameters.AddWithValue("@rptlevel", "DB_SPACE_OVERALL");

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var row = new DbHealthOverallRow();
                    for (int c = 0; c < rdr.FieldCount; c++)
                    {
                        var col = rdr.IsDBNull(c) ? "" : Convert.ToString(rdr.GetValue(c), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                        switch (rdr.GetName(c))
                        {
                            case "DB_Names":        row.DB_Names        = col; break;
                            case "TotalSize_GB":    row.TotalSizeGB     = col; break;
                            case "DataSize_GB":     row.DataSizeGB      = col; break;
                            case "Log_Size_GB":     row.LogSizeGB       = col; break;
                            case "AsOnDate":        row.AsOnDate        = col; break;
                            case "max_data_size_GB":row.MaxDataSizeGB   = col; break;
                            case "max_log_size_GB": row.MaxLogSizeGB    = col; break;
                            default: break;
                        }
                    }
                    rows.Add(row);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching DbSpaceOverall."); }
            return rows;
        }

        /// <summary>
        /// Makes the same procedure call as the dated table trend, but at the TBL_SPC_OVERALL level
        /// and with no date parameters. It returns per-table row counts and MB sizes for one
        /// cleaned database name. Errors are logged, and the rows read before the failure are
        /// returned.
        /// </summary>
        public async Task<List<DbHealthTableSpaceRow>> GetDbTableSpaceOverallAsync(string jobId, string dbName)
        {
            var rows = new List<DbHealthTableSpaceRow>();
            try
            {
                await using var cn = new SqlConnection(_cs);
                await cn.OpenAsync();
                const string proc = "usp_rpt_DB_Space_Analysis";
                await using var cmd = new SqlCommand(proc, cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 120 };
                cmd.Parameters.Add(new SqlParameter("@JobID", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                cmd.Parameters.AddWithValue("@DBNAME",   CleanSingleDbName(dbName));
                cmd.Parameters.AddWithValue("@rptlevel", "TBL_SPC_OVERALL");

                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                    rows.Add(new DbHealthTableSpaceRow
                    {
                        TableName    = S(rdr, "tablename"),
                        RowCounts    = S(rdr, "RowCounts"),
                        ReservedMB   = S(rdr, "reserved_mb"),
                        DataMB       = S(rdr, "data_mb"),
                        IndexSizeMB  = S(rdr, "index_size_mb"),
                        UnusedMB     = S(rdr, "unused_mb"),
                        AsOnDatetime = S(rdr, "AsOnDatetime"),
                        DBName       = S(rdr, "DBNAME"),
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "Error fetching DbTableSpaceOverall."); }
            return rows;
        }
    }
}
