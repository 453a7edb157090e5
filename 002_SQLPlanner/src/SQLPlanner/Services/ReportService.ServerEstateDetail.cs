/*
 * Builds the estate detail for one monitored server. It first resolves the id form. It then reads
 * the job's stored connection details and newest configuration snapshot from the repository, but
 * only when the user has access. Finally it opens its own connection to the instance and reads the
 * live configuration through LiveProbeSql. The stored snapshot is the Srvr_Config row that the
 * alert collector's PullServerConfiguration appends, so the three RecordDrift calls put what was
 * captured then beside what the instance reports now. Inside the try, every failure ends up in
 * dto.Error instead of being thrown.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using System.Data;
using static SQLPlanner.Services.EstateDrift;

namespace SQLPlanner.Services
{
    public partial class ReportService : IReportService
    {
        /// <summary>
        /// jobId may be a bare GUID, "job:&lt;guid&gt;" or "srv:&lt;guid&gt;". userId is used only
        /// for the access test inside the repository query.
        /// </summary>
        public async Task<ServerEstateDetailDto> GetServerEstateDetailAsync(string jobId, string userId)
        {
            var dto = new ServerEstateDetailDto();
            // These stay empty until the repository row is read, so a failure before that point
            // logs an empty server name.
            string server = "", user = "", enc = "", domain = "", authType = "";

            // Servers keyed "srv:<guid>" are engine rows rather than monitored ones;
            // their detail is read through the engine estate lookup instead.
            if (jobId != null
                && jobId.StartsWith("srv:", StringComparison.OrdinalIgnoreCase))
                return await GetEngineEstateDetailAsync(jobId.Substring(4));

            // Expand the "job:<guid>" form back to the raw guid BEFORE the access test and lookup,
            // else those queries receive a string that is not a server GUID.
            if (jobId != null
                && jobId.StartsWith("job:", StringComparison.OrdinalIgnoreCase))
                jobId = jobId.Substring(4);

            // The two prefix branches above run outside this try, so an exception from the engine
            // lookup reaches the caller rather than dto.Error.
            try
            {
                // A malformed id is refused here, which also guarantees that the Guid.Parse below
                // cannot throw.
                if (!Guid.TryParse(jobId, out _)) { dto.Error = "Invalid server id."; return dto; }

                await using (var dbx1 = new SqlConnection(_cs))
                {
                    // OUTER APPLY keeps the job even when no Srvr_Config row exists yet, and then
                    // the ISNULL columns come back empty. Otherwise it takes only the newest
                    // snapshot by CreateDateTime. The IN test against
                    // udf_get_users_access_to_server makes a job outside the user's access look
                    // exactly like a missing or deleted one.
                    await using var cmdx1 = new SqlCommand(@"
                SELECT TOP 1
                    A.ServerAddress, A.UserID, A.Pwd, A.DBName, ISNULL(A.Login_Authentication_Type,'') AS AuthType,
                    ISNULL(J.JobName,'') AS JobName,
                    ISNULL(C.ServerName,'') AS ServerName, ISNULL(C.Edition,'') AS Edition,
                    ISNULL(C.ProductVersion,'') AS ProductVersion, ISNULL(C.ServerProductLevel,'') AS PatchLevel,
                    ISNULL(C.LicenseType,'') AS LicenseType, ISNULL(C.SqlCharSetName,'') AS SqlCharSetName,
                    ISNULL(C.SqlSortOrderName,'') AS SqlSortOrderName,
                    C.CreateDateTime AS CapturedOn, ISNULL(C.ResourceLastUpdateDateTime,'') AS ResourceLastUpdate
                FROM AlertMe A WITH(NOLOCK)
                INNER JOIN JobMaster J WITH(NOLOCK) ON A.JobID = J.JobID
                OUTER APPLY (SELECT TOP 1 * FROM Srvr_Config c WITH(NOLOCK)
                             WHERE c.JobID = A.JobID ORDER BY c.CreateDateTime DESC) C
                WHERE A.JobID = @JobID AND J.IsDeleted = 0
                  AND A.JobID IN (SELECT jobid FROM udf_get_users_access_to_server(@UserID));", dbx1)
                    { CommandTimeout = 60 };
                    cmdx1.Parameters.Add(new SqlParameter("@JobID", System.Data.SqlDbType.UniqueIdentifier) { Value = Guid.Parse(jobId) });
                    cmdx1.Parameters.AddWithValue("@UserID", userId);
                    await dbx1.OpenAsync();
                    await using var rdx1 = await cmdx1.ExecuteReaderAsync();
                    // No row covers three cases with one message: a missing job, a job whose
                    // JobMaster row is deleted, and a job the user may not see.
                    if (await rdx1.ReadAsync())
                    {
                        // DBName lands in the variable named domain and becomes the initial
                        // catalog below. Pwd is still encrypted at this point.
                        server = S(rdx1, "ServerAddress"); user = S(rdx1, "UserID"); enc = S(rdx1, "Pwd"); domain = S(rdx1, "DBName"); authType = S(rdx1, "AuthType");
                        dto.ServerAddress = server;
                        dto.JobName = S(rdx1, "JobName");
                        dto.StoredServerName = S(rdx1, "ServerName");
                        dto.StoredEdition = S(rdx1, "Edition");
                        dto.StoredProductVersion = S(rdx1, "ProductVersion");
                        dto.StoredPatchLevel = S(rdx1, "PatchLevel");
                        dto.StoredLicenseType = S(rdx1, "LicenseType");
                        dto.StoredSqlCharSetName = S(rdx1, "SqlCharSetName");
                        dto.StoredSqlSortOrderName = S(rdx1, "SqlSortOrderName");
                        dto.StoredCapturedOn = S(rdx1, "CapturedOn");
                        dto.StoredResourceLastUpdate = S(rdx1, "ResourceLastUpdate");
                    }
                    else { dto.Error = "That server is not available for your account."; return dto; }
                }

                // A job row can exist with an empty ServerAddress. There is nothing to connect to
                // then, so the stored fields already read are returned together with the error.
                if (string.IsNullOrWhiteSpace(server))
                {
                    dto.Error = "No server address is registered for this monitoring job.";
                    return dto;
                }

                string pwd = "";
                // An empty Pwd means no password. A decryption failure is only logged: the probe
                // still runs with an empty password, and a resulting login failure surfaces
                // through the SqlException handler.
                try { pwd = string.IsNullOrEmpty(enc) ? "" : CryptoEngine.Decrypt(enc, _cryptoKey); }
                catch (Exception dex) { _logger.LogWarning(dex, "Estate detail: could not decrypt AlertMe.Pwd for JobID={JobId}.", jobId); }

                // Pooling is off, so each probe opens its own physical connection and closes it on
                // dispose. Without a stored DBName the connection goes to master, and a 10-second
                // connect limit keeps an unreachable host from holding the request long.
                var sb = new SqlConnectionStringBuilder
                {
                    DataSource = server,
                    InitialCatalog = string.IsNullOrWhiteSpace(domain) ? "master" : domain,
                    ConnectTimeout = 10, TrustServerCertificate = true,
                    ApplicationName = "SQLPlanner.EstateReport", Pooling = false
                };
                // Any value not listed, including an empty one, falls to a SQL Server login with
                // the stored user and the decrypted password.
                switch (authType)
                {
                    case "Azure Active Directory - Password":
                        sb.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                        sb.UserID = user; sb.Password = pwd;
                        break;
                    // Integrated Azure AD and Windows authentication connect as the identity
                    // running this service, so the stored user and password are not used.
                    case "Azure Active Directory - Integrated":
                        sb.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                        break;
                    case "Windows Authentication":
                        sb.IntegratedSecurity = true;
                        break;
                    default:
                        sb.UserID = user; sb.Password = pwd;
                        break;
                }

                await using var cn = new SqlConnection(sb.ConnectionString);
                await cn.OpenAsync();
                // The probe must finish within 20 seconds; a timeout arrives as a SqlException.
                await using var cmd = new SqlCommand(LiveProbeSql, cn) { CommandTimeout = 20 };
                await using var rd = await cmd.ExecuteReaderAsync();
                // Only the first row of the probe is read. An empty result is reported as an error
                // and Ok is left unset.
                if (await rd.ReadAsync())
                {
                    dto.MachineName = S(rd, "MachineName");
                    dto.InstanceName = S(rd, "InstanceName");
                    dto.Edition = S(rd, "Edition");
                    dto.ProductVersion = S(rd, "ProductVersion");
                    dto.ProductLevel = S(rd, "ProductLevel");
                    dto.ProductUpdateLevel = S(rd, "ProductUpdateLevel");
                    dto.EngineEditionText = EngineEditionText(S(rd, "EngineEdition"));
                    dto.IsClustered = S(rd, "IsClustered");
                    dto.IsHadrEnabled = S(rd, "IsHadrEnabled");
                    dto.Collation = S(rd, "Collation");
                    dto.IsIntegratedSecurityOnly = S(rd, "IsIntegratedSecurityOnly");
                    dto.NetBIOS = S(rd, "NetBIOS");
                    dto.CpuCount = S(rd, "CpuCount");
                    dto.HyperthreadRatio = S(rd, "HyperthreadRatio");
                    dto.PhysicalMemoryMB = S(rd, "PhysicalMemoryMB");
                    dto.SqlServerStartTime = S(rd, "SqlServerStartTime");
                    dto.UptimeDays = S(rd, "UptimeDays");
                    dto.OsTotalMemoryMB = S(rd, "OsTotalMemoryMB");
                    dto.OsFreeMemoryMB = S(rd, "OsFreeMemoryMB");
                    dto.MaxServerMemoryMB = S(rd, "MaxServerMemoryMB");
                    dto.MinServerMemoryMB = S(rd, "MinServerMemoryMB");
                    dto.MaxDop = S(rd, "MaxDop");
                    dto.CostThresholdForParallelism = S(rd, "CostThresholdForParallelism");
                    dto.OptimizeForAdHoc = S(rd, "OptimizeForAdHoc");
                    dto.BackupCompressionDefault = S(rd, "BackupCompressionDefault");
                    dto.DatabaseCount = S(rd, "DatabaseCount");
                    // The two permission flags are true only for the exact text "1".
                    dto.HasViewServerState = S(rd, "HasViewServerState") == "1";
                    dto.HasViewAnyDatabase = S(rd, "HasViewAnyDatabase") == "1";
                    dto.SkippedSections = S(rd, "SkippedSections");
                    // The collection time is this web server's clock at this moment, with the
                    // month name taken from the current culture.
                    dto.CollectedAtUtc = DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss") + " UTC";
                    // Ok is set once the live values are in place. Each RecordDrift call gets a
                    // label, the stored value, the live value and dto. The patch level pairs the
                    // stored ServerProductLevel with the live ProductLevel.
                    dto.Ok = true;
                    RecordDrift("Edition", dto.StoredEdition, dto.Edition, dto);
                    RecordDrift("Product version", dto.StoredProductVersion, dto.ProductVersion, dto);
                    RecordDrift("Patch level", dto.StoredPatchLevel, dto.ProductLevel, dto);
                }
                else
                    dto.Error = "The instance returned no configuration rows.";
            }
            catch (SqlException sqlEx)
            {
                // Connection, login and timeout failures from both the repository query and the
                // live probe land here. The server's own message is shown to the user and logged
                // with the address.
                dto.Error = "Could not read the instance: " + sqlEx.Message;
                _logger.LogWarning(sqlEx, "Estate detail probe failed for JobID={JobId} ({Server}).", jobId, server);
            }
            catch (Exception ex)
            {
                // Any other failure reports the innermost exception's message through
                // GetBaseException and is logged as an error instead of a warning.
                dto.Error = "Could not read the instance: " + ex.GetBaseException().Message;
                _logger.LogError(ex, "Estate detail probe failed for JobID={JobId}.", jobId);
            }
            return dto;
        }
    }
}
