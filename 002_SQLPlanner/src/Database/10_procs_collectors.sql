-- Repository database SQLPlanner_Compact_DB: procedures the wait and query collectors call, and their rollup job.

-- Returns the number of rows stored (WaitStatsCollector reads it with ExecuteScalar).
CREATE PROCEDURE dbo.sqlp_wta_usp_BulkInsert_MinutelyWaits
    @Waits dbo.sqlp_wta_MinutelyWaitType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.sqlp_wta_Minutely_Waits (ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, TotalWaitTimeMs, SampleCount)
    SELECT ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, ISNULL(TotalWaitTimeMs, 0), ISNULL(SampleCount, 0)
    FROM @Waits;
    SELECT COUNT(*) AS RowsInserted FROM @Waits;
END
GO

CREATE PROCEDURE dbo.sqlp_wta_usp_UpsertSqlText
    @Texts dbo.sqlp_wta_SqlTextType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.sqlp_wta_SqlText
    SET SqlText = ISNULL((SELECT MAX(s.SqlText) FROM @Texts s WHERE s.ServerId = sqlp_wta_SqlText.ServerId AND s.SqlHash = sqlp_wta_SqlText.SqlHash), SqlText),
        IsAdHoc = ISNULL((SELECT MAX(CAST(s.IsAdHoc AS INT)) FROM @Texts s WHERE s.ServerId = sqlp_wta_SqlText.ServerId AND s.SqlHash = sqlp_wta_SqlText.SqlHash), IsAdHoc)
    WHERE EXISTS (SELECT 1 FROM @Texts s WHERE s.ServerId = sqlp_wta_SqlText.ServerId AND s.SqlHash = sqlp_wta_SqlText.SqlHash);

    INSERT INTO dbo.sqlp_wta_SqlText (ServerId, SqlHash, IsAdHoc, SqlText)
    SELECT s.ServerId, s.SqlHash, MAX(CAST(s.IsAdHoc AS INT)), MAX(s.SqlText)
    FROM @Texts s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_wta_SqlText t WHERE t.ServerId = s.ServerId AND t.SqlHash = s.SqlHash)
    GROUP BY s.ServerId, s.SqlHash;
END
GO

-- One row per server, interval and statement: a repeated interval replaces its counters.
CREATE PROCEDURE dbo.sqlp_wta_usp_UpsertQueryStats
    @Stats dbo.sqlp_wta_QueryStatsType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.sqlp_wta_QueryStats
    WHERE EXISTS (SELECT 1 FROM @Stats s
                  WHERE s.ServerId = sqlp_wta_QueryStats.ServerId AND s.IntervalUtc = sqlp_wta_QueryStats.IntervalUtc
                    AND s.SqlHash = sqlp_wta_QueryStats.SqlHash);

    INSERT INTO dbo.sqlp_wta_QueryStats (ServerId, IntervalUtc, SqlHash, ExecutionCount, TotalWorkerTimeMs, TotalElapsedTimeMs, TotalLogicalReads)
    SELECT ServerId, IntervalUtc, SqlHash, SUM(ExecutionCount), SUM(TotalWorkerTimeMs), SUM(TotalElapsedTimeMs), SUM(TotalLogicalReads)
    FROM @Stats
    GROUP BY ServerId, IntervalUtc, SqlHash;
END
GO

