/*
 * Serves the help pages to signed-in users. Each action renders the view of the same name with no
 * model.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SQLPlanner.Controllers;

[Authorize]
public class HelpController : Controller
{
    [HttpGet]
    public IActionResult WhereToStart() => View();

    [HttpGet]
    public IActionResult NotificationSetting() => View();

    [HttpGet]
    public IActionResult ScriptingAutomation() => View();

    [HttpGet]
    public IActionResult MonitoringJobGuide() => View();

    [HttpGet]
    public IActionResult AutomateBackup() => View();

    [HttpGet]
    public IActionResult DataModelerGuide() => View();
}
