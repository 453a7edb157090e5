using System;
using System.Data;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// Typed DataSet of the DBA backup report (DBA_Backup_Report.rdlc, data source
    /// "DataSetAlertReport"): one table, JobMaster, filled by usp_subscription_dba_report with the
    /// jobs and their last run. The table adapters live in DataSetAlertReportTableAdapters.
    /// </summary>
    [Serializable]
    public partial class DataSetAlertReport : DataSet
    {
        public DataSetAlertReport()
        {
            DataSetName = "DataSetAlertReport";
            Tables.Add(new JobMasterDataTable());
        }

        public JobMasterDataTable JobMaster
        {
            get { return (JobMasterDataTable)Tables["JobMaster"]; }
        }

        /// <summary>
        /// The JobMaster rows as the report shows them. Fill adds any further column the procedure
        /// returns, so the table takes the procedure's shape.
        /// </summary>
        [Serializable]
        public class JobMasterDataTable : DataTable
        {
            public JobMasterDataTable() : base("JobMaster")
            {
                Columns.Add("JobID", typeof(Guid));
                Columns.Add("JobName", typeof(string));
                Columns.Add("JobDescription", typeof(string));
                Columns.Add("JobType", typeof(int));
                Columns.Add("JobRunningStatus", typeof(string));
                Columns.Add("LastRunDateTime", typeof(DateTime));
            }
        }
    }
}