-- Keeps FirstSeenUtc of a plan already stored and refreshes everything else.
CREATE PROCEDURE dbo.sqlp_wta_usp_UpsertQueryPlan
    @Plans dbo.sqlp_wta_QueryPlanType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();

    CREATE TABLE #plans (ServerId BIGINT, PlanHash BINARY(8), SqlHash BINARY(8), PlanXml NVARCHAR(MAX), HasMissingIndex BIT,
                         MissingIndexImpact DECIMAL(9,2), MissingIndexDdl NVARCHAR(MAX), HasImplicitConversion BIT, HasScan BIT,
                         HasKeyLookup BIT, HasSortSpill BIT, Findings NVARCHAR(MAX), FirstSeenUtc DATETIME);
    INSERT INTO #plans
    SELECT p.ServerId, p.PlanHash, p.SqlHash, p.PlanXml, p.HasMissingIndex, p.MissingIndexImpact, p.MissingIndexDdl,
           p.HasImplicitConversion, p.HasScan, p.HasKeyLookup, p.HasSortSpill, p.Findings,
           ISNULL((SELECT MIN(t.FirstSeenUtc) FROM dbo.sqlp_wta_QueryPlans t
                   WHERE t.ServerId = p.ServerId AND t.PlanHash = p.PlanHash AND t.SqlHash = p.SqlHash), @now)
    FROM (SELECT *, ROW_NUMBER() OVER (PARTITION BY ServerId, PlanHash, SqlHash ORDER BY ServerId) AS rn FROM @Plans) p
    WHERE p.rn = 1;

    DELETE FROM dbo.sqlp_wta_QueryPlans
    WHERE EXISTS (SELECT 1 FROM #plans p
                  WHERE p.ServerId = sqlp_wta_QueryPlans.ServerId AND p.PlanHash = sqlp_wta_QueryPlans.PlanHash
                    AND p.SqlHash = sqlp_wta_QueryPlans.SqlHash);

    INSERT INTO dbo.sqlp_wta_QueryPlans (ServerId, PlanHash, SqlHash, PlanXml, HasMissingIndex, MissingIndexImpact, MissingIndexDdl,
                                         HasImplicitConversion, HasScan, HasKeyLookup, HasSortSpill, Findings, FirstSeenUtc, LastSeenUtc)
    SELECT ServerId, PlanHash, SqlHash, PlanXml, HasMissingIndex, MissingIndexImpact, MissingIndexDdl,
           HasImplicitConversion, HasScan, HasKeyLookup, HasSortSpill, Findings, FirstSeenUtc, @now
    FROM #plans;

    DROP TABLE #plans;
END
GO

-- A run already stored (same server, job and start) gets the newer duration, status and message.
CREATE PROCEDURE dbo.sqlp_wta_usp_Upsert_Job_History
    @Rows dbo.sqlp_wta_JobHistoryType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.sqlp_wta_Job_History
    WHERE EXISTS (SELECT 1 FROM @Rows r
                  WHERE r.ServerId = sqlp_wta_Job_History.ServerId AND r.JobName = sqlp_wta_Job_History.JobName
                    AND r.RunStartUtc = sqlp_wta_Job_History.RunStartUtc);

    INSERT INTO dbo.sqlp_wta_Job_History (ServerId, JobName, RunStartUtc, DurationSec, RunStatus, Category, Message)
    SELECT r.ServerId, r.JobName, r.RunStartUtc, r.DurationSec, r.RunStatus, r.Category, r.Message
    FROM (SELECT *, ROW_NUMBER() OVER (PARTITION BY ServerId, JobName, RunStartUtc ORDER BY DurationSec DESC) AS rn FROM @Rows) r
    WHERE r.rn = 1 AND r.JobName IS NOT NULL AND r.RunStartUtc IS NOT NULL;
END
GO

-- @ServerId 0 means every server.
CREATE PROCEDURE dbo.sqlp_wta_usp_Get_Job_Annotations
    @ServerId BIGINT,
    @FromUtc DATETIME,
    @ToUtc DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    SELECT RunStartUtc, JobName, ISNULL(Category, N'') AS Category, DurationSec, CAST(RunStatus AS INT) AS RunStatus
    FROM dbo.sqlp_wta_Job_History
    WHERE (@ServerId = 0 OR ServerId = @ServerId)
      AND RunStartUtc >= @FromUtc AND RunStartUtc < @ToUtc
    ORDER BY RunStartUtc;
END
GO

