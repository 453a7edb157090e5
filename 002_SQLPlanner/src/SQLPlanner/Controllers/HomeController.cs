using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SQLPlanner.Controllers;

/// <summary>The page UseExceptionHandler("/Home/Error") shows after an unhandled exception; it re-runs the
/// failed request with its own method, so Error answers any method.</summary>
[AllowAnonymous]
public class HomeController : Controller
{
    public IActionResult Error() => View();
}
