/*
 * Plain data holder for a signed-in user: an admin flag plus name, email and ID strings that
 * default to empty.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;

namespace SQLPlanner.Services;

public class AuthenticatedUser
{
    public bool IsAdmin { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
}