-- Removes a wait-analysis server and everything collected for it, on every engine.
CREATE PROCEDURE dbo.sqlp_wta_usp_Delete_Server
    @ServerId BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    BEGIN TRANSACTION;
    DELETE FROM dbo.sqlp_wta_Minutely_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_Hourly_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_SqlText WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_QueryStats WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_QueryPlans WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_Alert_Event WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_QueryAiAnalysis WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_Job_History WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_pgwait_Minutely_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_pgwait_Hourly_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_pgwait_QueryText WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_pgwait_QueryStats WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_pgwait_QueryPlans WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_mywait_Minutely_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_mywait_Hourly_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_mywait_QueryText WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_mywait_QueryPlans WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_orwait_Minutely_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_orwait_Hourly_Waits WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_orwait_QueryText WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_orwait_QueryStats WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_orwait_QueryPlans WHERE ServerId = @ServerId;
    UPDATE dbo.AlertMe SET ServerId = NULL WHERE ServerId = @ServerId;
    DELETE FROM dbo.sqlp_wta_Monitored_Servers WHERE ServerId = @ServerId;
    COMMIT TRANSACTION;
END
GO

CREATE PROCEDURE dbo.sqlp_pgwait_usp_BulkInsert_Minutely
    @Waits dbo.sqlp_pgwait_MinutelyType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.sqlp_pgwait_Minutely_Waits (ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, SampleCount)
    SELECT ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, ISNULL(SampleCount, 0)
    FROM @Waits;
END
GO

CREATE PROCEDURE dbo.sqlp_pgwait_usp_UpsertQueryText
    @Texts dbo.sqlp_pgwait_QueryTextType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();
    UPDATE dbo.sqlp_pgwait_QueryText
    SET QueryText = ISNULL((SELECT MAX(s.QueryText) FROM @Texts s WHERE s.ServerId = sqlp_pgwait_QueryText.ServerId AND s.QueryHash = sqlp_pgwait_QueryText.QueryHash), QueryText),
        DatabaseName = ISNULL((SELECT MAX(s.DatabaseName) FROM @Texts s WHERE s.ServerId = sqlp_pgwait_QueryText.ServerId AND s.QueryHash = sqlp_pgwait_QueryText.QueryHash), DatabaseName),
        LastSeenUtc = @now
    WHERE EXISTS (SELECT 1 FROM @Texts s WHERE s.ServerId = sqlp_pgwait_QueryText.ServerId AND s.QueryHash = sqlp_pgwait_QueryText.QueryHash);

    INSERT INTO dbo.sqlp_pgwait_QueryText (ServerId, QueryHash, QueryText, DatabaseName, LastSeenUtc)
    SELECT s.ServerId, s.QueryHash, MAX(s.QueryText), MAX(s.DatabaseName), @now
    FROM @Texts s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_pgwait_QueryText t WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash)
    GROUP BY s.ServerId, s.QueryHash;
END
GO

CREATE PROCEDURE dbo.sqlp_pgwait_usp_InsertQueryStats
    @Stats dbo.sqlp_pgwait_QueryStatsType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.sqlp_pgwait_QueryStats (ServerId, QueryHash, IntervalUtc, Calls, TotalTimeMs, RowsProcessed, SharedBlksRead, SharedBlksHit)
    SELECT s.ServerId, s.QueryHash, s.IntervalUtc, s.Calls, s.TotalTimeMs, s.RowsProcessed, s.SharedBlksRead, s.SharedBlksHit
    FROM @Stats s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_pgwait_QueryStats t
                      WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash AND t.IntervalUtc = s.IntervalUtc);
END
GO

