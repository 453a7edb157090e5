using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SQLPlanner.Controllers;

/// <summary>The page UseExceptionHandler("/Home/Error") shows after an unhandled exception.</summary>
[AllowAnonymous]
public class HomeController : Controller
{
    [HttpGet]
    public IActionResult Error() => View();
}
