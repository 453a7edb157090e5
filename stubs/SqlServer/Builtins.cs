// Stand-in for SQL Server: system procedures the product calls that the stand-in answers itself.
using System.Net.Mail;

namespace SqlServerStandIn;

public static class Builtins
{
    /// <summary>Where Database Mail sends: every profile uses this one SMTP account.</summary>
    public static Settings Settings { get; set; } = new();

    /// <summary>True when name is a system procedure the stand-in runs; args are by parameter name.</summary>
    public static bool TryRun(string name, Func<Dictionary<string, object>> args)
    {
        switch (name.ToLowerInvariant())
        {
            case "sp_send_dbmail": SendDbMail(args()); return true;
            default: return false;
        }
    }

    /// <summary>msdb.dbo.sp_send_dbmail: the message goes to the configured SMTP server at once.</summary>
    private static void SendDbMail(Dictionary<string, object> a)
    {
        string Arg(string n) => a.TryGetValue(n, out var v) ? Convert.ToString(v) : null;
        var recipients = Arg("@recipients");
        if (string.IsNullOrWhiteSpace(recipients)) throw new TsqlException(14624, "At least one of the following parameters must be specified. \"@recipients, @copy_recipients, @blind_copy_recipients\".");
        using var message = new MailMessage { From = new MailAddress(Settings.MailFrom), Subject = Arg("@subject") ?? "SQL Server Message", Body = Arg("@body") ?? "" };
        message.IsBodyHtml = string.Equals(Arg("@body_format"), "HTML", StringComparison.OrdinalIgnoreCase);
        foreach (var r in recipients.Split(';', ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) message.To.Add(r);
        foreach (var r in (Arg("@copy_recipients") ?? "").Split(';', ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) message.CC.Add(r);
        foreach (var f in (Arg("@file_attachments") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Path.IsPathRooted(f) || !File.Exists(f)) throw new TsqlException(22051, $"Attachment file {f} is invalid.");
            message.Attachments.Add(new Attachment(f));
        }
        using var smtp = new SmtpClient(Settings.MailHost, Settings.MailPort);
        try { smtp.Send(message); }
        catch (SmtpException e) { throw new TsqlException(14661, "Database Mail could not send the message: " + e.Message); }
    }
}