-- A failed capture (no plan text) keeps the plan already stored and records the error.
CREATE PROCEDURE dbo.sqlp_pgwait_usp_UpsertQueryPlan
    @Plans dbo.sqlp_pgwait_QueryPlanType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();
    UPDATE dbo.sqlp_pgwait_QueryPlans
    SET PlanText = ISNULL((SELECT MAX(s.PlanText) FROM @Plans s WHERE s.ServerId = sqlp_pgwait_QueryPlans.ServerId AND s.QueryHash = sqlp_pgwait_QueryPlans.QueryHash), PlanText),
        PlanFormat = ISNULL((SELECT MAX(s.PlanFormat) FROM @Plans s WHERE s.ServerId = sqlp_pgwait_QueryPlans.ServerId AND s.QueryHash = sqlp_pgwait_QueryPlans.QueryHash AND s.PlanText IS NOT NULL), PlanFormat),
        CaptureError = (SELECT MAX(s.CaptureError) FROM @Plans s WHERE s.ServerId = sqlp_pgwait_QueryPlans.ServerId AND s.QueryHash = sqlp_pgwait_QueryPlans.QueryHash),
        LastSeenUtc = @now
    WHERE EXISTS (SELECT 1 FROM @Plans s WHERE s.ServerId = sqlp_pgwait_QueryPlans.ServerId AND s.QueryHash = sqlp_pgwait_QueryPlans.QueryHash);

    INSERT INTO dbo.sqlp_pgwait_QueryPlans (ServerId, QueryHash, PlanFormat, PlanText, CaptureError, LastSeenUtc)
    SELECT s.ServerId, s.QueryHash, MAX(s.PlanFormat), MAX(s.PlanText), MAX(s.CaptureError), @now
    FROM @Plans s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_pgwait_QueryPlans t WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash)
    GROUP BY s.ServerId, s.QueryHash;
END
GO

CREATE PROCEDURE dbo.sqlp_mywait_usp_BulkInsert_Minutely
    @Waits dbo.sqlp_mywait_MinutelyType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.sqlp_mywait_Minutely_Waits (ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, SampleCount)
    SELECT ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, ISNULL(SampleCount, 0)
    FROM @Waits;
END
GO

CREATE PROCEDURE dbo.sqlp_mywait_usp_UpsertQueryText
    @Texts dbo.sqlp_mywait_QueryTextType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();
    UPDATE dbo.sqlp_mywait_QueryText
    SET QueryText = ISNULL((SELECT MAX(s.QueryText) FROM @Texts s WHERE s.ServerId = sqlp_mywait_QueryText.ServerId AND s.QueryHash = sqlp_mywait_QueryText.QueryHash), QueryText),
        LastSeenUtc = @now
    WHERE EXISTS (SELECT 1 FROM @Texts s WHERE s.ServerId = sqlp_mywait_QueryText.ServerId AND s.QueryHash = sqlp_mywait_QueryText.QueryHash);

    INSERT INTO dbo.sqlp_mywait_QueryText (ServerId, QueryHash, QueryText, LastSeenUtc)
    SELECT s.ServerId, s.QueryHash, MAX(s.QueryText), @now
    FROM @Texts s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_mywait_QueryText t WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash)
    GROUP BY s.ServerId, s.QueryHash;
END
GO

-- A failed capture (no plan text) keeps the plan already stored and records the error.
CREATE PROCEDURE dbo.sqlp_mywait_usp_UpsertQueryPlan
    @Plans dbo.sqlp_mywait_QueryPlanType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();
    UPDATE dbo.sqlp_mywait_QueryPlans
    SET PlanText = ISNULL((SELECT MAX(s.PlanText) FROM @Plans s WHERE s.ServerId = sqlp_mywait_QueryPlans.ServerId AND s.QueryHash = sqlp_mywait_QueryPlans.QueryHash), PlanText),
        PlanFormat = ISNULL((SELECT MAX(s.PlanFormat) FROM @Plans s WHERE s.ServerId = sqlp_mywait_QueryPlans.ServerId AND s.QueryHash = sqlp_mywait_QueryPlans.QueryHash AND s.PlanText IS NOT NULL), PlanFormat),
        CaptureError = (SELECT MAX(s.CaptureError) FROM @Plans s WHERE s.ServerId = sqlp_mywait_QueryPlans.ServerId AND s.QueryHash = sqlp_mywait_QueryPlans.QueryHash),
        LastSeenUtc = @now
    WHERE EXISTS (SELECT 1 FROM @Plans s WHERE s.ServerId = sqlp_mywait_QueryPlans.ServerId AND s.QueryHash = sqlp_mywait_QueryPlans.QueryHash);

    INSERT INTO dbo.sqlp_mywait_QueryPlans (ServerId, QueryHash, PlanFormat, PlanText, CaptureError, LastSeenUtc)
    SELECT s.ServerId, s.QueryHash, MAX(s.PlanFormat), MAX(s.PlanText), MAX(s.CaptureError), @now
    FROM @Plans s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_mywait_QueryPlans t WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash)
    GROUP BY s.ServerId, s.QueryHash;
