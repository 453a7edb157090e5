/*
 * Exposes two JSON endpoints over the query AI advisor. Status returns the advisor's configuration
 * status and replaces any exception with a status object that names the problem and where to fix
 * it. Analyze resolves a subject item by token from the session's subject store, so it only works
 * with tokens stored earlier in the same session. It then hands the item and the force flag to the
 * advisor.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// On-demand "AI Assist": reports the AI configuration status and analyzes a
    /// subject item on request.
    /// </summary>
    [Authorize]
    public class AiAssistController : Controller
    {
        private readonly IQueryAiAdvisorService _ai;
        private readonly ILogger<AiAssistController> _logger;

        public AiAssistController(IQueryAiAdvisorService ai, ILogger<AiAssistController> logger)
        {
            _ai = ai;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> Status()
        {
            try
            {
                var status = await _ai.GetStatusAsync();
                return Json(status);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the client still gets an ordinary JSON
                // status with Problem and Action text instead of an error response.
                _logger.LogError(ex, "AI status check failed.");
                return Json(new Models.QueryAiStatusDto
                {
                    Problem = "Could not read the AI configuration.",
                    Action = "Check Settings → AI API Settings.",
                });
            }
        }

        /// <summary>Analyze a subject item resolved from the session's subject store by its token.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Analyze(string token, bool force = false)
        {
            var item = AiSubjectStore.Resolve(HttpContext.Session, token);
            // An unresolved token yields a normal JSON response with Success false rather than an
            // error status code, so callers must check Success.
            if (item == null)
                return Json(new Models.QueryAiAnalysisDto
                {
                    Success = false,
                    Error = "This item is no longer available for analysis (the page was reloaded or the session expired). Reopen the detail view and try again.",
                });

            // The force flag is passed on unchanged and defaults to false when the form omits it.
            var result = await _ai.AnalyzeSubjectAsync(item, force);
            return Json(result);
        }
    }
}
