namespace SQLPlanner.Models;

// ── Account ─────────────────────────────────────────────────────────────────

public class LoginViewModel
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Set by the controller after a failed sign-in; never posted, so it is nullable.</summary>
    public string? ErrorMessage { get; set; }
}

// ── License entry ───────────────────────────────────────────────────────────

public class LicenseEntryViewModel
{
    public string CurrentCpuId { get; set; } = "";
    public string CurrentOsId { get; set; } = "";
    public LicenseConfig? License { get; set; }
    public bool HasLicense { get; set; }
    public string? Message { get; set; }
    public bool MessageIsError { get; set; }
    public List<string> DbServerUsage { get; set; } = new();
    public List<string> WinServerUsage { get; set; } = new();
    public List<DbManagerUsageRow> DbManagerUsage { get; set; } = new();
}

public class DbManagerUsageRow
{
    public string AppUserId { get; set; } = "";
    public string UserName { get; set; } = "";
}

// ── Email settings ──────────────────────────────────────────────────────────

public class EmailSettingsDto
{
    /// <summary>DEFAULT, PUBLIC or DBMAIL.</summary>
    public string Mode { get; set; } = "DEFAULT";
    public string Smtp { get; set; } = "";
    public string Port { get; set; } = "";
    public string UserId { get; set; } = "";
    public bool SslRequired { get; set; }
    public string ElasticMailApi { get; set; } = "";
}

public class SaveEmailSettingsRequest
{
    public string Mode { get; set; } = "";
    public string Smtp { get; set; } = "";
    public string Port { get; set; } = "";
    public string UserId { get; set; } = "";
    /// <summary>Blank keeps the stored password, except in DEFAULT mode, which clears it.</summary>

    public string? Password { get; set; }
    public bool SslRequired { get; set; }
    public string? ElasticMailApi { get; set; }
    /// <summary>DB Mail only: a test mail goes to this address when set.</summary>
    public string? SendTestEmailTo { get; set; }
}

public class EmailEscalationDto
{
    public string FirstLevelEmails { get; set; } = "";
    public string SecondLevelEmails { get; set; } = "";
}

/// <summary>Each field is a ';'-separated address list.</summary>
public class SaveEmailEscalationRequest
{
    public string? FirstLevelEmails { get; set; }
    public string? SecondLevelEmails { get; set; }
}

// ── AI settings ─────────────────────────────────────────────────────────────

/// <summary>The stored API key is never returned, only whether one is set.</summary>
public class AiSettingsDto
{
    public string Provider { get; set; } = "";
    public string ApiUrl { get; set; } = "";
    public string OllamaApiUrl { get; set; } = "";
    public string Model { get; set; } = "";
    public string MaxTokens { get; set; } = "";
    public string SystemPrompt { get; set; } = "";
    public bool HasApiKey { get; set; }
    public bool AgreeTerms { get; set; }
}

public class SaveAiSettingsRequest
{
    public string Provider { get; set; } = "";
    public string ApiUrl { get; set; } = "";
    public string? OllamaApiUrl { get; set; }
    /// <summary>Blank keeps the stored key.</summary>
    public string? ApiKey { get; set; }
    public string Model { get; set; } = "";
    public string MaxTokens { get; set; } = "";
    public string? SystemPrompt { get; set; }
    public bool AgreeTerms { get; set; }
}

// ── Application settings ────────────────────────────────────────────────────

public class AppConfigDto
{
    public string ScriptPath { get; set; } = "";
    public bool EnableXpCmdShell { get; set; }
    public string AoSecondaryLagSeconds { get; set; } = "";
}

public class SaveAppConfigRequest
{
    public string? ScriptPath { get; set; }
    public bool EnableXpCmdShell { get; set; }
    public string? AoSecondaryLagSeconds { get; set; }
}

// ── Users ───────────────────────────────────────────────────────────────────

public class UserListItemDto
{
    public string UserID { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsAdmin { get; set; }
    /// <summary>yyyy-MM-dd HH:mm, or "" when unknown.</summary>
    public string CreatedDate { get; set; } = "";
}

public class ServerAccessItemDto
{
    public string ServerAddress { get; set; } = "";
    public string JobID { get; set; } = "";
    public bool Selected { get; set; }
}

/// <summary>UserId is the user name of the new user.</summary>
public class CreateUserRequest
{
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Email { get; set; }
    public bool IsAdmin { get; set; }
    public List<string> ServerJobIds { get; set; } = new();
}

/// <summary>UserId is the user name.</summary>
public class SetUserServerAccessRequest
{
    public string UserId { get; set; } = "";
    public List<string> ServerJobIds { get; set; } = new();
}

// ── Monitoring stop / resume ────────────────────────────────────────────────

public class MonitoringStatusRowDto
{
    public string JobID { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    /// <summary>Text, e.g. "Monitoring" or "Not Monitoring".</summary>
    public string IsMonitoring { get; set; } = "";
    public string ScheduleName { get; set; } = "";
}

public class UpdateMonitoringStatusRequest
{
    public List<string> JobIds { get; set; } = new();
    /// <summary>"AUDIT" for audit jobs; anything else means alert jobs.</summary>
    public string Kind { get; set; } = "";
    /// <summary>"stop" stops; anything else resumes.</summary>
    public string Action { get; set; } = "";
}

// ── Extended events ─────────────────────────────────────────────────────────

public class ExtendedEventStatusDto
{
    public bool IsManagedDb { get; set; }
    public List<string> AzureDatabases { get; set; } = new();
    public string DeadlockStatus { get; set; } = "";
    public string LongQueryStatus { get; set; } = "";
}

public class ExtendedEventActionRequest
{
    public string JobId { get; set; } = "";
    /// <summary>"deadlock"; anything else means the long-query session.</summary>
    public string Target { get; set; } = "";
    /// <summary>stop, start or recreate.</summary>
    public string Action { get; set; } = "";
    public string? AzureDatabase { get; set; }
    public int LongRunningQuerySeconds { get; set; }
}

// ── Satellite server ────────────────────────────────────────────────────────

public class SatelliteSettingsDto
{
    public string ServerName { get; set; } = "";
    public string DbName { get; set; } = "";
}

public class AddSatelliteServerRequest
{
    public string ServerName { get; set; } = "";
    public string DbName { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public string? LocalSiteName { get; set; }
    public string? SyncErrorEmail { get; set; }
    public int FrequencyMinutes { get; set; }
}
