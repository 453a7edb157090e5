/*
 * Returns the default menu view to any signed-in user, and nothing else.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SQLPlanner.Controllers;

[Authorize]
public class MenuController : Controller
{
    [HttpGet]
    public IActionResult Index()
    {
        return View();
    }
}