END
GO

CREATE PROCEDURE dbo.sqlp_orwait_usp_BulkInsert_Minutely
    @Waits dbo.sqlp_orwait_MinutelyType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.sqlp_orwait_Minutely_Waits (ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, SampleCount)
    SELECT ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, ISNULL(SampleCount, 0)
    FROM @Waits;
END
GO

CREATE PROCEDURE dbo.sqlp_orwait_usp_UpsertQueryText
    @Texts dbo.sqlp_orwait_QueryTextType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();
    UPDATE dbo.sqlp_orwait_QueryText
    SET QueryText = ISNULL((SELECT MAX(s.QueryText) FROM @Texts s WHERE s.ServerId = sqlp_orwait_QueryText.ServerId AND s.QueryHash = sqlp_orwait_QueryText.QueryHash), QueryText),
        LastSeenUtc = @now
    WHERE EXISTS (SELECT 1 FROM @Texts s WHERE s.ServerId = sqlp_orwait_QueryText.ServerId AND s.QueryHash = sqlp_orwait_QueryText.QueryHash);

    INSERT INTO dbo.sqlp_orwait_QueryText (ServerId, QueryHash, QueryText, LastSeenUtc)
    SELECT s.ServerId, s.QueryHash, MAX(s.QueryText), @now
    FROM @Texts s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_orwait_QueryText t WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash)
    GROUP BY s.ServerId, s.QueryHash;
END
GO

CREATE PROCEDURE dbo.sqlp_orwait_usp_InsertQueryStats
    @Stats dbo.sqlp_orwait_QueryStatsType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.sqlp_orwait_QueryStats (ServerId, QueryHash, IntervalUtc, Executions, ElapsedMs, CpuMs, BufferGets, DiskReads, RowsProcessed)
    SELECT s.ServerId, s.QueryHash, s.IntervalUtc, s.Executions, s.ElapsedMs, s.CpuMs, s.BufferGets, s.DiskReads, s.RowsProcessed
    FROM @Stats s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_orwait_QueryStats t
                      WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash AND t.IntervalUtc = s.IntervalUtc);
END
GO

-- A failed capture (no plan text) keeps the plan already stored and records the error.
CREATE PROCEDURE dbo.sqlp_orwait_usp_UpsertQueryPlan
    @Plans dbo.sqlp_orwait_QueryPlanType READONLY
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();
    UPDATE dbo.sqlp_orwait_QueryPlans
    SET PlanText = ISNULL((SELECT MAX(s.PlanText) FROM @Plans s WHERE s.ServerId = sqlp_orwait_QueryPlans.ServerId AND s.QueryHash = sqlp_orwait_QueryPlans.QueryHash), PlanText),
        PlanFormat = ISNULL((SELECT MAX(s.PlanFormat) FROM @Plans s WHERE s.ServerId = sqlp_orwait_QueryPlans.ServerId AND s.QueryHash = sqlp_orwait_QueryPlans.QueryHash AND s.PlanText IS NOT NULL), PlanFormat),
        CaptureError = (SELECT MAX(s.CaptureError) FROM @Plans s WHERE s.ServerId = sqlp_orwait_QueryPlans.ServerId AND s.QueryHash = sqlp_orwait_QueryPlans.QueryHash),
        LastSeenUtc = @now
    WHERE EXISTS (SELECT 1 FROM @Plans s WHERE s.ServerId = sqlp_orwait_QueryPlans.ServerId AND s.QueryHash = sqlp_orwait_QueryPlans.QueryHash);

    INSERT INTO dbo.sqlp_orwait_QueryPlans (ServerId, QueryHash, PlanFormat, PlanText, CaptureError, LastSeenUtc)
    SELECT s.ServerId, s.QueryHash, MAX(s.PlanFormat), MAX(s.PlanText), MAX(s.CaptureError), @now
    FROM @Plans s
    WHERE NOT EXISTS (SELECT 1 FROM dbo.sqlp_orwait_QueryPlans t WHERE t.ServerId = s.ServerId AND t.QueryHash = s.QueryHash)
    GROUP BY s.ServerId, s.QueryHash;
