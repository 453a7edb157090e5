/*
 * Registers the user for a free license through a stored procedure on the licensing database, then
 * marks registration as done in the local ApplicationConfiguration table. RegisterAsync returns a
 * failure before any connection opens if the EULA is not accepted or the licensing connection
 * string is missing. The local flag is set only after the remote call completes without throwing.
 * Any exception from either step is logged and returned as a failure that includes its message.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services
{
    public class RegistrationService : IRegistrationService
    {
        private readonly string _localConnectionString;
        private readonly string? _licenseConnectionString;
        private readonly ILogger<RegistrationService> _logger;

        public RegistrationService(IConfiguration configuration, ILogger<RegistrationService> logger)
        {
            // A missing local string fails at construction; the licensing string may be null and
            // is checked on each RegisterAsync call.
            _localConnectionString = configuration.GetConnectionString("SQLPlanner_Compact_DB")
                ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
            _licenseConnectionString = configuration.GetConnectionString("SQLPlanner_License_Cloud_DB");
            _logger = logger;
        }

        public async Task<(bool Success, string Message)> RegisterAsync(RegistrationFormModel model)
        {
            if (!model.EulaAccepted)
                return (false, "You must accept the EULA.");
            if (string.IsNullOrWhiteSpace(_licenseConnectionString))
                return (false, "Registration failed: the licensing service connection is not configured.");

            // Free registration with the central licensing service.
            try
            {
                {
                    // The inner block disposes this connection before the local update opens its
                    // own.
                    await using var conn = new SqlConnection(_licenseConnectionString);
                    await using var cmd  = new SqlCommand("[ck_sqlplan_1983].[usp_register_sqlplanner_free]", conn)
                    {
                        CommandType = CommandType.StoredProcedure,
                    };
                    // Null form fields are sent as empty strings rather than database NULL.
                    cmd.Parameters.AddWithValue("@FirstName",   model.Name    ?? "");
                    cmd.Parameters.AddWithValue("@City",        model.City    ?? "");
                    cmd.Parameters.AddWithValue("@EmailID",     model.Email   ?? "");
                    cmd.Parameters.AddWithValue("@ContactNo",   model.Phone   ?? "");
                    cmd.Parameters.AddWithValue("@CompanyName", model.Company ?? "");
                    cmd.Parameters.AddWithValue("@Country",     model.Country ?? "");
                    cmd.Parameters.AddWithValue("@machinename", "DB_Health_Pro");
                    cmd.Parameters.AddWithValue("@State",       "");
                    cmd.Parameters.AddWithValue("@machineID",   "");

                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }

                // Runs only after the procedure succeeds; if this update throws, the remote
                // registration has already been recorded but the result still reports failure.
                await UpdateRegistrationStatusAsync();
                return (true, "Registered successfully!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SQL Planner free registration failed.");
                // The raw exception message is passed back to the caller after a fixed prefix.
                return (false, "Registration failed: " + ex.Message);
            }
        }

        private async Task UpdateRegistrationStatusAsync()
        {
            await using var conn = new SqlConnection(_localConnectionString);
            await using var cmd = new SqlCommand(
                "UPDATE ApplicationConfiguration SET val = 'YES' WHERE ParameterDetails = 'IS_SQLPLANNER_REGISTERED'", conn);
            await conn.OpenAsync();
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
