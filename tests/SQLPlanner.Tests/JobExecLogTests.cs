/*
 * Seeds a job with two log rows, the newer one failed with two DBCC result rows. It then checks
 * that the log search returns them newest first, with the DBCC messages joined into a full text
 * and a summary, and that the job list shows the job as "name | description".
 */
using Microsoft.Extensions.Logging.Abstractions;
using SQLPlanner.Models;
using SQLPlanner.Services;
using Xunit;

namespace SQLPlanner.Tests
{
    /// <summary>The job execution log: a job's log rows with their DBCC output joined into one text.</summary>
    [Collection("repository")]
    public class JobExecLogTests
    {
        private readonly RepositoryDatabase _db;
        public JobExecLogTests(RepositoryDatabase db) { _db = db; }

        [Fact]
        public async Task LogData_ForAJob_CarriesItsLogRowsAndDbccOutput()
        {
            var job = Guid.NewGuid();
            _db.Execute("INSERT INTO JobMaster (JobID, JobName, JobDescription, JobType, IsDeleted) VALUES (@j, 'Checkdb', 'weekly', 5, 0)", ("@j", job));
            _db.Execute("INSERT INTO JobLog (JobID, JobExecutionSuccessOrFail, LogDescription, CreateDatetime) VALUES (@j, 1, 'Checked Sales', @t)", ("@j", job), ("@t", DateTime.Now.AddHours(-2)));
            // The failed run, one hour old; its identity links the DBCC rows below.
            var logId = Convert.ToInt64(_db.Execute("INSERT INTO JobLog (JobID, JobExecutionSuccessOrFail, LogDescription, CreateDatetime) VALUES (@j, 0, 'Checked HR', @t); SELECT SCOPE_IDENTITY()",
                ("@j", job), ("@t", DateTime.Now.AddHours(-1))));
            // The ampersand and angle brackets check that the joined text comes back as written,
            // not entity-escaped.
            _db.Execute("INSERT INTO DBCC_Result (LogId, jobid, ERROR, MessageText) VALUES (@l, @j, 2593, 'There are 10 rows'), (@l, @j, 8928, 'Page (1:99) & <index> damaged')", ("@l", logId), ("@j", job));
            var service = new JobExecLogService(_db.Configuration, NullLogger<JobExecLogService>.Instance);

            // The search covers the last day for this job only, with every status and newest
            // first.
            var rows = await service.GetLogsAsync(new JobExecLogSearchRequest
            {
                StartDate = DateTime.Now.AddDays(-1), EndDate = DateTime.Now, ExecStatus = "All", OrderBy = "Latest", JobIds = new List<string> { job.ToString() },
            });

            // "Latest" puts Checked HR (one hour ago) before Checked Sales (two hours ago).
            Assert.Equal(new[] { "Checked HR", "Checked Sales" }, rows.Select(r => r.LogDescription));
            var failed = rows[0];
            Assert.Equal(("Checkdb", false), (failed.JobName, failed.JobExecutionSuccessOrFail));
            // STUFF drops the first character of the joined "--> \n" prefixed messages; the summary leaves out error 2593
            Assert.Equal("-> \nThere are 10 rows--> \nPage (1:99) & <index> damaged", failed.DbccFullOutput);
            Assert.Equal("-> \nPage (1:99) & <index> damaged", failed.DbccSummary);
            // A log row with no DBCC rows gives null, not an empty string.
            Assert.Null(rows[1].DbccFullOutput);
            // A null filter lists every job; each is named as JobName | JobDescription.
            Assert.Contains(await service.GetJobListAsync(null), j => j.JobId == job.ToString() && j.JobName == "Checkdb | weekly");
        }
    }
}
