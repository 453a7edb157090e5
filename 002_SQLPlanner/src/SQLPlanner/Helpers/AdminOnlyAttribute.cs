/*
 * Action filter that lets only users in the Admin role reach the decorated controller or action.
 * Anyone else gets a 403 before the action runs: an HTML page for a browser page load, or a JSON
 * envelope for script calls.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace SQLPlanner.Helpers;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class AdminOnlyAttribute : ActionFilterAttribute
{
    public const string Message = "Read-Only Access: You do not have permission to perform this action.";

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // The Admin role comes from the claim that AccountController sets at login. Returning
        // without setting a Result lets the action run.
        if (context.HttpContext.User.IsInRole("Admin")) return;

        var req = context.HttpContext.Request;
        // A request counts as a page load only when Accept mentions text/html and X-Requested-With
        // is not XMLHttpRequest, so a request that sends both headers still gets JSON.
        bool isHtmlNav = req.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(req.Headers["X-Requested-With"], "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);

        if (isHtmlNav)
        {
            // Full-page navigation (e.g. a direct link) - show a readable page, not raw JSON.
            context.Result = new ContentResult
            {
                StatusCode  = 403,
                ContentType = "text/html; charset=utf-8",
                Content     = "<!doctype html><html><head><title>Read-Only Access</title></head>" +
                              "<body style=\"font-family:Segoe UI,Arial,sans-serif;padding:40px;\">" +
                              "<h3 style=\"color:#b91c1c;\">" + Message + "</h3>" +
                              "<p><a href=\"#\" onclick=\"history.back();return false;\">&larr; Go back</a></p></body></html>"
            };
            return;
        }

        // AJAX / POST / fetch - return the `{ success:false, error:... }` envelope.
        context.Result = new ObjectResult(new { success = false, error = Message, message = Message })
        {
            // Setting context.Result stops the action from running. The same text is sent under
            // both the error key and the message key.
            StatusCode = 403
        };
    }
}
