using Microsoft.Data.SqlClient;

namespace DatabaseManagerReportGenerator;

// Reads the shared EMAILSETTING config from ApplicationConfiguration, so the generator
// can send mail with the same settings as the rest of the application.
public sealed class EmailCredentialStore
{
    private readonly string _connectionString;
    public EmailCredentialStore(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Returns the first matching Val for the key, or "" when the row is missing or Val is NULL, so
    /// callers treat "" as unset. Each call opens its own connection.
    /// </summary>
    public string GetSetting(string keyName)
    {
        using var connection = new SqlConnection(_connectionString);
        using var command = new SqlCommand("SELECT TOP 1 Val FROM ApplicationConfiguration WHERE ParameterDetails = 'EMAILSETTING' AND [Keys] = @k", connection);
        command.Parameters.AddWithValue("@k", keyName);
        connection.Open();
        var scalar = command.ExecuteScalar();
        return scalar == null || scalar == DBNull.Value ? "" : scalar.ToString()!;
    }
}
