/*
 * Declares license setup, install date update and an optional license message.
 */
namespace SQLPlanner.Services;

public interface ITrialLicenseService
{
    Task EnsureLicenseExistsAsync();

    Task UpdateInstallDateAsync(string? trialOrProfessional);

    Task<string?> GetLicenseInfoMessageAsync();
}