END
GO

-- Rebuilds the hourly rows from the last rolled-up hour on (never before the oldest minutely row) for every engine, raises SQL Server wait-time anomalies against the same hour of week over the last four weeks, and purges old rows. Returns a message.
CREATE PROCEDURE dbo.sqlp_wta_usp_Run_Due_Jobs
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @now DATETIME = GETUTCDATE();
    DECLARE @from DATETIME;
    DECLARE @min DATETIME;
    DECLARE @rolled INT = 0;
    DECLARE @alerts INT = 0;

    SELECT @from = DATEADD(HOUR, -1, MAX(IntervalUtc)) FROM dbo.sqlp_wta_Hourly_Waits;
    SELECT @min = MIN(IntervalUtc) FROM dbo.sqlp_wta_Minutely_Waits;
    IF @min IS NOT NULL
    BEGIN
        IF @from IS NULL OR @from < @min SET @from = @min;
        SET @from = DATEADD(HOUR, DATEDIFF(HOUR, 0, @from), 0);
        BEGIN TRANSACTION;
        DELETE FROM dbo.sqlp_wta_Hourly_Waits WHERE IntervalUtc >= @from;
        INSERT INTO dbo.sqlp_wta_Hourly_Waits (ServerId, IntervalUtc, SqlHash, WaitType, DatabaseName, TotalWaitTimeMs, SampleCount)
        SELECT ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), SqlHash, WaitType, DatabaseName, SUM(TotalWaitTimeMs), SUM(SampleCount)
        FROM dbo.sqlp_wta_Minutely_Waits
        WHERE IntervalUtc >= @from
        GROUP BY ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), SqlHash, WaitType, DatabaseName;
        SELECT @rolled = @rolled + COUNT(*) FROM dbo.sqlp_wta_Hourly_Waits WHERE IntervalUtc >= @from;
        COMMIT TRANSACTION;
    END

    SET @from = NULL;
    SET @min = NULL;
    SELECT @from = DATEADD(HOUR, -1, MAX(IntervalUtc)) FROM dbo.sqlp_pgwait_Hourly_Waits;
    SELECT @min = MIN(IntervalUtc) FROM dbo.sqlp_pgwait_Minutely_Waits;
    IF @min IS NOT NULL
    BEGIN
        IF @from IS NULL OR @from < @min SET @from = @min;
        SET @from = DATEADD(HOUR, DATEDIFF(HOUR, 0, @from), 0);
        BEGIN TRANSACTION;
        DELETE FROM dbo.sqlp_pgwait_Hourly_Waits WHERE IntervalUtc >= @from;
        INSERT INTO dbo.sqlp_pgwait_Hourly_Waits (ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, SampleCount)
        SELECT ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), QueryHash, WaitEventType, WaitEvent, DatabaseName, SUM(SampleCount)
        FROM dbo.sqlp_pgwait_Minutely_Waits
        WHERE IntervalUtc >= @from
        GROUP BY ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), QueryHash, WaitEventType, WaitEvent, DatabaseName;
        SELECT @rolled = @rolled + COUNT(*) FROM dbo.sqlp_pgwait_Hourly_Waits WHERE IntervalUtc >= @from;
        COMMIT TRANSACTION;
    END

    SET @from = NULL;
    SET @min = NULL;
    SELECT @from = DATEADD(HOUR, -1, MAX(IntervalUtc)) FROM dbo.sqlp_mywait_Hourly_Waits;
    SELECT @min = MIN(IntervalUtc) FROM dbo.sqlp_mywait_Minutely_Waits;
    IF @min IS NOT NULL
    BEGIN
        IF @from IS NULL OR @from < @min SET @from = @min;
        SET @from = DATEADD(HOUR, DATEDIFF(HOUR, 0, @from), 0);
        BEGIN TRANSACTION;
        DELETE FROM dbo.sqlp_mywait_Hourly_Waits WHERE IntervalUtc >= @from;
        INSERT INTO dbo.sqlp_mywait_Hourly_Waits (ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, SampleCount)
        SELECT ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), QueryHash, WaitEventType, WaitEvent, DatabaseName, SUM(SampleCount)
        FROM dbo.sqlp_mywait_Minutely_Waits
        WHERE IntervalUtc >= @from
        GROUP BY ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), QueryHash, WaitEventType, WaitEvent, DatabaseName;
        SELECT @rolled = @rolled + COUNT(*) FROM dbo.sqlp_mywait_Hourly_Waits WHERE IntervalUtc >= @from;
        COMMIT TRANSACTION;
    END

    SET @from = NULL;
    SET @min = NULL;
    SELECT @from = DATEADD(HOUR, -1, MAX(IntervalUtc)) FROM dbo.sqlp_orwait_Hourly_Waits;
    SELECT @min = MIN(IntervalUtc) FROM dbo.sqlp_orwait_Minutely_Waits;
    IF @min IS NOT NULL
    BEGIN
        IF @from IS NULL OR @from < @min SET @from = @min;
        SET @from = DATEADD(HOUR, DATEDIFF(HOUR, 0, @from), 0);
        BEGIN TRANSACTION;
        DELETE FROM dbo.sqlp_orwait_Hourly_Waits WHERE IntervalUtc >= @from;
        INSERT INTO dbo.sqlp_orwait_Hourly_Waits (ServerId, IntervalUtc, QueryHash, WaitEventType, WaitEvent, DatabaseName, SampleCount)
        SELECT ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), QueryHash, WaitEventType, WaitEvent, DatabaseName, SUM(SampleCount)
        FROM dbo.sqlp_orwait_Minutely_Waits
        WHERE IntervalUtc >= @from
        GROUP BY ServerId, DATEADD(HOUR, DATEDIFF(HOUR, 0, IntervalUtc), 0), QueryHash, WaitEventType, WaitEvent, DatabaseName;
        SELECT @rolled = @rolled + COUNT(*) FROM dbo.sqlp_orwait_Hourly_Waits WHERE IntervalUtc >= @from;
        COMMIT TRANSACTION;
    END

    DECLARE @hour DATETIME = DATEADD(HOUR, DATEDIFF(HOUR, 0, @now) - 1, 0);
    CREATE TABLE #hours (ServerId BIGINT, IntervalUtc DATETIME, WaitMs BIGINT);
    INSERT INTO #hours (ServerId, IntervalUtc, WaitMs)
    SELECT ServerId, IntervalUtc, SUM(TotalWaitTimeMs)
    FROM dbo.sqlp_wta_Hourly_Waits
    WHERE IntervalUtc >= DATEADD(DAY, -29, @hour) AND IntervalUtc <= @hour
    GROUP BY ServerId, IntervalUtc;

    CREATE TABLE #base (ServerId BIGINT, ObservedMs FLOAT, MeanMs FLOAT, MeanSq FLOAT, Weeks INT);
    INSERT INTO #base (ServerId, ObservedMs, MeanMs, MeanSq, Weeks)
    SELECT c.ServerId, c.WaitMs,
           (SELECT AVG(CAST(b.WaitMs AS FLOAT)) FROM #hours b WHERE b.ServerId = c.ServerId AND b.IntervalUtc < c.IntervalUtc AND DATEDIFF(HOUR, b.IntervalUtc, c.IntervalUtc) % 168 = 0),
           (SELECT AVG(CAST(b.WaitMs AS FLOAT) * b.WaitMs) FROM #hours b WHERE b.ServerId = c.ServerId AND b.IntervalUtc < c.IntervalUtc AND DATEDIFF(HOUR, b.IntervalUtc, c.IntervalUtc) % 168 = 0),
           (SELECT COUNT(*) FROM #hours b WHERE b.ServerId = c.ServerId AND b.IntervalUtc < c.IntervalUtc AND DATEDIFF(HOUR, b.IntervalUtc, c.IntervalUtc) % 168 = 0)
    FROM #hours c
    WHERE c.IntervalUtc = @hour;

    INSERT INTO dbo.sqlp_wta_Alert_Event (ServerId, IntervalUtc, HourOfWeek, Category, Method, Severity, ObservedMs,
                                          BaselineMeanMs, BaselineStdDevMs, DeviationScore, Status, CreatedUtc)
    SELECT b.ServerId, @hour, (DATEPART(WEEKDAY, @hour) - 1) * 24 + DATEPART(HOUR, @hour), N'Total wait time', N'Z-score',
           CASE WHEN (b.ObservedMs - b.MeanMs) / b.StdDev >= 5 THEN N'Critical' ELSE N'Warning' END,
           b.ObservedMs, b.MeanMs, b.StdDev, (b.ObservedMs - b.MeanMs) / b.StdDev, N'Open', @now
    FROM (SELECT ServerId, ObservedMs, MeanMs,
                 CASE WHEN MeanSq - MeanMs * MeanMs > 0 THEN SQRT(MeanSq - MeanMs * MeanMs) ELSE 0 END AS StdDev
          FROM #base WHERE Weeks >= 2) b
    WHERE b.StdDev > 0 AND (b.ObservedMs - b.MeanMs) / b.StdDev >= 3
      AND NOT EXISTS (SELECT 1 FROM dbo.sqlp_wta_Alert_Event e WHERE e.ServerId = b.ServerId AND e.IntervalUtc = @hour);
    SELECT @alerts = COUNT(*) FROM dbo.sqlp_wta_Alert_Event WHERE IntervalUtc = @hour AND CreatedUtc = @now;
    DROP TABLE #base;
    DROP TABLE #hours;

    DECLARE @minuteCut DATETIME = DATEADD(DAY, -7, DATEADD(HOUR, DATEDIFF(HOUR, 0, @now), 0));
    DELETE FROM dbo.sqlp_wta_Minutely_Waits WHERE IntervalUtc < @minuteCut;
    DELETE FROM dbo.sqlp_pgwait_Minutely_Waits WHERE IntervalUtc < @minuteCut;
    DELETE FROM dbo.sqlp_mywait_Minutely_Waits WHERE IntervalUtc < @minuteCut;
    DELETE FROM dbo.sqlp_orwait_Minutely_Waits WHERE IntervalUtc < @minuteCut;
    DELETE FROM dbo.sqlp_wta_Hourly_Waits WHERE IntervalUtc < DATEADD(DAY, -90, @now);
    DELETE FROM dbo.sqlp_pgwait_Hourly_Waits WHERE IntervalUtc < DATEADD(DAY, -90, @now);
    DELETE FROM dbo.sqlp_mywait_Hourly_Waits WHERE IntervalUtc < DATEADD(DAY, -90, @now);
    DELETE FROM dbo.sqlp_orwait_Hourly_Waits WHERE IntervalUtc < DATEADD(DAY, -90, @now);
    DELETE FROM dbo.sqlp_wta_QueryStats WHERE IntervalUtc < DATEADD(DAY, -90, @now);
    DELETE FROM dbo.sqlp_pgwait_QueryStats WHERE IntervalUtc < DATEADD(DAY, -90, @now);
    DELETE FROM dbo.sqlp_orwait_QueryStats WHERE IntervalUtc < DATEADD(DAY, -90, @now);
    DELETE FROM dbo.sqlp_wta_Job_History WHERE RunStartUtc < DATEADD(DAY, -90, @now);

    SELECT N'Hourly rows rebuilt: ' + CAST(@rolled AS NVARCHAR(20)) + N'; alerts raised: ' + CAST(@alerts AS NVARCHAR(20)) AS Message;
END
GO
