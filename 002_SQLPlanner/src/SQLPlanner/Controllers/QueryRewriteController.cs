/*
 * Offers two JSON endpoints for query-rewrite suggestions. Analyze looks up a subject kept in the
 * session under a token and passes it to the injected advisor. AnalyzeText runs SqlRewriteEngine
 * in process on pasted SQL and copies its alternates and advisories into a QueryRewriteDto.
 * Failures come back as a DTO with Error set, not as an HTTP error status.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    [Authorize]
    public class QueryRewriteController : Controller
    {
        /// <summary>
        /// Upper bound on pasted text for AnalyzeText; the error message shows it formatted with
        /// N0.
        /// </summary>
        private const int MaxInstantSqlLength = 100000;

        private readonly IQueryAiAdvisorService _advisor;

        public QueryRewriteController(IQueryAiAdvisorService advisor)
        {
            _advisor = advisor;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Analyze(string token)
        {
            // Returns null when the token is unknown or the session has been lost, which produces
            // the "no longer available" reply.
            var subject = AiSubjectStore.Resolve(HttpContext.Session, token);
            if (subject == null)
            {
                return Json(new QueryRewriteDto
                {
                    Error = "This item is no longer available (the page was reloaded or " +
                            "the session expired). Reopen the detail view and try again."
                });
            }

            // The advisor's DTO is returned as-is, so its own success or error fields reach the
            // client unchanged.
            var result = await _advisor.RewriteSubjectAsync(subject);
            return Json(result);
        }

        /// <summary>
        /// Instant, no-AI analysis of a pasted statement. Synchronous — the engine runs
        /// in-process, so there is nothing to await.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult AnalyzeText(string sql, string engine)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return Json(new QueryRewriteDto { Error = "There is no statement text to analyse." });
            // Length is counted in .NET chars, so the 100000 limit applies before any parsing work
            // starts.
            if (sql.Length > MaxInstantSqlLength)
                return Json(new QueryRewriteDto { Error = $"This statement is larger than the {MaxInstantSqlLength:N0} character limit for on-the-fly analysis." });

            // Any missing or unrecognised engine falls back to "SqlServer". Matching is
            // case-sensitive, so "mysql" is analysed as SQL Server.
            var canonical = engine switch
            {
                "PostgreSQL" => "PostgreSQL",
                "MySQL"      => "MySQL",
                "Oracle"     => "Oracle",
                _            => "SqlServer"
            };
            var result = SqlRewriteEngine.Analyze(sql, canonical);

            var dto = new QueryRewriteDto
            {
                Success = true,
                OriginalSql = sql,
                EngineLabel = canonical switch
                {
                    "PostgreSQL" => "PostgreSQL",
                    "MySQL"      => "MySQL",
                    "Oracle"     => "Oracle",
                    _            => "SQL Server"
                },
                Declined = result.Declined
            };

            // Alternates are copied field by field; a null IndexHintColumn becomes "" so the
            // client never receives null there.
            foreach (var alt in result.Alternates)
                dto.Alternates.Add(new QueryRewriteOptionDto
                {
                    Sql = alt.Sql,
                    Approach = alt.Approach,
                    Rationale = alt.Rationale,
                    TradeOff = alt.TradeOff,
                    BusinessLogicPreserved = alt.BusinessLogicPreserved,
                    BusinessLogicNote = alt.BusinessLogicNote,
                    GainPct = alt.GainPct,
                    IndexHintColumn = alt.IndexHintColumn ?? ""
                });

            // Each advisory becomes a finding with only its title, severity and detail.
            foreach (var f in result.Advisories)
                dto.Findings.Add(new QueryRewriteFindingDto
                {
                    Title = f.Title,
                    Severity = f.Severity,
                    Detail = f.Detail
                });

            return Json(dto);
        }
    }
}
