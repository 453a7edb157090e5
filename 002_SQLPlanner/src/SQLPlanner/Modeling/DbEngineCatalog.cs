using System.Text.RegularExpressions;

namespace SQLPlanner.Modeling;

/// <summary>Describes one target database engine the model can be generated for.</summary>
public sealed class DbEngineInfo
{
    /// <summary>
    /// Used as the key of ById with case ignored, so two entries whose Ids differ only by case make
    /// the catalog fail to load.
    /// </summary>
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>Dialect family: "SqlServer", "MySql", "PostgreSql" or "Oracle".</summary>
    public string Family { get; init; } = "SqlServer";
    /// <summary>Grouping label shown in the Engine dropdown (<optgroup>).</summary>
    public string Group { get; init; } = "";
    /// <summary>Default TCP port for a direct connection.</summary>
    public int DefaultPort { get; init; }
    /// <summary>One-line note about how to reach this engine.</summary>
    public string Hint { get; init; } = "";
    /// <summary>Engine-level DDL notes appended to the generated script header.</summary>
    public string[] DdlNotes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Catalog of supported target engines. Targets that talk the same SQL dialect are
/// grouped into four families, so adding another MySQL derivative is a one-line entry here.
/// </summary>
public static class DbEngineCatalog
{
    /// <summary>
    /// Must stay declared above ById: static initializers run in text order, and ById builds its
    /// dictionary from this list.
    /// </summary>
    public static readonly IReadOnlyList<DbEngineInfo> All = new List<DbEngineInfo>
    {
        new() { Id = "SqlServer", DisplayName = "Microsoft SQL Server", Family = "SqlServer", Group = "Microsoft SQL Server", DefaultPort = 1433,
                Hint = "Also covers Azure SQL Database / Managed Instance. Use host\\instance for a named instance." },

        new() { Id = "MySql", DisplayName = "MySQL (Community / Enterprise)", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Oracle MySQL 5.7 / 8.x." },
        new() { Id = "MariaDb", DisplayName = "MariaDB Server", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "MariaDB 10.x / 11.x.",
                DdlNotes = new[] { "MariaDB: CHECK constraints are enforced from 10.2.1; JSON is an alias of LONGTEXT." } },
        new() { Id = "PerconaMySql", DisplayName = "Percona Server for MySQL", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Drop-in MySQL build; same catalog and DDL as MySQL." },
        // One entry per managed MySQL offering, each with its own connection guidance.
        new() { Id = "AuroraMySql", DisplayName = "Amazon Aurora MySQL-Compatible Edition", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Use the cluster (writer) endpoint, e.g. mycluster.cluster-xxxx.region.rds.amazonaws.com.",
                DdlNotes = new[] { "Aurora MySQL: run against the cluster writer endpoint (reader endpoints are read-only)." } },
        new() { Id = "RdsMySql", DisplayName = "Amazon RDS for MySQL", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Use the instance endpoint; TLS is negotiated automatically." },
        new() { Id = "RdsMariaDb", DisplayName = "Amazon RDS for MariaDB", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Use the instance endpoint; TLS is negotiated automatically." },
        new() { Id = "AzureMySql", DisplayName = "Azure Database for MySQL - Flexible Server", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Host is <server>.mysql.database.azure.com; TLS is required by default and is used automatically." },
        new() { Id = "CloudSqlMySql", DisplayName = "Google Cloud SQL for MySQL", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Use the instance's public/private IP (or the Cloud SQL Auth Proxy address)." },
        new() { Id = "HeatWaveMySql", DisplayName = "Oracle MySQL HeatWave", Family = "MySql", Group = "MySQL family", DefaultPort = 3306,
                Hint = "Use the DB system endpoint (private IP or bastion tunnel)." },
        new() { Id = "TiDb", DisplayName = "TiDB (MySQL-compatible)", Family = "MySql", Group = "MySQL family", DefaultPort = 4000,
                Hint = "Self-managed TiDB or TiDB Cloud; default SQL port is 4000.",
                DdlNotes = new[] { "TiDB: foreign keys are enforced from v6.6.0 (GA in v8.5); earlier versions parse but do not enforce them." } },

        new() { Id = "PostgreSql", DisplayName = "PostgreSQL", Family = "PostgreSql", Group = "PostgreSQL", DefaultPort = 5432,
                Hint = "Also covers Amazon RDS / Aurora PostgreSQL and Azure Database for PostgreSQL." },

        new() { Id = "Oracle", DisplayName = "Oracle Database", Family = "Oracle", Group = "Oracle", DefaultPort = 1521,
                Hint = "Connect with host + service name; the 'database' list shows schema owners." },
    };

    /// <summary>Lookup by id; unknown ids fall back to SQL Server (the legacy default).</summary>
    public static DbEngineInfo Get(string? id)
    {
        // Null, empty and whitespace ids end in the switch default, so they resolve to SQL Server;
        // trimming lets " mysql " match.
        var key = (id ?? "").Trim();
        // The lookup ignores case, so "postgresql" hits here; only "postgres" needs the alias
        // switch below.
        if (ById.TryGetValue(key, out var hit)) return hit;
        // Accept a few common aliases so hand-written config doesn't fall back to SQL Server.
        return key.ToLowerInvariant() switch
        {
            "postgres" or "postgresql" => ById["PostgreSql"],
            "mysql" => ById["MySql"],
            "mariadb" => ById["MariaDb"],
            "oracle" => ById["Oracle"],
            _ => ById["SqlServer"],
        };
    }

    /// <summary>
    /// Never fails: an unknown id yields the "SqlServer" family.
    /// </summary>
    public static string FamilyOf(string? id) => Get(id).Family;
    /// <summary>
    /// Checks exact Ids only, so an alias such as "postgres" is not known here even though Get
    /// resolves it.
    /// </summary>
    public static bool IsKnown(string? id) => ById.ContainsKey((id ?? "").Trim());

    /// <summary>
    /// ToDictionary throws on a duplicate key, so every Id must be unique ignoring case.
    /// </summary>
    private static readonly Dictionary<string, DbEngineInfo> ById =
        All.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Best-effort conversion of a Postgres-flavoured default/filter expression into a
/// canonical form. Only Postgres gets Postgres-specific rewrites; other dialects
/// pass through trimmed.
/// </summary>
public static class ExpressionCanonicalizer
{
    /// <summary>Converts an expression written in <paramref name="sourceDialect"/> toward
    /// the app's canonical form; returns the input if unsure.</summary>
    public static string ToCanonical(string? expr, string? sourceDialect)
    {
        var s = (expr ?? "").Trim();
        // An empty or whitespace expression comes back as "".
        if (s.Length == 0) return s;
        // Aliases resolve through Get, so a source dialect of "postgres" also gets the rewrites.
        if (DbEngineCatalog.FamilyOf(sourceDialect) != "PostgreSql") return s;

        // Postgres catalogs (pg_get_expr) emit explicit casts even in defaults/checks.
        s = DefaultCanonicalizer.StripPgCasts(s);
        // x = ANY (ARRAY['a','b']) / x <> ALL (ARRAY[...]) -> x IN (...) / x NOT IN (...)
        s = AnyArray.Replace(s, m =>
        {
            // Redundant outer parentheses are peeled, e.g. "((status))" becomes "status".
            var lhs = m.Groups["lhs"].Value.Trim();
            while (lhs.StartsWith("(") && lhs.EndsWith(")")) lhs = lhs[1..^1].Trim();
            // "= ANY" gives IN; "<> ALL" and "!= ALL" both give NOT IN.
            bool notIn = !m.Groups["op"].Value.TrimStart().StartsWith("=");
            // The list is copied as written, e.g. "status = ANY (ARRAY['a','b'])" becomes "status
            // IN ('a','b')".
            return lhs + (notIn ? " NOT IN (" : " IN (") + m.Groups["list"].Value.Trim() + ")";
        });
        // Text the pattern does not match comes back unchanged apart from the cast step.
        return s;
    }

    /// <summary>
    /// The left side is one plain, dotted or double-quoted name with optional parentheses. The list
    /// runs up to the first ']', and "array" in any case matches.
    /// </summary>
    private static readonly Regex AnyArray = new(
        @"(?<lhs>\(?\s*[\w""\.]+\s*\)?)\s*(?<op>=\s*ANY|<>\s*ALL|!=\s*ALL)\s*\(\s*\(?\s*ARRAY\s*\[(?<list>[^\]]*)\]\s*\)?\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
