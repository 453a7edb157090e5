/*
 * Lists, creates and edits handover notes through IHandoverNoteService. Index and Edit fall back
 * to empty models and log the error when loading fails, so the page always renders. Create reuses
 * the Edit view with a blank model, so both paths post to Save. Save takes a JSON body, checks the
 * message length and stores the note under the signed-in user's name. Save always answers with
 * JSON carrying a success flag, and failures do not use an error status code.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

[Authorize]
public class HandoverNotesController : Controller
{
    private readonly IHandoverNoteService _handoverNoteService;
    private readonly ILogger<HandoverNotesController> _logger;

    public HandoverNotesController(IHandoverNoteService handoverNoteService, ILogger<HandoverNotesController> logger)
    {
        _handoverNoteService = handoverNoteService;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var model = new HandoverNoteListViewModel();
        try
        {
            model.Rows = await _handoverNoteService.GetRecentAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading handover notes list.");
        }
        return View(model);
    }

    [HttpGet]
    public IActionResult Create()
    {
        // The blank model's default Id goes to Save unchanged, and the service uses it to tell a
        // new note from an existing one.
        return View("Edit", new HandoverNoteEditViewModel());
    }

    [HttpGet]
    public async Task<IActionResult> Edit(long id)
    {
        var model = new HandoverNoteEditViewModel { Id = id };
        try
        {
            // A missing note yields an empty message instead of null, so the editor opens empty.
            model.Message = await _handoverNoteService.GetMessageByIdAsync(id) ?? "";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading handover note {Id}.", id);
        }
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Save([FromBody] HandoverNoteSaveRequest request)
    {
        // A null request is rejected here through ?. as well. The trimmed message must be longer
        // than four characters, so "abcd" is refused and "abcde" is accepted. Past this check,
        // request is non-null.
        if (string.IsNullOrWhiteSpace(request?.Message) || request.Message.Trim().Length <= 4)
        {
            return Json(new { success = false, message = "Please enter Handover information." });
        }

        try
        {
            // If there is no authenticated identity or no name, the note is saved under "web".
            string userName = (User.Identity?.IsAuthenticated ?? false)
                ? User.Identity!.Name ?? "web"
                : "web";
            await _handoverNoteService.SaveAsync(request.Id, request.Message, userName);
            return Json(new { success = true, message = "Information Saved Successfully." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving handover note (Id={Id}).", request.Id);
            // Errors return the same 200 JSON shape as the validation failure, with success false.
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }
}
