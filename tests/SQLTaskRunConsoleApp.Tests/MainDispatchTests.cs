/*
 * Runs the console program's Main with a PgWaits job argument, as a scheduled task would, against
 * the SQLPlanner_Compact_DB database. It first clears the stored licence value, then checks the
 * reason Main wrote back.
 */
using System.Configuration;
using System.Data.SqlClient;
using System.Reflection;
using Xunit;

namespace SQLTaskRunConsoleApp.Tests
{
    /// <summary>A job given on the command line, through Main as the scheduled task starts it.</summary>
    public class MainDispatchTests
    {
        /// <summary>
        /// Opens a new connection on each call and returns the first column of the first row, or
        /// null when the statement returns no rows.
        /// </summary>
        private static object Scalar(string sql)
        {
            using (var cn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cn.Open();
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void PgWaitsRun_StopsAtTheLicenceCheck_AndRecordsWhy()
        {
            // Inserting the row when it is absent and then nulling it leaves val empty, whatever
            // state earlier runs left.
            Scalar("IF NOT EXISTS (SELECT 1 FROM ApplicationConfiguration WHERE Keys = 'LIC_INFO_FRM_CONSOLE_APP') " +
                   "INSERT INTO ApplicationConfiguration (Keys, val, ParameterDetails) VALUES ('LIC_INFO_FRM_CONSOLE_APP', NULL, 'LIC_INFO')");
            Scalar("UPDATE ApplicationConfiguration SET val = NULL WHERE Keys = 'LIC_INFO_FRM_CONSOLE_APP'");

            // Main is non-public, so it is found by reflection in the assembly that holds
            // LogWriter.
            typeof(LogWriter).Assembly.GetType("SQLTaskRunConsoleApp.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "PgWaits|1" } });

            // The hardware ids are empty on this machine, so no licence matches it.
            Assert.Contains("does not match the machine information", (string)Scalar("SELECT val FROM ApplicationConfiguration WHERE Keys = 'LIC_INFO_FRM_CONSOLE_APP'"));
        }
    }
}
