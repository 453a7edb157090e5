/*
 * Positional records holding the fields of API request bodies for schedules, audit logs, user
 * roles, database sessions and AI quick actions.
 */
namespace SQLPlanner.Models;

/// <summary>
/// DashboardId and MinRows are nullable, so either may be absent.
/// </summary>
public record SaveScheduleRequest(int? DashboardId, string Recipients, string Frequency, string DayOfWeek, string AtTime, bool IncludeData, int? MinRows, string EmailSubject);
public record DashboardIdRequest(int DashboardId);
public record IdRequest(int Id);
public record AuditLogRequest(int? Days, string Filter);
public record SetUserRoleRequest(string AppUserId, string Role);
public record SessionsRequest(int ServerId, string DbName);
public record KillSessionRequest(int ServerId, string DbName, string SessionId);
public record AiQuickActionRequest(int ServerId, string DbName, string Kind, string Sql, string ErrorText, string ObjectName);
