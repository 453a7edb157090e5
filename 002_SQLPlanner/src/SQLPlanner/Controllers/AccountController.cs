/*
 * Signs users in and out with cookie authentication. The GET Login shows the form, or sends an
 * already signed-in user to the dashboard. The POST Login checks credentials through the injected
 * service, builds claims with an Admin or User role, issues the cookie and copies user details
 * into session. Logout removes both the cookie and the session.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;
using System.Security.Claims;

namespace SQLPlanner.Controllers;

public class AccountController : Controller
{
    /// <summary>
    /// Written in full because the imported Microsoft.AspNetCore.Authentication namespace has its
    /// own IAuthenticationService, so the short name would be ambiguous.
    /// </summary>
    private readonly SQLPlanner.Services.IAuthenticationService _authService;
    private readonly ILogger<AccountController> _logger;

    public AccountController(SQLPlanner.Services.IAuthenticationService authService, ILogger<AccountController> logger)
    {
        _authService = authService;
        _logger = logger;
    }

    [AllowAnonymous]
    [HttpGet]
    public IActionResult Login(string? returnUrl = null)
    {
        if (User.Identity?.IsAuthenticated == true)
        {
            return RedirectToAction("Index", "Dashboard");
        }

        ViewData["ReturnUrl"] = returnUrl;
        return View(new LoginViewModel());
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(LoginViewModel model, string? returnUrl = null)
    {
        // Set again so that every redisplay of the form below still carries the return URL.
        ViewData["ReturnUrl"] = returnUrl;

        if (!ModelState.IsValid) return View(model);

        try
        {
            var user = await _authService.ValidateUserAsync(model.UserName, model.Password);
            
            // Any null result gets the same message, which does not say whether the name or the
            // password was wrong.
            if (user == null)
            {
                model.ErrorMessage = "Invalid User name or Password.";
                return View(model);
            }

            // Create claims
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, user.UserName),
                new Claim(ClaimTypes.Email, user.Email),
                new Claim("UserId", user.UserId),
                new Claim(ClaimTypes.Role, user.IsAdmin ? "Admin" : "User")
            };

            // Giving the identity an authentication type makes IsAuthenticated true on later
            // requests, which is what the GET Login checks.
            var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            // The cookie is non-persistent, so it is not kept across browser restarts, and the
            // ticket lapses eight hours after sign-in, for example from 09:00 UTC to 17:00 UTC.
            var authProperties = new AuthenticationProperties
            {
                IsPersistent = false,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(8)
            };

            await HttpContext.SignInAsync(
                CookieAuthenticationDefaults.AuthenticationScheme,
                new ClaimsPrincipal(claimsIdentity),
                authProperties);

            // Store additional session info for compatibility
            HttpContext.Session.SetString("User", user.UserName);
            HttpContext.Session.SetString("Roles", user.IsAdmin.ToString());
            HttpContext.Session.SetString("UserEmailIDToResetPwd", user.Email);
            // The id is stored wrapped in single quotes, so 42 is saved as '42'.
            HttpContext.Session.SetString("_APP_User_ID", "'" + user.UserId + "'");

            _logger.LogInformation("User '{UserName}' signed in.", user.UserName);

            // Url.IsLocalUrl rejects absolute URLs that point to other hosts, and those requests
            // fall through to the dashboard.
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }

            return RedirectToAction("Index", "Dashboard");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during login.");
            model.ErrorMessage = "An error occurred during sign-in. Please try again.";
            return View(model);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout()
    {
        // Capture identity before signing out.
        var userName = User.Identity?.Name;
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // Clears the keys written at login so that they do not outlive the cookie.
        HttpContext.Session.Clear();
        _logger.LogInformation("User '{UserName}' signed out.", userName);
        return RedirectToAction("Login");
    }
}
