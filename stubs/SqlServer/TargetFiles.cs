// Stand-in for SQL Server as a target: file and backup work done on this machine's files — BACKUP
// (a copy of the database file, with a row in msdb's backup history), RESTORE, DBCC CHECKDB/SHRINK*,
// ALTER INDEX REBUILD/REORGANIZE and the index pages of sys.dm_db_index_physical_stats.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed partial class Engine
{
    /// <summary>The value of a name or an expression (variable, string) in a statement.</summary>
    private string NameOrValue(List<Token> t) =>
        t.Count == 1 && t[0].Kind is Tk.Word or Tk.QuotedIdent ? t[0].Text : Convert.ToString(Scalar(t), CultureInfo.InvariantCulture);

    /// <summary>The options after WITH, each as its tokens (FILE = 1, MOVE 'a' TO 'b', STATS = 10, ...).</summary>
    private static List<List<Token>> WithOptions(List<Token> t)
    {
        int with = Rewriter.FindTopLevel(t, 0, t.Count, "WITH");
        return with < 0 ? new List<List<Token>>() : Rewriter.SplitArgs(t, with + 1, t.Count).Select(a => t.GetRange(a.s, a.e - a.s)).Where(o => o.Count > 0).ToList();
    }

    /// <summary>The DISK = x device of BACKUP ... TO / RESTORE ... FROM.</summary>
    private string Device(List<Token> t)
    {
        int disk = t.FindIndex(x => x.Is("DISK"));
        // Only DISK devices are accepted here; SQL Server also takes URL targets, which this stub
        // rejects with error 3201.
        if (disk < 0) throw new TsqlException(3201, "The stand-in backs up and restores to DISK devices only.");
        int end = disk + 2;
        while (end < t.Count && !t[end].Is("WITH") && t[end].Kind != Tk.Comma) end++;
        return Convert.ToString(Scalar(t.GetRange(disk + 2, end - disk - 2)), CultureInfo.InvariantCulture);
    }

    /// <summary>BACKUP DATABASE|LOG db TO DISK = file: the database's pages are copied to the file, and msdb records the backup.</summary>
    private void Backup(List<Token> t)
    {
        bool log = t[1].Is("LOG");
        int to = t.FindIndex(x => x.Is("TO"));
        var db = NameOrValue(t.GetRange(2, to - 2));
        if (!Databases().Any(d => d.Name.Equals(db, StringComparison.OrdinalIgnoreCase)))
            throw new TsqlException(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        var device = Device(t);
        var file = LocalPath(device);
        if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(file))))
            throw new TsqlException(3201, $"Cannot open backup device '{device}'. Operating system error 3(The system cannot find the path specified.).");
        var options = WithOptions(t).Select(o => o[0].Upper).ToList();
        string type = log ? "L" : options.Contains("DIFFERENTIAL") ? "I" : "D";
        var nameOpt = WithOptions(t).FirstOrDefault(o => o[0].Is("NAME"));
        var start = DateTime.Now;
        // An existing file is deleted and overwritten each time, unlike SQL Server, whose default
        // NOINIT appends a new backup set to the existing media.
        if (File.Exists(file)) File.Delete(file);
        using (var src = _catalog.Open(db))
        using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
        {
            dst.Open();
            // LOG and DIFFERENTIAL backups are still full copies of the database file here, while
            // SQL Server writes only log records or changed extents.
            src.BackupDatabase(dst);
            using var cmd = dst.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=DELETE; CREATE TABLE __standin_backup (database_name TEXT, type TEXT, start TEXT, finish TEXT, server TEXT, login TEXT, name TEXT)";
            cmd.ExecuteNonQuery();
        }
        var finish = DateTime.Now;
        var size = new FileInfo(file).Length;
        using (var meta = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
        {
            meta.Open();
            using var cmd = meta.CreateCommand();
            cmd.CommandText = "INSERT INTO __standin_backup VALUES ($d, $t, $s, $f, $v, $l, $n)";
            cmd.Parameters.AddWithValue("$d", db); cmd.Parameters.AddWithValue("$t", type);
            cmd.Parameters.AddWithValue("$s", start.ToString(Types.DateFormat, CultureInfo.InvariantCulture)); cmd.Parameters.AddWithValue("$f", finish.ToString(Types.DateFormat, CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$v", Environment.MachineName); cmd.Parameters.AddWithValue("$l", Login);
            cmd.Parameters.AddWithValue("$n", nameOpt == null ? DBNull.Value : Convert.ToString(Scalar(nameOpt.Skip(2).ToList()), CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
        EnsureMsdb();
        using (var msdb = _catalog.Open("msdb"))
        {
            using var cmd = msdb.CreateCommand();
            cmd.CommandText =
                "INSERT INTO backupmediaset (name, software_name, is_compressed, is_encrypted) VALUES (NULL, 'Microsoft SQL Server', $c, 0);" +
                "INSERT INTO backupmediafamily (media_set_id, family_sequence_number, physical_device_name, device_type) VALUES (last_insert_rowid(), 1, $p, 2);" +
                "INSERT INTO backupset (media_set_id, position, name, user_name, database_name, server_name, machine_name, type, backup_start_date, backup_finish_date, backup_size, compressed_backup_size, is_copy_only, recovery_model, software_major_version, has_backup_checksums, is_damaged, database_creation_date) " +
                "VALUES ((SELECT MAX(media_set_id) FROM backupmediaset), 1, $n, $u, $d, $v, $v, $t, $s, $f, $z, $z, $o, $r, 16, $k, 0, $cd)";
            // COMPRESSION and CHECKSUM are only recorded as flags in msdb. The copied file is
            // neither compressed nor checksummed, and compressed_backup_size always equals
            // backup_size.
            cmd.Parameters.AddWithValue("$c", options.Contains("COMPRESSION") ? 1 : 0);
            cmd.Parameters.AddWithValue("$p", device);
            cmd.Parameters.AddWithValue("$n", nameOpt == null ? db + (log ? "-Log" : "-Full") + " Database Backup" : Convert.ToString(Scalar(nameOpt.Skip(2).ToList()), CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$u", Login);
            cmd.Parameters.AddWithValue("$d", Databases().First(d => d.Name.Equals(db, StringComparison.OrdinalIgnoreCase)).Name);
            cmd.Parameters.AddWithValue("$v", Environment.MachineName);
            cmd.Parameters.AddWithValue("$t", type);
            cmd.Parameters.AddWithValue("$s", start.ToString(Types.DateFormat, CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$f", finish.ToString(Types.DateFormat, CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$z", size);
            cmd.Parameters.AddWithValue("$o", options.Contains("COPY_ONLY") ? 1 : 0);
            cmd.Parameters.AddWithValue("$r", Databases().First(d => d.Name.Equals(db, StringComparison.OrdinalIgnoreCase)).Recovery);
            cmd.Parameters.AddWithValue("$k", options.Contains("CHECKSUM") ? 1 : 0);
            cmd.Parameters.AddWithValue("$cd", File.GetCreationTime(_catalog.PathOf(db)).ToString(Types.DateFormat, CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
        _out.Add(new MessageOutput { Number = 3014, Severity = 0, Text = $"BACKUP {(log ? "LOG" : "DATABASE")} successfully processed {size / 8192} pages in {(finish - start).TotalSeconds:0.000} seconds." });
        Done(0, false);
    }

    /// <summary>The backup written by BACKUP: its header row, or an error when the file is no stand-in backup.</summary>
    private (string Db, string Type, DateTime Start, DateTime Finish, string Server, string Login, string Name, string File) ReadBackup(string device)
    {
        var file = LocalPath(device);
        if (!File.Exists(file)) throw new TsqlException(3201, $"Cannot open backup device '{device}'. Operating system error 2(The system cannot find the file specified.).");
        try
        {
            using var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT database_name, type, start, finish, server, login, name FROM __standin_backup";
            using var r = cmd.ExecuteReader();
            // Only the single header row is read, so a FILE = n option has no effect. SQL Server
            // can hold several backup sets on one device and picks one by position.
            r.Read();
            return (r.GetString(0), r.GetString(1), DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture), DateTime.Parse(r.GetString(3), CultureInfo.InvariantCulture), r.GetString(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6), file);
        }
        catch (SqliteException)
        {
            throw new TsqlException(3241, $"The media family on device '{device}' is incorrectly formed. SQL Server cannot process this media family.");
        }
    }

    /// <summary>RESTORE FILELISTONLY|HEADERONLY|VERIFYONLY|DATABASE ... FROM DISK = file.</summary>
    private void Restore(List<Token> t)
    {
        var what = t[1].Upper;
        var device = Device(t);
        var b = ReadBackup(device);
        var size = new FileInfo(b.File).Length;
        switch (what)
        {
            case "FILELISTONLY":
                {
                    var path = _catalog.PathOf(b.Db);
                    var cols = new[] { "LogicalName", "PhysicalName", "Type", "FileGroupName", "Size", "MaxSize", "FileId", "CreateLSN", "DropLSN", "UniqueId", "ReadOnlyLSN", "ReadWriteLSN", "BackupSizeInBytes", "SourceBlockSize", "FileGroupId", "LogGroupGUID", "DifferentialBaseLSN", "DifferentialBaseGUID", "IsReadOnly", "IsPresent", "TDEThumbprint", "SnapshotUrl" };
                    var kinds = new[] { SqlKind.NVarChar, SqlKind.NVarChar, SqlKind.NVarChar, SqlKind.NVarChar, SqlKind.Decimal, SqlKind.Decimal, SqlKind.BigInt, SqlKind.Decimal, SqlKind.Decimal, SqlKind.Guid, SqlKind.Decimal, SqlKind.Decimal, SqlKind.BigInt, SqlKind.Int, SqlKind.Int, SqlKind.Guid, SqlKind.Decimal, SqlKind.Guid, SqlKind.Bit, SqlKind.Bit, SqlKind.VarBinary, SqlKind.NVarChar };
                    // Most FILELISTONLY values are fixed, such as sizes, LSNs, GUIDs and file ids.
                    // SQL Server reports the real file properties of the backed-up database.
                    AddResult(cols.Zip(kinds).ToArray(), new List<object[]>
                    {
                        new object[] { b.Db, path, "D", "PRIMARY", size, 35184372080640m, 1L, 0m, 0m, Guid.Empty, 0m, 0m, size, 512, 1, null, 0m, Guid.Empty, false, true, null, null },
                        new object[] { b.Db + "_log", path + "-wal", "L", null, 0m, 2199023255552m, 2L, 0m, 0m, Guid.Empty, 0m, 0m, 0L, 512, 0, null, 0m, Guid.Empty, false, true, null, null },
                    });
                    return;
                }
            case "HEADERONLY":
                {
                    var cols = new (string, SqlKind)[] { ("BackupName", SqlKind.NVarChar), ("BackupDescription", SqlKind.NVarChar), ("BackupType", SqlKind.SmallInt), ("Compressed", SqlKind.Bit), ("Position", SqlKind.SmallInt), ("DeviceType", SqlKind.TinyInt), ("UserName", SqlKind.NVarChar), ("ServerName", SqlKind.NVarChar), ("DatabaseName", SqlKind.NVarChar), ("BackupSize", SqlKind.Decimal), ("BackupStartDate", SqlKind.DateTime), ("BackupFinishDate", SqlKind.DateTime), ("CompatibilityLevel", SqlKind.TinyInt), ("SoftwareVersionMajor", SqlKind.Int), ("MachineName", SqlKind.NVarChar), ("IsCopyOnly", SqlKind.Bit), ("RecoveryModel", SqlKind.NVarChar), ("BackupTypeDescription", SqlKind.NVarChar) };
                    // HEADERONLY returns only these columns, far fewer than SQL Server does.
                    // CompatibilityLevel is fixed at 160, RecoveryModel at FULL, and IsCopyOnly
                    // and Compressed at false, whatever the backup recorded.
                    AddResult(cols, new List<object[]> { new object[] { b.Name, null, b.Type == "L" ? 2 : b.Type == "I" ? 5 : 1, false, 1, 2, b.Login, b.Server, b.Db, size, b.Start, b.Finish, 160, 16, b.Server, false, "FULL", b.Type == "L" ? "Transaction Log" : b.Type == "I" ? "Database Differential" : "Database" } });
                    return;
                }
            case "VERIFYONLY":
                // VERIFYONLY reports the backup as valid once its header row can be read. No pages
                // are checked, while SQL Server checks that the backup set is complete and
                // readable.
                _out.Add(new MessageOutput { Number = 3262, Severity = 0, Text = "The backup set on file 1 is valid." });
                Done(0, false);
                return;
            case "DATABASE":
                break;
            default:
                throw new TsqlException(3201, $"RESTORE {what} is not supported by the stand-in.");
        }
        var target = NameOrValue(t.GetRange(2, t.FindIndex(x => x.Is("FROM")) - 2));
        var options = WithOptions(t);
        bool replace = options.Any(o => o[0].Is("REPLACE"));
        if (_catalog.Refused(target) || !_catalog.Exists(target)) throw new TsqlException(3201, $"The database name '{target}' is not valid.");
        bool exists = Databases().Any(d => d.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
        if (exists && !replace)
            throw target.Equals(b.Db, StringComparison.OrdinalIgnoreCase)
                ? new TsqlException(3159, $"The tail of the log for the database \"{target}\" has not been backed up. Use BACKUP LOG WITH NORECOVERY to backup the log if it contains work you do not want to lose. Use the WITH REPLACE or WITH STOPAT clause of the RESTORE statement to just overwrite the contents of the log.")
                : new TsqlException(3154, $"The backup set holds a backup of a database other than the existing '{target}' database.");
        if (target.Equals(CurrentDb, StringComparison.OrdinalIgnoreCase))
            throw new TsqlException(3102, $"RESTORE cannot process database '{target}' because it is in use by this session. It is recommended that the master database be used when performing this operation.");
        foreach (var move in options.Where(o => o[0].Is("MOVE")))
        {
            int to = move.FindIndex(x => x.Is("TO"));
            var dest = Convert.ToString(Scalar(move.Skip(to + 1).ToList()), CultureInfo.InvariantCulture);
            // MOVE ... TO only checks that the destination directory exists; the restored database
            // stays at the catalog's own path instead of being relocated as in SQL Server.
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(LocalPath(dest)))))
                throw new TsqlException(5133, $"Directory lookup for the file \"{dest}\" failed with the operating system error 2(The system cannot find the file specified.).");
        }
        var start = DateTime.Now;
        using (var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = b.File, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        using (var dst = _catalog.Open(target))
        {
            src.Open();
            // NORECOVERY is only logged in restorehistory. The restored database is usable at
            // once, whereas SQL Server leaves it in the RESTORING state.
            src.BackupDatabase(dst);
            using var cmd = dst.CreateCommand();
            cmd.CommandText = "DROP TABLE IF EXISTS __standin_backup; PRAGMA journal_mode=WAL;";
            cmd.ExecuteNonQuery();
        }
        Databases();
        EnsureMsdb();
        using (var msdb = _catalog.Open("msdb"))
        {
            using var cmd = msdb.CreateCommand();
            cmd.CommandText = "INSERT INTO restorehistory (restore_date, destination_database_name, user_name, backup_set_id, restore_type, replace, recovery) " +
                "VALUES ($d, $n, $u, (SELECT MAX(s.backup_set_id) FROM backupset s JOIN backupmediafamily f ON f.media_set_id = s.media_set_id WHERE f.physical_device_name = $p), 'D', $r, $c)";
            cmd.Parameters.AddWithValue("$d", start.ToString(Types.DateFormat, CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$n", target);
            cmd.Parameters.AddWithValue("$u", Login);
            cmd.Parameters.AddWithValue("$p", device);
            cmd.Parameters.AddWithValue("$r", replace ? 1 : 0);
            cmd.Parameters.AddWithValue("$c", options.Any(o => o[0].Is("NORECOVERY")) ? 0 : 1);
            cmd.ExecuteNonQuery();
        }
        _out.Add(new MessageOutput { Number = 3014, Severity = 0, Text = $"RESTORE DATABASE successfully processed {size / 8192} pages in {(DateTime.Now - start).TotalSeconds:0.000} seconds." });
        Done(0, false);
    }

    /// <summary>DBCC CHECKDB [(db)] [WITH TABLERESULTS], DBCC SHRINKFILE (file, size), DBCC SHRINKDATABASE (db, percent).</summary>
    private void Dbcc(List<Token> t)
    {
        var what = t.Count > 1 ? t[1].Upper : "";
        var args = t.Count > 2 && t[2].Kind == Tk.LParen ? Rewriter.SplitArgs(t, 3, Rewriter.MatchParen(t, 2)).Select(a => t.GetRange(a.s, a.e - a.s)).ToList() : new List<List<Token>>();
        switch (what)
        {
            case "CHECKDB":
                {
                    var db = args.Count > 0 ? NameOrValue(args[0]) : CurrentDb;
                    if (!Databases().Any(d => d.Name.Equals(db, StringComparison.OrdinalIgnoreCase)))
                        throw new TsqlException(2520, $"Could not find database '{db}'. The database either does not exist, or was dropped before a statement tried to use it. Verify if the database exists by querying the sys.databases catalog view.");
                    var problems = new List<string>();
                    using (var cn = _catalog.Open(db))
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA integrity_check";
                        using var r = cmd.ExecuteReader();
                        while (r.Read()) if (r.GetString(0) != "ok") problems.Add(r.GetString(0));
                    }
                    var messages = problems.Select(p => (8939, 16, "Table error: " + p)).ToList();
                    // Allocation errors are always reported as 0. Consistency errors are the lines
                    // of SQLite's integrity_check that are not "ok", not SQL Server's own checks.
                    messages.Add((8989, 10, $"CHECKDB found 0 allocation errors and {problems.Count} consistency errors in database '{db}'."));
                    if (WithOptions(t).Any(o => o[0].Is("TABLERESULTS")))
                        AddResult(new[] { ("Error", SqlKind.Int), ("Level", SqlKind.Int), ("State", SqlKind.Int), ("MessageText", SqlKind.NVarChar), ("RepairLevel", SqlKind.NVarChar), ("Status", SqlKind.Int), ("DbId", SqlKind.Int) },
                            messages.Select(m => new object[] { m.Item1, m.Item2, 1, m.Item3, problems.Count > 0 ? "repair_allow_data_loss" : null, 0, DatabaseId(db) }).ToList());
                    else
                    {
                        foreach (var m in messages) _out.Add(new MessageOutput { Number = m.Item1, Severity = 0, Text = m.Item3 });
                        Done(0, false);
                    }
                    return;
                }
            case "SHRINKFILE":
            case "SHRINKDATABASE":
                {
                    var db = what == "SHRINKDATABASE" && args.Count > 0 ? NameOrValue(args[0]) : CurrentDb;
                    var file = what == "SHRINKFILE" && args.Count > 0 ? NameOrValue(args[0]) : null;
                    var info = Databases().FirstOrDefault(d => d.Name.Equals(db, StringComparison.OrdinalIgnoreCase))
                        ?? throw new TsqlException(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
                    var files = DatabaseFiles(info.Name, info.Path).ToList();
                    var chosen = file == null ? files : files.Where(f => Convert.ToString(f[0], CultureInfo.InvariantCulture) == file || ((string)f[5]).Equals(file, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (chosen.Count == 0) throw new TsqlException(8985, $"Could not locate file '{file}' for database '{db}' in sys.database_files. The file either does not exist, or was dropped.");
                    using (var cn = _catalog.Open(db))
                    using (var cmd = cn.CreateCommand())
                    {
                        // Only the file or database argument is used, so a target size for
                        // SHRINKFILE or a percent for SHRINKDATABASE is ignored. Data files are
                        // vacuumed and the log file is checkpointed with truncation.
                        cmd.CommandText = string.Join("; ", chosen.Select(f => (int)f[2] == 0 ? "VACUUM" : "PRAGMA wal_checkpoint(TRUNCATE)"));
                        cmd.ExecuteNonQuery();
                    }
                    var after = DatabaseFiles(info.Name, info.Path).Where(f => chosen.Any(c => Equals(c[0], f[0]))).ToList();
                    AddResult(new[] { ("DbId", SqlKind.SmallInt), ("FileId", SqlKind.Int), ("CurrentSize", SqlKind.Int), ("MinimumSize", SqlKind.Int), ("UsedPages", SqlKind.Int), ("EstimatedPages", SqlKind.Int) },
                        after.Select(f => new object[] { info.Id, f[0], f[9], 1, f[9], f[9] }).ToList());
                    return;
                }
            default:
                throw new TsqlException(2526, $"Incorrect DBCC statement. Check the documentation for the correct DBCC syntax and options (the stand-in runs CHECKDB, SHRINKFILE and SHRINKDATABASE).");
        }
    }

    /// <summary>ALTER INDEX ix|ALL ON [db.][schema.]table REBUILD|REORGANIZE: SQLite rebuilds the index (REINDEX).</summary>
    private void AlterIndex(List<Token> t)
    {
        var index = t[2];
        int on = t.FindIndex(x => x.Is("ON"));
        int verb = t.FindIndex(on, x => x.Is("REBUILD") || x.Is("REORGANIZE") || x.Is("DISABLE") || x.Is("SET"));
        var parts = t.GetRange(on + 1, (verb < 0 ? t.Count : verb) - on - 1).Where(x => x.Kind is Tk.Word or Tk.QuotedIdent).Select(x => x.Text).ToList();
        var table = parts[^1];
        string schema = "main";
        if (parts.Count == 3 && !parts[0].Equals(CurrentDb, StringComparison.OrdinalIgnoreCase)) { Attach(parts[0]); schema = parts[0]; }
        string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var tableSql = Query($"SELECT sql FROM {Q(schema)}.sqlite_master WHERE type = 'table' AND name = $a", table).FirstOrDefault()?[0] as string
            ?? throw new TsqlException(1088, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
        string reindex = Q(schema) + "." + Q(table);
        if (!index.Is("ALL"))
        {
            var own = Query($"SELECT name FROM {Q(schema)}.sqlite_master WHERE type = 'index' AND tbl_name = $a AND name = $b", table, index.Text).FirstOrDefault()?[0] as string;
            bool key = index.Text.Equals("PK_" + table, StringComparison.OrdinalIgnoreCase) || index.Text.StartsWith("UQ_" + table + "_", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(tableSql, "CONSTRAINT\\s+[\"\\[]?" + System.Text.RegularExpressions.Regex.Escape(index.Text) + "[\"\\]]?\\s+(PRIMARY|UNIQUE)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (own == null && !key) throw new TsqlException(1088, $"Cannot find the object \"{index.Text}\" because it does not exist or you do not have permissions.");
            if (own != null) reindex = Q(schema) + "." + Q(own);
        }
        // REORGANIZE does the same full REINDEX as REBUILD. DISABLE and SET are accepted but
        // change nothing, unlike SQL Server, where a disabled index becomes unusable.
        if (verb >= 0 && t[verb].Is("REBUILD") || verb >= 0 && t[verb].Is("REORGANIZE")) NonQuery("REINDEX " + reindex);
        Done(0, false);
    }

    /// <summary>sys.dm_db_index_physical_stats(db, object, index, ...): per index of the current database, its B-tree pages read from the file.</summary>
    private IEnumerable<object[]> IndexPhysicalStats(List<object> args)
    {
        int dbId = DatabaseId(CurrentDb);
        // Only the current database is reported; any other database id yields no rows, while SQL
        // Server returns stats for that database. Partition number and mode arguments are ignored.
        if (args.Count > 0 && args[0] != null && Convert.ToInt64(args[0], CultureInfo.InvariantCulture) != dbId) yield break;
        long? objectId = args.Count > 1 && args[1] != null ? Convert.ToInt64(args[1], CultureInfo.InvariantCulture) : null;
        long? indexId = args.Count > 2 && args[2] != null && Convert.ToInt64(args[2], CultureInfo.InvariantCulture) >= 0 ? Convert.ToInt64(args[2], CultureInfo.InvariantCulture) : null;
        NonQuery("PRAGMA main.wal_checkpoint(PASSIVE)");
        var roots = Query("SELECT name, rootpage FROM main.sqlite_master WHERE rootpage > 0").ToDictionary(r => (string)r[0], r => (long)r[1], StringComparer.OrdinalIgnoreCase);
        var autoIndexes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using var file = new FileStream(_catalog.PathOf(CurrentDb), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var header = new byte[100];
        file.ReadExactly(header);
        int pageSize = header[16] << 8 | header[17];
        if (pageSize == 1) pageSize = 65536;
        foreach (var tb in TablesMeta().Where(x => x.Type == "U" && (objectId == null || x.Id == objectId)))
        {
            var indexNames = Query("SELECT name, origin FROM pragma_index_list($a) ORDER BY seq DESC", tb.Name).Where(r => (string)r[1] != "pk").Select(r => (string)r[0]).ToList();
            var entries = new List<(int Id, string Desc, long Root, long Records)>();
            entries.Add((tb.Indexes.Any(i => i.Id == 1) ? 1 : 0, tb.Indexes.Any(i => i.Id == 1) ? "CLUSTERED INDEX" : "HEAP", roots.GetValueOrDefault(tb.Name), tb.Rows));
            foreach (var ix in tb.Indexes.Where(i => i.Id > 1))
                entries.Add((ix.Id, "NONCLUSTERED INDEX", ix.Id - 2 < indexNames.Count ? roots.GetValueOrDefault(indexNames[ix.Id - 2]) : 0, tb.Rows));
            foreach (var (id, desc, root, records) in entries.Where(e => indexId == null || e.Id == indexId))
            {
                long pages = root > 0 ? BTreePages(file, pageSize, root) : 0;
                // Fragmentation is always 0 and page fullness a fixed 80. Index depth is only 1 or
                // 2, whatever the real B-tree height.
                yield return new object[] { null, dbId, tb.Id, id, 1, desc, "IN_ROW_DATA", pages > 1 ? 2 : 1, 0, 0.0, pages > 0 ? 1L : 0L, (double)pages, pages, 80.0, records };
            }
        }
    }

    /// <summary>Pages of one SQLite B-tree (interior and leaf pages from its root; overflow pages aside).</summary>
    private static long BTreePages(FileStream file, int pageSize, long root)
    {
        var page = new byte[pageSize];
        var todo = new Stack<long>();
        var seen = new HashSet<long>();
        todo.Push(root);
        while (todo.Count > 0)
        {
            long p = todo.Pop();
            if (p <= 0 || (p - 1) * pageSize >= file.Length || !seen.Add(p)) continue;
            file.Position = (p - 1) * pageSize;
            file.ReadExactly(page);
            int off = p == 1 ? 100 : 0;
            if (page[off] is not (2 or 5)) continue;
            int cells = page[off + 3] << 8 | page[off + 4];
            todo.Push((long)page[off + 8] << 24 | (long)page[off + 9] << 16 | (long)page[off + 10] << 8 | page[off + 11]);
            for (int k = 0; k < cells; k++)
            {
                int cell = page[off + 12 + 2 * k] << 8 | page[off + 13 + 2 * k];
                todo.Push((long)page[cell] << 24 | (long)page[cell + 1] << 16 | (long)page[cell + 2] << 8 | page[cell + 3]);
            }
        }
        return seen.Count;
    }
}
