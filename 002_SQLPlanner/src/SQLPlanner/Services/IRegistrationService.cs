/*
 * Declares one asynchronous registration call that returns a success flag together with a message.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

public interface IRegistrationService
{
    Task<(bool Success, string Message)> RegisterAsync(RegistrationFormModel model);
}
