// Stand-in for SQL Server: one SQLite file per database, and what T-SQL keeps beside the tables
// (procedures, functions, table types, declared column types).
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class Catalog
{
    private readonly string _folder;
    private readonly HashSet<string> _refused;

    public Catalog(string folder, IEnumerable<string> refusedDatabases)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        _refused = new HashSet<string>(refusedDatabases ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    public bool Refused(string database) => _refused.Contains(database ?? "");

    /// <summary>Every database name but a refused one is served; its file is made on first use.</summary>
    public bool Exists(string database) => !string.IsNullOrWhiteSpace(database) && !Refused(database) && database.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    public string CanonicalName(string database)
    {
        foreach (var f in Directory.GetFiles(_folder, "*.sqlite"))
        {
            var n = Path.GetFileNameWithoutExtension(f);
            if (n.Equals(database, StringComparison.OrdinalIgnoreCase)) return n;
        }
        return database;
    }

    public string PathOf(string database) => Path.Combine(_folder, CanonicalName(database) + ".sqlite");

    public SqliteConnection Open(string database)
    {
        var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = PathOf(database), Pooling = false, DefaultTimeout = 30 }.ToString());
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000; PRAGMA case_sensitive_like=OFF;" +
            "CREATE TABLE IF NOT EXISTS __standin_routines (kind TEXT NOT NULL, name TEXT NOT NULL COLLATE NOCASE, definition TEXT NOT NULL, PRIMARY KEY (kind, name));" +
            "CREATE TABLE IF NOT EXISTS __standin_types (tbl TEXT NOT NULL COLLATE NOCASE, col TEXT NOT NULL COLLATE NOCASE, type TEXT NOT NULL, PRIMARY KEY (tbl, col));";
        cmd.ExecuteNonQuery();
        return cn;
    }

    /// <summary>
    /// Only columns recorded through SetDeclaredType have a type here, and any other column gives
    /// null. SQL Server knows the declared type of every column.
    /// </summary>
    public (SqlKind Kind, byte Scale)? DeclaredType(SqliteConnection cn, string table, string column)
    {
        if (string.IsNullOrEmpty(table)) return null;
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT type FROM __standin_types WHERE tbl = $t AND col = $c";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        return cmd.ExecuteScalar() is string type ? Types.FromName(type) : null;
    }

    public void SetDeclaredType(SqliteConnection cn, string table, string column, string type)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO __standin_types (tbl, col, type) VALUES ($t, $c, $y)";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        cmd.Parameters.AddWithValue("$y", type);
        cmd.ExecuteNonQuery();
    }

    public string Routine(SqliteConnection cn, string kind, string name)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT definition FROM __standin_routines WHERE kind = $k AND name = $n";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$n", name);
        return cmd.ExecuteScalar() as string;
    }

    public List<(string Name, string Definition)> Routines(SqliteConnection cn, string kind)
    {
        var list = new List<(string, string)>();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT name, definition FROM __standin_routines WHERE kind = $k";
        cmd.Parameters.AddWithValue("$k", kind);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    public void SaveRoutine(SqliteConnection cn, string kind, string name, string definition, bool replace)
    {
        if (!replace && Routine(cn, kind, name) != null) throw new TsqlException(2714, $"There is already an object named '{name}' in the database.");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO __standin_routines (kind, name, definition) VALUES ($k, $n, $d)";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$d", definition);
        cmd.ExecuteNonQuery();
    }

    public void DropRoutine(SqliteConnection cn, string kind, string name, bool ifExists)
    {
        if (kind == "VIEW")
        {
            using var v = cn.CreateCommand();
            // Without IF EXISTS, a missing view fails here with SQLite's own error, not with the
            // 3701 error that SQL Server raises and that the other kinds get below.
            v.CommandText = "DROP VIEW " + (ifExists ? "IF EXISTS " : "") + "\"" + name.Replace("\"", "\"\"") + "\"";
            v.ExecuteNonQuery();
            v.CommandText = "DELETE FROM __standin_routines WHERE kind = 'VIEW' AND name = $n";
            v.Parameters.AddWithValue("$n", name);
            v.ExecuteNonQuery();
            return;
        }
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM __standin_routines WHERE kind = $k AND name = $n";
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$n", name);
        if (cmd.ExecuteNonQuery() == 0 && !ifExists) throw new TsqlException(3701, $"Cannot drop the {kind.ToLowerInvariant()} '{name}', because it does not exist or you do not have permission.");
    }
}
