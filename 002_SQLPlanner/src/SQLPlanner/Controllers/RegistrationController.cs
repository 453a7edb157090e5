/*
 * Serves the registration form and passes the posted model to IRegistrationService, returning its
 * success flag and message as JSON.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    [Authorize]
    public class RegistrationController : Controller
    {
        private readonly IRegistrationService _registrationService;

        public RegistrationController(IRegistrationService registrationService)
        {
            _registrationService = registrationService;
        }

        [HttpGet("/Registration")]
        public IActionResult Index()
        {
            return View(new RegistrationFormModel());
        }

        [HttpPost("/Registration/Register")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Register(RegistrationFormModel model)
        {
            // Failures come back as success=false in an ordinary JSON reply, not as an HTTP error
            // status; the service supplies the message text.
            var (success, message) = await _registrationService.RegisterAsync(model);
            return Json(new { success, message });
        }
    }
}
