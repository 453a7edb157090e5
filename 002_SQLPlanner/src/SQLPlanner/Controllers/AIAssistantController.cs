/*
 * Serves the assistant page and forwards user questions about a job to the assistant service.
 * Index loads the current user's server list and the AI configuration flags into ViewBag for the
 * view. Ask reads a JSON body and makes sure the session holds a value. It then passes the job ID,
 * question, action, session ID and owner name to AskAsync and turns the result into a JSON answer
 * or an HTTP 500 error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    /// <summary>
    /// AI Assistant — answers natural-language questions about a selected SQL Job.
    /// Nothing is sent to the model until the user explicitly submits a question.
    /// </summary>
    [Authorize]
    public class AIAssistantController : Controller
    {
        private readonly IAIAssistantService _aiAssistant;
        private readonly ILogger<AIAssistantController> _logger;

        public AIAssistantController(IAIAssistantService aiAssistant, ILogger<AIAssistantController> logger)
        {
            _aiAssistant = aiAssistant;
            _logger = logger;
        }

        /// <summary>
        /// Uses the "UserId" claim when it is present and non-empty; otherwise it takes the session
        /// value with any surrounding single quotes trimmed, or an empty string if neither is set.
        /// </summary>
        private string GetUserId()
        {
            var claimUserId = User.FindFirst("UserId")?.Value;
            if (!string.IsNullOrEmpty(claimUserId)) return claimUserId;
            return (HttpContext.Session.GetString("_APP_User_ID") ?? "").Trim('\'');
        }

        [HttpGet]
        public async Task<IActionResult> Index()
        {
            var servers = await _aiAssistant.GetServerListAsync(GetUserId());
            ViewBag.IsOllamaConfigured = await _aiAssistant.IsOllamaConfiguredAsync();
            ViewBag.ApiKeyConfigured = await _aiAssistant.IsApiKeyConfiguredAsync();
            // AI counts as available when either Ollama or an API key is configured, so the view
            // can gate the whole feature on one flag.
            ViewBag.AiConfigured = ViewBag.IsOllamaConfigured || ViewBag.ApiKeyConfigured;
            ViewBag.ConfiguredModel = await _aiAssistant.GetConfiguredModelLabelAsync();
            return View(servers);
        }

        [HttpPost]
        public async Task<IActionResult> Ask([FromBody] AIAssistantAskRequest req)
        {
            // Touch the session to ensure the cookie is flushed to the browser.
            if (string.IsNullOrEmpty(HttpContext.Session.GetString("_ai_touch")))
                HttpContext.Session.SetString("_ai_touch", "1");

            // This is read after the write above, so the ID belongs to a session that has stored
            // data.
            var sessionId = HttpContext.Session.Id;
            // Unauthenticated users and authenticated users with a null name are both recorded as
            // "Anonymous".
            var ownerEmail = User.Identity?.IsAuthenticated == true ? (User.Identity.Name ?? "Anonymous") : "Anonymous";

            // Null job IDs or questions become empty strings before reaching the service; Action
            // is passed through unchanged.
            var result = await _aiAssistant.AskAsync(req.JobID ?? "", req.Question ?? "", req.Action, sessionId, ownerEmail);

            if (!result.Success)
            {
                _logger.LogWarning("AI Assistant ask failed: {Error}", result.Error);
                // Failures are logged as warnings and returned as HTTP 500 with the service's
                // error text, so the client must read the error from a non-success response.
                return StatusCode(500, new { success = false, error = result.Error });
            }

            return Json(new { success = true, answer = result.Answer, tokensUsed = result.TokensUsed, charts = result.Charts });
        }
    }
}
