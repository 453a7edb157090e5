/*
 * Reads the scheduling database to fill a job execution log page with three things: a sorted list
 * of server addresses, the jobs for a chosen server (or all jobs), and the log rows matching a
 * search. Each method opens its own connection from the one connection string read at construction
 * and runs a single query with NOLOCK hints. Each method maps rows into model objects, turning
 * NULLs into empty strings or null. A server address is tied to jobs through the
 * BackupJobConfiguration, DB_Scripter and Index_Shrink_Stats tables, both in GetJobListAsync and
 * in GetLogsAsync, where chosen job IDs take precedence over a server name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    /// <summary>JobExecLog page: no sproc usage.</summary>
    public class JobExecLogService : IJobExecLogService
    {
        /// <summary>
        /// Read once in the constructor and used to open a fresh connection for every query.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<JobExecLogService> _logger;

        public JobExecLogService(IConfiguration configuration, ILogger<JobExecLogService> logger)
        {
            // Throws InvalidOperationException when 'SQLPlanner_Compact_DB' is missing, so a
            // misconfiguration fails when the service is created rather than on the first query.
            _connectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _logger = logger;
        }

        public async Task<List<SelectListItem>> GetServerListAsync()
        {
            var list = new List<SelectListItem>();
            await using var cn = new SqlConnection(_connectionString);
            // Addresses from four tables are merged; UNION drops duplicates, so an address present
            // in several tables appears once, and the list is sorted alphabetically.
            var sql = @"
            SELECT DISTINCT ServerAddress FROM (
                SELECT DISTINCT [ServerAddress] FROM [AlertMe] WITH (nolock)
                UNION SELECT DISTINCT [ServerAddress] FROM [BackupJobConfiguration] WITH (nolock)
                UNION SELECT DISTINCT [ServerAddress] FROM [DB_Scripter] WITH (nolock)
                UNION SELECT DISTINCT [ServerAddress] FROM [Index_Shrink_Stats] WITH (nolock)
            ) ServerAddress ORDER BY ServerAddress";
            await using var cmd = new SqlCommand(sql, cn);
            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // NULL addresses are skipped rather than added as empty entries.
                if (!reader.IsDBNull(0))
                {
                    var v = reader.GetString(0);
                    // The address serves as both the display text and the value of the item.
                    list.Add(new SelectListItem(v, v));
                }
            }
            return list;
        }

        public async Task<List<JobExecLogJobItem>> GetJobListAsync(string? serverName)
        {
            var list = new List<JobExecLogJobItem>();
            await using var cn = new SqlConnection(_connectionString);

            string sql;
            // A null, empty or whitespace server name selects every non-deleted job except those
            // with JobType 8.
            if (string.IsNullOrWhiteSpace(serverName))
            {
                // The display name is "name | description" when the description is non-blank after
                // trimming. For example, JobName "Nightly" with description "Full" gives "Nightly
                // | Full", while a whitespace-only description gives just "Nightly".
                sql = @"SELECT DISTINCT J.[JobName] + CASE WHEN LTRIM(RTRIM(ISNULL(J.[JobDescription], ''))) <> '' THEN ' | ' + J.[JobDescription] ELSE '' END AS Jobname, J.[JobID] AS Jobid
                FROM [JobMaster] J WITH (nolock)
                WHERE J.IsDeleted = 0 AND ISNULL(J.JobType, 0) <> 8
                ORDER BY Jobname";
            }
            else
            {
                // With a server name, only jobs linked on that address through
                // BackupJobConfiguration, DB_Scripter or Index_Shrink_Stats are returned; AlertMe
                // is not consulted here and, unlike the other branch, no JobType filter applies.
                sql = @"SELECT DISTINCT Jobname, Jobid FROM (
                SELECT DISTINCT J.[JobID] Jobid, [JobName] + CASE WHEN LTRIM(RTRIM(ISNULL([JobDescription], ''))) <> '' THEN ' | ' + [JobDescription] ELSE '' END Jobname, [ServerAddress]
                    FROM [JobMaster] J WITH (nolock) INNER JOIN [BackupJobConfiguration] A WITH (nolock) ON J.jobid = A.Jobid
                    WHERE J.IsDeleted = 0
                UNION
                SELECT DISTINCT J.[JobID] Jobid, [JobName] + CASE WHEN LTRIM(RTRIM(ISNULL([JobDescription], ''))) <> '' THEN ' | ' + [JobDescription] ELSE '' END Jobname, [ServerAddress]
                    FROM [JobMaster] J WITH (nolock) INNER JOIN [DB_Scripter] A WITH (nolock) ON J.jobid = A.Jobid
                    WHERE J.IsDeleted = 0
                UNION
                SELECT DISTINCT J.[JobID] Jobid, [JobName] + CASE WHEN LTRIM(RTRIM(ISNULL([JobDescription], ''))) <> '' THEN ' | ' + [JobDescription] ELSE '' END Jobname, [ServerAddress]
                    FROM [JobMaster] J WITH (nolock) INNER JOIN [Index_Shrink_Stats] A WITH (nolock) ON J.jobid = A.Jobid
                    WHERE J.IsDeleted = 0
            ) JobsDetail WHERE ServerAddress = @ServerName ORDER BY Jobname";
            }

            await using var cmd = new SqlCommand(sql, cn);
            // The parameter exists only in the server branch; trimming lets " SRV1 " match rows
            // stored as "SRV1".
            if (!string.IsNullOrWhiteSpace(serverName))
                cmd.Parameters.AddWithValue("@ServerName", serverName.Trim());

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // GetGuid requires JobID to be a uniqueidentifier column; the id is returned in
                // its hyphenated text form.
                list.Add(new JobExecLogJobItem
                {
                    JobName = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    JobId = reader.IsDBNull(1) ? "" : reader.GetGuid(1).ToString()
                });
            }
            return list;
        }

        public async Task<List<JobExecLogRow>> GetLogsAsync(JobExecLogSearchRequest request)
        {
            var rows = new List<JobExecLogRow>();

            // The match is exact and case-sensitive. Any value other than "Success" or "Fail",
            // including null, selects every row, including those whose status is NULL. Only these
            // fixed fragments and orderDir are spliced into the SQL text; request values travel as
            // parameters.
            var execCondition = request.ExecStatus switch
            {
                "Success" => "L.JobExecutionSuccessOrFail = 1",
                "Fail" => "L.JobExecutionSuccessOrFail = 0",
                _ => "(L.JobExecutionSuccessOrFail IN (0, 1) OR L.JobExecutionSuccessOrFail IS NULL)"
            };

            // "Oldest" in any letter case sorts ascending; any other value lists the newest logs
            // first.
            var orderDir = string.Equals(request.OrderBy, "Oldest", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

            string whereExtra = "";
            var parameters = new List<SqlParameter>();

            // Job IDs take precedence: when at least one is given, ServerName is ignored.
            if (request.JobIds != null && request.JobIds.Count > 0)
            {
                var idParams = new List<string>();
                for (int i = 0; i < request.JobIds.Count; i++)
                {
                    // One parameter is created per id. For example, two ids produce " AND M.JobID
                    // IN (@JobId0,@JobId1)".
                    var paramName = $"@JobId{i}";
                    idParams.Add(paramName);
                    // Guid.Parse throws FormatException for any id that is not a GUID, before the
                    // connection opens, so the whole search fails.
                    parameters.Add(new SqlParameter(paramName, System.Data.SqlDbType.UniqueIdentifier) { Value = Guid.Parse(request.JobIds[i]) });
                }
                whereExtra = " AND M.JobID IN (" + string.Join(",", idParams) + ")";
            }
            else if (!string.IsNullOrWhiteSpace(request.ServerName))
            {
                // Restricts logs to jobs linked to the address through the same three tables used
                // by GetJobListAsync; the single @ServerName parameter serves all three
                // references.
                whereExtra = @" AND M.JobID IN (
                SELECT J.[JobID] FROM [JobMaster] J WITH (nolock) INNER JOIN [BackupJobConfiguration] A WITH (nolock) ON J.jobid = A.Jobid WHERE A.ServerAddress = @ServerName
                UNION SELECT J.[JobID] FROM [JobMaster] J WITH (nolock) INNER JOIN [DB_Scripter] A WITH (nolock) ON J.jobid = A.Jobid WHERE A.ServerAddress = @ServerName
                UNION SELECT J.[JobID] FROM [JobMaster] J WITH (nolock) INNER JOIN [Index_Shrink_Stats] A WITH (nolock) ON J.jobid = A.Jobid WHERE A.ServerAddress = @ServerName
            )";
                parameters.Add(new SqlParameter("@ServerName", request.ServerName.Trim()));
            }

            // Rows need a non-deleted job with JobType other than 8, a non-blank log description
            // and a CreateDatetime between StartDate and EndDate, both ends inclusive. The LEFT
            // JOIN attaches DBCC_Result messages for the same job and LogFileID, concatenated by
            // FOR XML PATH, each prefixed with '--> ' and a newline. STUFF then removes the first
            // character of the combined text. The summary omits messages whose ERROR is 2593 or
            // 8997, and logs without DBCC results get NULL in both columns.
            var sql = $@"
            SELECT M.JobID, [JobName], [JobDescription], [JobType], LogDescription, [JobExecutionSuccessOrFail],
                dbo.[fn_format_date_time]('DD_MON_YYYY', [CreateDatetime]) CreateDatetime,
                d.DBCC_Full_Output, d.DBCC_Summary
            FROM [JobMaster] M WITH (nolock)
            INNER JOIN [JobLog] L WITH (nolock) ON M.JobID = L.JobID
            LEFT JOIN (
                SELECT DISTINCT jobid, LogId,
                    DBCC_Full_Output = STUFF((SELECT '--> ' + char(10) + CAST([MessageText] AS NVARCHAR(MAX))
                        FROM [DBCC_Result] t2 WITH (nolock) WHERE t2.jobid = t1.jobid AND t1.LogId = t2.LogId FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''),
                    DBCC_Summary = STUFF((SELECT '--> ' + char(10) + CAST([MessageText] AS NVARCHAR(MAX))
                        FROM [DBCC_Result] t2 WITH (nolock) WHERE t2.jobid = t1.jobid AND t1.LogId = t2.LogId AND ERROR NOT IN (2593, 8997) FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '')
                FROM [DBCC_Result] t1 WITH (nolock)
            ) d ON d.jobid = l.JobID AND d.LogId = l.LogFileID
            WHERE M.IsDeleted = 0
              AND ISNULL(M.JobType, 0) <> 8
              AND LTRIM(RTRIM(ISNULL(L.LogDescription, ''))) <> ''
              AND L.CreateDatetime BETWEEN @StartDate AND @EndDate AND {execCondition}{whereExtra}
            ORDER BY L.CreateDatetime {orderDir}";

            await using var cn = new SqlConnection(_connectionString);
            // 120 seconds, above SqlCommand's default of 30, because the query concatenates DBCC
            // output across the whole date range.
            await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
            // AddWithValue infers the SQL types from the request's date values.
            cmd.Parameters.AddWithValue("@StartDate", request.StartDate);
            cmd.Parameters.AddWithValue("@EndDate", request.EndDate);
            // Adds the id parameters or the @ServerName parameter, depending on the branch taken;
            // the array is empty when neither filter was given.
            cmd.Parameters.AddRange(parameters.ToArray());

            await cn.OpenAsync();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // GetBoolean requires a bit column; a NULL status stays null rather than being
                // read as false.
                bool? success = reader.IsDBNull(reader.GetOrdinal("JobExecutionSuccessOrFail"))
                    ? null
                    : reader.GetBoolean(reader.GetOrdinal("JobExecutionSuccessOrFail"));
                // Columns are looked up by name. CreateDatetime is already text from
                // fn_format_date_time, so it is read as a string. The DBCC fields stay null rather
                // than "" when the log has no DBCC results.
                rows.Add(new JobExecLogRow
                {
                    JobId = reader.IsDBNull(reader.GetOrdinal("JobID")) ? "" : reader.GetGuid(reader.GetOrdinal("JobID")).ToString(),
                    JobName = reader.IsDBNull(reader.GetOrdinal("JobName")) ? "" : reader.GetString(reader.GetOrdinal("JobName")),
                    JobDescription = reader.IsDBNull(reader.GetOrdinal("JobDescription")) ? "" : reader.GetString(reader.GetOrdinal("JobDescription")),
                    JobType = reader.IsDBNull(reader.GetOrdinal("JobType")) ? 0 : reader.GetInt32(reader.GetOrdinal("JobType")),
                    LogDescription = reader.IsDBNull(reader.GetOrdinal("LogDescription")) ? "" : reader.GetString(reader.GetOrdinal("LogDescription")),
                    JobExecutionSuccessOrFail = success,
                    CreateDatetimeDisplay = reader.IsDBNull(reader.GetOrdinal("CreateDatetime")) ? "" : reader.GetString(reader.GetOrdinal("CreateDatetime")),
                    DbccFullOutput = reader.IsDBNull(reader.GetOrdinal("DBCC_Full_Output")) ? null : reader.GetString(reader.GetOrdinal("DBCC_Full_Output")),
                    DbccSummary = reader.IsDBNull(reader.GetOrdinal("DBCC_Summary")) ? null : reader.GetString(reader.GetOrdinal("DBCC_Summary"))
                });
            }
            return rows;
        }
    }
}
