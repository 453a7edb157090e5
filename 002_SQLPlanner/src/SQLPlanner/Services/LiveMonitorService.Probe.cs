/*
 * Checks whether one configured database server accepts a connection and reports the outcome as a
 * status item. Servers marked inactive are reported as DISABLED without any connection attempt.
 * Other servers get a connection opened with the client library for their engine type, and the
 * attempt is timed.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Npgsql;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public partial class LiveMonitorService : ILiveMonitorService
    {
        /// <summary>
        /// Never throws for a connection failure: any exception is caught and turned into an
        /// OFFLINE item carrying the exception message.
        /// </summary>
        private async Task<ServerStatusProbeItem> ProbeSingleServerAsync(ServerDbInfo srv)
        {
            var item = new ServerStatusProbeItem
            {
                ServerId = srv.ServerId,
                FriendlyName = srv.FriendlyName,
                HostName = srv.HostName,
                EngineType = srv.EngineType,
                IsOnline = false,
                Status = "OFFLINE"
            };

            // ResponseTimeMs stays at its default here because no timing takes place.
            if (!srv.IsActive)
            {
                item.Status = "DISABLED";
                item.ErrorMessage = "Server monitoring disabled in settings.";
                return item;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                // Matching ignores case, so "PostgreSQL" hits the first case; a null or
                // unrecognised EngineType falls to the SQL Server branch.
                switch (srv.EngineType?.ToLowerInvariant())
                {
                    case "postgresql":
                    case "postgres":
                        {
                            // The block scope disposes the connection before the stopwatch stops,
                            // so the measured time covers both opening and disposal.
                            await using var conn = new NpgsqlConnection(BuildPostgresCs(srv, 2));
                            await conn.OpenAsync();
                        }
                        break;
                    case "mysql":
                    case "mariadb":
                        {
                            await using var conn = new MySqlConnection(BuildMySqlCs(srv, 2));
                            await conn.OpenAsync();
                        }
                        break;
                    case "oracle":
                        {
                            await using var conn = new OracleConnection(BuildOracleCs(srv, 2));
                            await conn.OpenAsync();
                        }
                        break;
                    default: // SQL Server
                        {
                            await using var conn = new SqlConnection(BuildSqlServerCs(srv, 2));
                            await conn.OpenAsync();
                        }
                        break;
                }

                sw.Stop();
                item.IsOnline = true;
                item.Status = "ONLINE";
                // For example, 12.345 elapsed milliseconds is stored as 12.3.
                item.ResponseTimeMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
            }
            catch (Exception ex)
            {
                sw.Stop();
                item.IsOnline = false;
                item.Status = "OFFLINE";
                item.ErrorMessage = ex.Message;
                // Failures are timed as well, so a slow failure reports how long the attempt took
                // before it failed.
                item.ResponseTimeMs = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
            }

            return item;
        }
    }
}
