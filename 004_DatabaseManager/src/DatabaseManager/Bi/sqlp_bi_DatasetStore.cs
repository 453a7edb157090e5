/*
 * Reads and writes dataset rows in the application's own SQL Server database, using the connection
 * string from the SQLPlanner_Compact_DB configuration entry. Each public method opens its own
 * connection through Open and disposes it before returning. Read maps each row to a
 * sqlp_bi_Dataset and turns stored UTC timestamps into local display text. Save validates before
 * touching the database and chooses insert or update by DatasetId. Delete first counts the widgets
 * that reference the dataset and refuses while any remain.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  CRUD for the shared-dataset library (sqlp_bi_Datasets table).
    //  Widgets draw rows from exactly one dataset (sqlp_bi_Widgets.DatasetId); several
    //  widgets may share that single dataset.
    // ----------------------------------------------------------------------------
    public static class sqlp_bi_DatasetStore
    {
        /// <summary>
        /// Looked up on every Open, so a missing entry makes every call throw the configuration
        /// message.
        /// </summary>
        private static string Cs
        {
            get
            {
                var cfg = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
                if (cfg == null)
                    throw new Exception("Connection string 'SQLPlanner_Compact_DB' was not found in web.config.");
                return cfg.ConnectionString;
            }
        }

        private static SqlConnection Open()
        {
            var c = new SqlConnection(Cs);
            c.Open();
            return c;
        }

        private static string Fmt(object utc)
        {
            if (utc == null || utc == DBNull.Value) return "";
            // The stored value is marked as UTC before ToLocalTime, so it is shifted by the
            // server's time zone and then formatted with the current culture's abbreviated month
            // names.
            DateTime u = DateTime.SpecifyKind(Convert.ToDateTime(utc), DateTimeKind.Utc);
            return u.ToLocalTime().ToString("dd MMM yyyy HH:mm");
        }

        private static sqlp_bi_Dataset Read(IDataRecord r, bool withCount)
        {
            // A null ConnectionId reads as 0, the value Save accepts for '#FILE#' datasets.
            var d = new sqlp_bi_Dataset
            {
                DatasetId     = Convert.ToInt64(r["DatasetId"]),
                Name          = r["Name"] as string,
                Description   = r["Description"] as string,
                ConnectionId  = r["ConnectionId"] == DBNull.Value ? 0 : Convert.ToInt64(r["ConnectionId"]),
                QueryText     = r["QueryText"] as string,
                CreatedText   = Fmt(r["CreatedUtc"]),
                ModifiedText  = Fmt(r["ModifiedUtc"])
            };
            // Only List selects WidgetCount, so Get passes false; its result set has no such
            // column to read.
            if (withCount)
                d.WidgetCount = r["WidgetCount"] == DBNull.Value ? 0 : Convert.ToInt32(r["WidgetCount"]);
            return d;
        }

        public static List<sqlp_bi_Dataset> List()
        {
            var list = new List<sqlp_bi_Dataset>();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // The correlated subquery counts widgets per dataset, so the list shows usage in
                // the same query. Results are ordered by name.
                cmd.CommandText =
                    "SELECT d.DatasetId,d.Name,d.Description,d.ConnectionId,d.QueryText,d.CreatedUtc,d.ModifiedUtc, " +
                    " (SELECT COUNT(*) FROM dbo.sqlp_bi_Widgets w WHERE w.DatasetId=d.DatasetId) AS WidgetCount " +
                    "FROM dbo.sqlp_bi_Datasets d ORDER BY d.Name";
                using (SqlDataReader rdr = cmd.ExecuteReader())
                    while (rdr.Read()) list.Add(Read(rdr, true));
            }
            return list;
        }

        public static sqlp_bi_Dataset Get(long datasetId)
        {
            // Ids of zero or below return null without opening a connection, just as an id with no
            // row does.
            if (datasetId <= 0) return null;
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT DatasetId,Name,Description,ConnectionId,QueryText,CreatedUtc,ModifiedUtc " +
                    "FROM dbo.sqlp_bi_Datasets WHERE DatasetId=@id";
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.BigInt) { Value = datasetId });
                using (SqlDataReader rdr = cmd.ExecuteReader())
                    if (rdr.Read()) return Read(rdr, false);
            }
            return null;
        }

        public static long Save(sqlp_bi_Dataset d, int ownerUserId)
        {
            // Checks run in order before any connection opens: dataset present, name, query, then
            // a connection unless the query is a '#FILE#' upload.
            if (d == null) throw new Exception("No dataset to save.");
            if (string.IsNullOrWhiteSpace(d.Name))
                throw new Exception("Give the dataset a name.");
            if (string.IsNullOrWhiteSpace(d.QueryText))
                throw new Exception("Enter the dataset's SQL query, or upload a data file.");
            // A '#FILE#' upload has no connection.
            if (!d.QueryText.StartsWith("#FILE#", StringComparison.Ordinal) && d.ConnectionId <= 0)
                throw new Exception("Choose the connection the dataset runs on.");

            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // An id of exactly 0 inserts with the owner. Any other id, negative included, runs
                // the UPDATE, which refreshes ModifiedUtc and leaves the owner as it was. Both
                // batches end in a SELECT, so ExecuteScalar returns the row's id either way.
                if (d.DatasetId == 0)
                {
                    cmd.CommandText =
                        "INSERT INTO dbo.sqlp_bi_Datasets(Name,Description,ConnectionId,QueryText,OwnerAppUserId) " +
                        "VALUES(@n,@desc,@conn,@q,@owner); SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
                    cmd.Parameters.Add(new SqlParameter("@owner", SqlDbType.Int) { Value = ownerUserId });
                }
                else
                {
                    cmd.CommandText =
                        "UPDATE dbo.sqlp_bi_Datasets SET Name=@n,Description=@desc,ConnectionId=@conn,QueryText=@q,ModifiedUtc=SYSUTCDATETIME() " +
                        "WHERE DatasetId=@id; SELECT CAST(@id AS BIGINT);";
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.BigInt) { Value = d.DatasetId });
                }
                // The name is trimmed before storage, so ' Sales ' is saved as 'Sales'. A null
                // description is sent as DBNull, and the query as NVARCHAR(MAX).
                cmd.Parameters.Add(new SqlParameter("@n",    SqlDbType.NVarChar, 200) { Value = d.Name.Trim() });
                cmd.Parameters.Add(new SqlParameter("@desc", SqlDbType.NVarChar, 1000) { Value = (object)d.Description ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@conn", SqlDbType.BigInt) { Value = d.ConnectionId });
                cmd.Parameters.Add(new SqlParameter("@q",    SqlDbType.NVarChar, -1)  { Value = d.QueryText });

                try
                {
                    // SQL Server errors 2627 and 2601 are unique constraint and unique index
                    // violations. They are reported as a duplicate-name message; other failures
                    // propagate unchanged.
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
                catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
                {
                    throw new Exception("A dataset named '" + d.Name.Trim() + "' already exists.");
                }
            }
        }

        // Refuses to delete while any widget still references the dataset.
        public static void Delete(long datasetId)
        {
            if (datasetId <= 0) return;
            using (var c = Open())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM dbo.sqlp_bi_Widgets WHERE DatasetId=@id";
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.BigInt) { Value = datasetId });
                    // The count and the delete run in sequence on one connection. A positive count
                    // throws with the number before the DELETE is reached.
                    int used = Convert.ToInt32(cmd.ExecuteScalar());
                    if (used > 0)
                        throw new Exception("This dataset is still used by " + used + " widget(s). Repoint or remove them before deleting it.");
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM dbo.sqlp_bi_Datasets WHERE DatasetId=@id";
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.BigInt) { Value = datasetId });
                    // An id with no row affects nothing and raises no error.
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
