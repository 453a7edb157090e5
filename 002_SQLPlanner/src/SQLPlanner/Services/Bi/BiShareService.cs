/*
 * Stores and checks public share links for reports in sqlp_bi_ShareLinks. CreateAsync draws a
 * random token and keeps only a hash of any passcode. It inserts the row, then reads it back
 * through the same column list and Read mapper that ListAsync uses, so both return the same shape
 * with a ready link built from the caller's viewer address. CheckAsync is the gate for anonymous
 * viewers: it looks up the token and turns it away when revoked, expired or missing the right
 * passcode. Only after that can it add a hit. Each method opens its own connection, so the class
 * keeps no state beyond the connection string.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using SQLPlanner.Models;

namespace SQLPlanner.Services.Bi;

/// <summary>
/// Public share links (sqlp_bi_ShareLinks): an unguessable token that opens one report in the
/// viewer without signing in, optionally behind a passcode and an expiry date. The token is
/// checked on every ShareApi call, so revoking or expiry cuts off an open viewer at once.
/// </summary>
public class BiShareService
{
    /// <summary>
    /// Shared select list for ListAsync and CreateAsync. It expects the share table aliased s and
    /// the dashboards table aliased d, and Read looks values up by these names, including the
    /// DashboardTitle alias.
    /// </summary>
    private const string Cols = "s.ShareId,s.DashboardId,d.Title AS DashboardTitle,s.Token,s.Label,s.PasscodeHash,s.AllowExport,s.ExpiresUtc,s.IsRevoked,s.HitCount,s.CreatedUtc";

    private readonly string _cs;

    public BiShareService(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Construction fails when the connection string is missing, so no method has to check it
        // later.
        _cs = configuration.GetConnectionString("SQLPlanner_Compact_DB")
              ?? throw new InvalidOperationException("Connection string 'SQLPlanner_Compact_DB' is not configured.");
    }

    /// <summary>
    /// Stored times come back with no kind, so they are marked UTC first and ToLocalTime then
    /// shifts them to the server's zone. For example, 14:30 UTC on a server two hours ahead prints
    /// with 16:30 as its time.
    /// </summary>
    private static string Fmt(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd MMM yyyy HH:mm");

    /// <summary>The link a token opens: the viewer address with the token as "t".</summary>
    private static string? LinkFor(string? viewerUrl, string? token) =>
        string.IsNullOrEmpty(viewerUrl) || string.IsNullOrEmpty(token) ? null : viewerUrl.TrimEnd('/') + "/?t=" + token;

    /// <summary>Passcodes are kept only as a SHA-256 of token and passcode.</summary>
    private static string HashPasscode(string token, string passcode) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token + "|" + passcode)));

    /// <summary>
    /// Maps one row selected with Cols. The token itself is never copied out; it appears only
    /// inside Url, which is null when no viewer address was passed. HasPasscode tells only whether
    /// a hash is stored, never the hash.
    /// </summary>
    private static BiShareLink Read(SqlDataReader r, string? viewerUrl)
    {
        // Expiry is read once and drives both the text and IsExpired, which compares it with the
        // current UTC time. A link past expiry is still returned, just flagged.
        DateTime? expires = r["ExpiresUtc"] == DBNull.Value ? null : Convert.ToDateTime(r["ExpiresUtc"]);
        return new BiShareLink
        {
            ShareId = Convert.ToInt32(r["ShareId"]),
            DashboardId = Convert.ToInt32(r["DashboardId"]),
            DashboardTitle = r["DashboardTitle"] as string ?? "",
            Label = r["Label"] as string,
            Url = LinkFor(viewerUrl, r["Token"] as string),
            ExpiresText = expires == null ? null : Fmt(expires.Value),
            CreatedText = r["CreatedUtc"] == DBNull.Value ? "" : Fmt(Convert.ToDateTime(r["CreatedUtc"])),
            HitCount = r["HitCount"] == DBNull.Value ? 0 : Convert.ToInt32(r["HitCount"]),
            IsRevoked = Convert.ToBoolean(r["IsRevoked"]),
            IsExpired = expires != null && expires.Value < DateTime.UtcNow,
            HasPasscode = !string.IsNullOrEmpty(r["PasscodeHash"] as string),
            AllowExport = Convert.ToBoolean(r["AllowExport"]),
        };
    }

    /// <summary>
    /// One report's links, or with dashboardId 0 every link the user issued. Newest first.
    /// </summary>
    public async Task<List<BiShareLink>> ListAsync(int dashboardId, int userId, string? viewerUrl)
    {
        var list = new List<BiShareLink>();
        await using var cn = new SqlConnection(_cs);
        // The WHERE clause depends on dashboardId. A non-zero id lists every link on that report,
        // whoever made it; zero lists the caller's own links across all reports. Only fixed text
        // is spliced in; the ids go through parameters.
        await using var cmd = new SqlCommand(
            $"SELECT {Cols} FROM dbo.sqlp_bi_ShareLinks s JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=s.DashboardId " +
            (dashboardId != 0 ? "WHERE s.DashboardId=@d " : "WHERE s.CreatedByAppUserId=@u ") +
            "ORDER BY s.CreatedUtc DESC", cn);
        // Both parameters are always added, but the query uses only the one its WHERE clause
        // names.
        cmd.Parameters.AddWithValue("@d", dashboardId);
        cmd.Parameters.AddWithValue("@u", userId);
        await cn.OpenAsync();
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) list.Add(Read(rdr, viewerUrl));
        return list;
    }

    /// <summary>Issues a new link. expiryDays of 0 or less never expires; an empty passcode means none.</summary>
    public async Task<BiShareLink> CreateAsync(int dashboardId, string? label, int expiryDays, string? passcode,
        bool allowExport, int userId, string? viewerUrl)
    {
        // An id of zero or less means an unsaved report, which has no row for the link to point
        // at.
        if (dashboardId <= 0) throw new InvalidOperationException("Save the report before sharing it.");
        // 24 random bytes give a 48-character lowercase hex token. The token is the only secret
        // the viewer needs, and it also salts the passcode hash.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // For example, expiryDays 7 sets the expiry seven days from now in UTC, while 0 or -1
        // stores NULL. Read and CheckAsync both treat NULL as no expiry.
        DateTime? expires = expiryDays > 0 ? DateTime.UtcNow.AddDays(expiryDays) : null;

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        int shareId;
        // SCOPE_IDENTITY in the same batch returns the ShareId made by this insert.
        await using (var cmd = new SqlCommand(
            "INSERT INTO dbo.sqlp_bi_ShareLinks(DashboardId,Token,Label,PasscodeHash,AllowExport,ExpiresUtc,IsRevoked,HitCount,CreatedByAppUserId,CreatedUtc) " +
            "VALUES(@d,@tok,@lab,@pw,@exp,@until,0,0,@u,SYSUTCDATETIME()); SELECT CAST(SCOPE_IDENTITY() AS INT);", cn))
        {
            cmd.Parameters.AddWithValue("@d", dashboardId);
            cmd.Parameters.AddWithValue("@tok", token);
            // A blank or whitespace label is stored as NULL; any other label is trimmed first.
            cmd.Parameters.AddWithValue("@lab", string.IsNullOrWhiteSpace(label) ? DBNull.Value : (object)label.Trim());
            // The hash uses the new token, so the same passcode on two links gives two different
            // hashes. CheckAsync must hash with the same token and separator for the values to
            // match.
            cmd.Parameters.AddWithValue("@pw", string.IsNullOrEmpty(passcode) ? DBNull.Value : (object)HashPasscode(token, passcode));
            cmd.Parameters.AddWithValue("@exp", allowExport);
            // An explicit DateTime2 type keeps the parameter a date even when the value is NULL.
            cmd.Parameters.Add("@until", System.Data.SqlDbType.DateTime2).Value = (object?)expires ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@u", userId);
            shareId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        // Reads the row back on the same open connection, so the result carries the dashboard
        // title in the same shape ListAsync returns.
        await using var get = new SqlCommand(
            $"SELECT {Cols} FROM dbo.sqlp_bi_ShareLinks s JOIN dbo.sqlp_bi_Dashboards d ON d.DashboardId=s.DashboardId WHERE s.ShareId=@id", cn);
        get.Parameters.AddWithValue("@id", shareId);
        await using var rdr = await get.ExecuteReaderAsync();
        // The inner join returns nothing when no dashboard row matches, and then this throws even
        // though the insert ran.
        if (!await rdr.ReadAsync()) throw new InvalidOperationException("That report no longer exists.");
        return Read(rdr, viewerUrl);
    }

    /// <summary>Revokes (true) or reinstates (false) a link.</summary>
    public async Task RevokeAsync(int shareId, bool revoked)
    {
        // Only the flag changes and the token stays the same, so a reinstated link works again at
        // its next check.
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("UPDATE dbo.sqlp_bi_ShareLinks SET IsRevoked=@r WHERE ShareId=@id", cn);
        cmd.Parameters.AddWithValue("@r", revoked);
        cmd.Parameters.AddWithValue("@id", shareId);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(int shareId)
    {
        // Removes the row outright. The token then fails CheckAsync as not valid, whereas a
        // revoked link reports that it was revoked.
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("DELETE FROM dbo.sqlp_bi_ShareLinks WHERE ShareId=@id", cn);
        cmd.Parameters.AddWithValue("@id", shareId);
        await cn.OpenAsync();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>The report a link opens; 0 when the link does not exist.</summary>
    public async Task<int> DashboardOfAsync(int shareId)
    {
        await using var cn = new SqlConnection(_cs);
        await using var cmd = new SqlCommand("SELECT DashboardId FROM dbo.sqlp_bi_ShareLinks WHERE ShareId=@id", cn);
        cmd.Parameters.AddWithValue("@id", shareId);
        await cn.OpenAsync();
        var o = await cmd.ExecuteScalarAsync();
        // ExecuteScalar gives null when no row matches. Both that and a NULL column become 0.
        return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
    }

    /// <summary>
    /// Checks a token (and its passcode) for one ShareApi call. countHit adds one to the link's
    /// view count - done when the viewer opens, not on every widget run.
    /// </summary>
    public async Task<BiShareCheck> CheckAsync(string? token, string? passcode, bool countHit)
    {
        // A blank token gets the same message as an unknown one.
        if (string.IsNullOrWhiteSpace(token)) return new BiShareCheck { Message = "This link is not valid." };
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        int shareId, dashboardId;
        bool allowExport;
        await using (var cmd = new SqlCommand(
            "SELECT ShareId,DashboardId,PasscodeHash,AllowExport,ExpiresUtc,IsRevoked FROM dbo.sqlp_bi_ShareLinks WHERE Token=@t", cn))
        {
            // The token is trimmed here and again for the hash below, so spaces around it affect
            // neither the lookup nor the passcode match.
            cmd.Parameters.AddWithValue("@t", token.Trim());
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return new BiShareCheck { Message = "This link is not valid." };
            // Checks run in this order: revoked, then expired, then passcode. A revoked or expired
            // link therefore never asks for a passcode.
            if (Convert.ToBoolean(r["IsRevoked"])) return new BiShareCheck { Message = "This link has been revoked." };
            if (r["ExpiresUtc"] != DBNull.Value && Convert.ToDateTime(r["ExpiresUtc"]) < DateTime.UtcNow)
                return new BiShareCheck { Message = "This link has expired." };
            var hash = r["PasscodeHash"] as string;
            if (!string.IsNullOrEmpty(hash))
            {
                // With no passcode given, NeedsPasscode lets the viewer show a prompt; a wrong
                // passcode sets the same flag with a different message.
                if (string.IsNullOrEmpty(passcode))
                    return new BiShareCheck { NeedsPasscode = true, Message = "This report is protected by a passcode." };
                // Recomputes the hash from the trimmed token and the entered passcode. Case is
                // ignored because Convert.ToHexString writes upper-case hex.
                if (!string.Equals(hash, HashPasscode(token.Trim(), passcode), StringComparison.OrdinalIgnoreCase))
                    return new BiShareCheck { NeedsPasscode = true, Message = "That passcode is not correct." };
            }
            // These values are copied out because the reader is disposed at the end of this block,
            // before the hit update runs on the same connection.
            shareId = Convert.ToInt32(r["ShareId"]);
            dashboardId = Convert.ToInt32(r["DashboardId"]);
            allowExport = Convert.ToBoolean(r["AllowExport"]);
        }

        // A hit is counted only after every check has passed, so rejected attempts never raise
        // HitCount.
        if (countHit)
        {
            await using var hit = new SqlCommand("UPDATE dbo.sqlp_bi_ShareLinks SET HitCount=HitCount+1, LastHitUtc=SYSUTCDATETIME() WHERE ShareId=@id", cn);
            hit.Parameters.AddWithValue("@id", shareId);
            await hit.ExecuteNonQueryAsync();
        }
        return new BiShareCheck { Ok = true, DashboardId = dashboardId, AllowExport = allowExport };
    }
}
