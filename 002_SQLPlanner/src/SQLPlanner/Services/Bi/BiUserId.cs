namespace SQLPlanner.Services.Bi;

/// <summary>
/// The integer key BI ownership columns (OwnerAppUserId, CreatedByAppUserId, GrantedAppUserId)
/// hold for a SQL Planner user, whose own id is a GUID string.
/// </summary>
public static class BiUserId
{
    /// <summary>Deterministic positive odd int for a user id string, ignoring case; 0 for none.</summary>
    public static int StableId(string? userGuid)
    {
        if (string.IsNullOrEmpty(userGuid)) return 0;
        unchecked
        {
            int h = 23;
            foreach (var c in userGuid.ToLowerInvariant()) h = h * 31 + c;
            // "| 1" keeps 0 free for "no user".
            return Math.Abs(h) | 1;
        }
    }
}
