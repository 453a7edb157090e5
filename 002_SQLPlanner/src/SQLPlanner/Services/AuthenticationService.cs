using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace SQLPlanner.Services;

/// <summary>
/// Signs users in against Application_User. Passwords are stored as CryptoEngine.Encrypt(pwd, key)
/// by SettingsService, under the same key and fallback, so the stored value is decrypted and
/// compared.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly string _cs;
    private readonly string _cryptoKey;
    private readonly ILogger<AuthenticationService> _logger;

    public AuthenticationService(IConfiguration configuration, ILogger<AuthenticationService> logger)
    {
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
        _cryptoKey = configuration["CryptoEngine:EncryptionKey"] ?? throw new InvalidOperationException("CryptoEngine:EncryptionKey is not configured.");
        _logger = logger;
    }

    /// <summary>
    /// Null for an unknown or deleted user and for a wrong password alike.
    /// </summary>
    public async Task<AuthenticatedUser?> ValidateUserAsync(string userName, string password)
    {
        await using var conn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 [UserID],[UserName],[Pwd],[Email],[Is_AdminGroup] FROM [Application_User] WHERE [UserName] = @UserName AND Is_Deleted = 0;", conn);
        cmd.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = userName;
        await conn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        if (!await rdr.ReadAsync()) return null;

        string stored = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
        string plain;
        try
        {
            plain = CryptoEngine.Decrypt(stored, _cryptoKey);
        }
        catch (CryptographicException)
        {
            // Stored under another key, or not encrypted at all: no match.
            _logger.LogWarning("Stored password of user '{UserName}' could not be decrypted.", userName);
            return null;
        }
        if (!string.Equals(plain, password, StringComparison.Ordinal)) return null;

        return new AuthenticatedUser
        {
            UserId = Convert.ToString(rdr["UserID"]) ?? "",
            UserName = rdr.IsDBNull(1) ? userName : rdr.GetString(1),
            Email = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
            IsAdmin = !rdr.IsDBNull(4) && Convert.ToBoolean(rdr.GetValue(4))
        };
    }
}
