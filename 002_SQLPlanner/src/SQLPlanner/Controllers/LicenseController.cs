/*
 * Shows and updates the product license, which is stored as encrypted JSON and decrypted with a
 * fixed key through CryptoEngine into LicenseConfig. BuildViewModelAsync collects the current
 * machine's CPU and OS ids, the decoded stored license and the usage counts, and both Index and
 * Update start from that model. Update decrypts and parses the pasted text, checks it against this
 * machine's hardware, saves the encrypted form, then reads back and decodes what was stored. Error
 * shows the machine ids. Expired shows the license dates and prefers trial dates passed through
 * TempData.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SQLPlanner.Helpers;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers;

// License entry: encrypted JSON; updating is Admin only.
[Authorize]
public class LicenseController : Controller
{
    /// <summary>
    /// Every Decrypt call in this controller uses this key, for both pasted input and the stored
    /// value, so both must be encrypted with it.
    /// </summary>
    private const string CryptoKey = "<license-crypto-key>";

    private readonly ILicenseChecker _licenseChecker;
    private readonly ILicenseEntryService _licenseEntry;

    public LicenseController(ILicenseChecker licenseChecker, ILicenseEntryService licenseEntry)
    {
        _licenseChecker = licenseChecker;
        _licenseEntry   = licenseEntry;
    }

    // GET: License
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var model = await BuildViewModelAsync();
        return View(model);
    }

    // POST: License/Update
    [HttpPost]
    [ValidateAntiForgeryToken]
    [AdminOnly]
    public async Task<IActionResult> Update(string encryptedJson)
    {
        // The model is built first so every error path returns Index with machine ids and usage
        // counts filled in. Each error sets HasLicense to false, even when an older license is
        // still stored.
        var model = await BuildViewModelAsync();

        // Null and whitespace-only input both end up empty here.
        encryptedJson = (encryptedJson ?? "").Trim();
        if (string.IsNullOrEmpty(encryptedJson))
        {
            model.Message = "Please paste the encrypted license JSON.";
            model.MessageIsError = true;
            model.HasLicense = false;
            return View("Index", model);
        }

        try
        {
            // 1) Decrypt and validate JSON
            var plainJson = CryptoEngine.Decrypt(encryptedJson, CryptoKey);
            // A decryption failure or malformed JSON throws into the catch below. A literal JSON
            // null yields a null config.
            var config = JsonSerializer.Deserialize<LicenseConfig>(plainJson);
            if (config == null)
            {
                model.Message = "Invalid license data. Could not parse JSON.";
                model.MessageIsError = true;
                model.HasLicense = false;
                return View("Index", model);
            }

            // 2) Validate with hardware BEFORE saving (must match current machine)
            if (!IsLicenseHardwareValidForThisMachine(config, model.CurrentCpuId, model.CurrentOsId))
            {
                // Reached when neither id matches or MachineInfo is missing; nothing has been
                // saved yet, so any earlier stored license stays in place.
                model.Message = "Invalid license: CPU ID or OS ID does not match this machine.";
                model.MessageIsError = true;
                model.HasLicense = false;
                return View("Index", model);
            }

            // 3) Save encrypted JSON
            await _licenseEntry.SaveLicenseConfigEncryptedAsync(encryptedJson);

            // 4) Reload and show what is stored
            var stored = await _licenseEntry.GetLicenseConfigEncryptedAsync();
            // The save did not throw, but an empty read-back is still reported as an error.
            if (string.IsNullOrEmpty(stored))
            {
                model.Message = "License configuration not found after saving.";
                model.MessageIsError = true;
                model.HasLicense = false;
                return View("Index", model);
            }
            // The license shown is the decoded stored copy, not the parsed input.
            var plain = CryptoEngine.Decrypt(stored, CryptoKey);
            model.License = JsonSerializer.Deserialize<LicenseConfig>(plain);
            model.HasLicense = model.License != null;
            model.Message = "License updated and validated for this machine.";
            model.MessageIsError = false;
            return View("Index", model);
        }
        catch (Exception ex)
        {
            // Covers decryption, parsing and save failures alike, and shows the exception text to
            // the user.
            model.Message = "Error updating license: " + ex.Message;
            model.MessageIsError = true;
            model.HasLicense = false;
            return View("Index", model);
        }
    }

    /// <summary>
    /// The hardware ids are read outside any try, so a failure there escapes the action. A
    /// license-read failure only clears HasLicense, and the usage counts sit in their own try so
    /// neither failure blocks the other.
    /// </summary>
    private async Task<LicenseEntryViewModel> BuildViewModelAsync()
    {
        var model = new LicenseEntryViewModel();
        model.CurrentCpuId = HardwareHelper.GetCpuId();
        model.CurrentOsId = HardwareHelper.GetOsId();

        try
        {
            var stored = await _licenseEntry.GetLicenseConfigEncryptedAsync();
            if (!string.IsNullOrEmpty(stored))
            {
                var plain = CryptoEngine.Decrypt(stored, CryptoKey);
                model.License = JsonSerializer.Deserialize<LicenseConfig>(plain);
                model.HasLicense = model.License != null;
            }
        }
        catch
        {
            model.HasLicense = false;
        }

        try
        {
            // If one call fails, the counts after it are skipped and keep their defaults, while
            // the ones already read are kept.
            model.DbServerUsage    = await _licenseEntry.GetDbServerUsageAsync();
            model.WinServerUsage   = await _licenseEntry.GetWinServerUsageAsync();
            model.DbManagerUsage   = await _licenseEntry.GetDbManagerUsageAsync();
        }
        catch { /* usage counts are best-effort */ }

        return model;
    }

    // Match either CPU ID to license.MachineInfo.MachineName or OS ID to .MacAddress.
    private static bool IsLicenseHardwareValidForThisMachine(LicenseConfig config, string currentCpuId, string currentOsId)
    {
        // Returns true if either expected value is non-empty and equals its current id, ignoring
        // case. For example, MachineName "ABC" against CPU id "abc" passes even if MacAddress
        // differs. Null or empty expected values never match.
        if (config.MachineInfo == null) return false;
        var expectedCpu = config.MachineInfo.MachineName;
        var expectedOs  = config.MachineInfo.MacAddress;
        var cpuOk = !string.IsNullOrEmpty(expectedCpu) && string.Equals(expectedCpu, currentCpuId, StringComparison.OrdinalIgnoreCase);
        var osOk  = !string.IsNullOrEmpty(expectedOs) && string.Equals(expectedOs, currentOsId, StringComparison.OrdinalIgnoreCase);
        return cpuOk || osOk;
    }

    // GET: License/Error  — shows the current machine's CPU ID and OS ID.
    [HttpGet]
    public IActionResult Error()
    {
        ViewData["CurrentCpuId"] = HardwareHelper.GetCpuId();
        ViewData["CurrentOsId"] = HardwareHelper.GetOsId();
        return View();
    }

    // GET: License/Expired
    // Uses the `TrialInstallDate`/`TrialExpiryDate` TempData values when present;
    // otherwise the dates come from validating the stored license.
    [HttpGet]
    public async Task<IActionResult> Expired()
    {
        // "as DateTime?" gives null when the key is missing or holds another type.
        var installDate = TempData["TrialInstallDate"] as DateTime?;
        var expiryDate = TempData["TrialExpiryDate"] as DateTime?;

        // Both trial dates are needed; if only one is present, the code falls through to
        // validating the stored license.
        if (installDate.HasValue && expiryDate.HasValue)
        {
            ViewData["LicenseType"] = "TRIAL";
            ViewData["InstallDate"] = installDate.Value.ToString("dd-MMM-yyyy");
            ViewData["ExpiryDate"]  = expiryDate.Value.ToString("dd-MMM-yyyy");
            return View();
        }

        var result = await _licenseChecker.ValidateForCurrentMachineAsync();
        if (result.Config?.InstallDate != null)
        {
            ViewData["LicenseType"] = result.IsTrial ? "TRIAL" : result.Config.LicenseType;
            // Rebuilding the value from year, month and day drops any time part before formatting.
            ViewData["InstallDate"] = new DateTime(result.Config.InstallDate.Year,
                result.Config.InstallDate.Month, result.Config.InstallDate.Day)
                .ToString("dd-MMM-yyyy");
            // A non-trial result, or a trial with no expiry date, shows "Expired" in place of a
            // date.
            ViewData["ExpiryDate"]  = result.IsTrial && result.TrialExpiryDate.HasValue
                ? result.TrialExpiryDate.Value.ToString("dd-MMM-yyyy")
                : "Expired";
        }
        else
        {
            ViewData["LicenseType"] = "Unknown";
            ViewData["InstallDate"] = "-";
            ViewData["ExpiryDate"]  = "-";
        }

        return View();
    }
}
