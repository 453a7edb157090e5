#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/SqlLoginSetup/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_SqlLoginSetup_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SQLPlanner.Models.SqlLoginSetupFormModel>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "SQL Server Login & Permission Helper";
            ViewData["PageTitle"] = "Create SQL Server Monitoring Login & Permission Helper";
            ViewData["PageSubtitle"] = "Connect to a SQL Server, generate a Windows login with required monitoring permissions, optionally add backup and audit privileges, then execute the script.";
            WriteLiteral("\n");
            DefineSection("Styles", async() => {
                WriteLiteral("\n    <style>\n        .sls-script { font-family: Consolas, \"Courier New\", monospace; font-size: 12px; min-height: 260px; white-space: pre; }\n    </style>\n");
            }
            );
            WriteLiteral("\n");
            Write(await Html.PartialAsync("_Header"));
            WriteLiteral(@"

<div id=""slsStatus""></div>

<div class=""panel panel-default"">
    <div class=""panel-heading""><strong>1. SQL Server Connection</strong></div>
    <div class=""panel-body"">
        <p class=""help-block"">Provide a SQL authentication account with enough rights to create logins and grant permissions.</p>
        <div class=""row"">
            <div class=""col-sm-4""><label>Server Name</label><input type=""text"" id=""txtServerName"" class=""form-control"" placeholder=""SERVERNAME or SERVER\INSTANCE"" /></div>
            <div class=""col-sm-4""><label>SQL User Id (Admin / Sys Admin)</label><input type=""text"" id=""txtUserId"" class=""form-control"" placeholder=""sa / adminUser"" /></div>
            <div class=""col-sm-4""><label>Password</label><input type=""password"" id=""txtPassword"" autocomplete=""new-password"" class=""form-control"" /></div>
        </div>
        <p class=""help-block"" style=""margin-top:10px;"">Connection uses SQL authentication and runs the script against the <strong>master</strong> database first.</p>
    </div>
</div>

<div class=""panel panel-default"">
    <div class=""panel-heading""><strong>2. Windows Login &amp; Permissions</strong></div>
    <div class=""panel-body"">
        <div class=""row"">
            <div class=""col-sm-6""><label>Create New Login / Existing Windows User</label><input type=""text"" id=""txtWindowsUser"" class=""form-control"" placeholder=""DOMAIN\User"" /></div>
        </div>

        <h5>Core Permissions (always applied)</h5>
        <div class=""checkbox disabled""><label><input type=""checkbox"" checked disabled /> Create Login if it does not exist</label></div>
        <div class=""checkbox disabled""><label><input type=""checkbox"" checked disabled /> Create Extended Event (Track expensive query, deadlock, blocks, waits)</label></div>
        <div class=""checkbox disabled""><label><input type=""checkbox"" checked disabled /> Read server state and read databases state</label></div>
        <div class=""checkbox disabled""><label><input type=""checkbox"" checked disabled /> Read agent job status</label></div>
        <div class=""checkbox disabled""><label><input type=""checkbox"" checked disabled /> Read SQL Server log</label></div>
        <div class=""checkbox disabled""><label><input type=""checkbox"" checked disabled /> Read all backup history</label></div>
        <div class=""checkbox disabled""><label><input type=""checkbox"" checked disabled /> Read server configuration</label></div>

        <hr />

        <h5>Optional Permissions</h5>
        <div class=""checkbox""><label><input type=""checkbox"" id=""chkBackupPermission"" /> Perform SQL Server Backup
            <span class=""help-block"" style=""display:inline;"">(adds <code>ALTER ROLE [db_backupoperator] ADD MEMBER [User];</code>)</span></label></div>
        <div class=""checkbox""><label><input type=""checkbox"" id=""chkAuditPermission"" /> Perform SQL Server Audit (higher privilege)
            <span class=""help-block"" style=""display:inline;"">(adds <code>GRANT CONTROL SERVER TO [User];</code>)</span></label></div>

        <div style=""margin-top:12px;"">
            <button type=""button"" class=""btn btn-primary"" id=""btnGenerateScript"">Generate Script</button>
            <button type=""button"" class=""btn btn-default"" id=""btnClearScript"">Clear Script</button>
        </div>
    </div>
</div>

<div class=""panel panel-default"">
    <div class=""panel-heading""><strong>3. Review &amp; Execute Script</strong></div>
    <div class=""panel-body"">
        <textarea id=""txtScript"" class=""form-control sls-script"" rows=""18""></textarea>

        <p class=""help-block"" style=""margin-top:10px;"">Note: When using Windows Authentication (with limited permissions instead of SysAdmin), use this Windows domain login for all SQL Planner scheduled tasks and the SQL Planner App Pool.</p>
        <p class=""help-block"">Note: For Non-SysAdmin users: Please create the folder 'C:\SQLPlanner_dir_Deadlock_detect\' on each Windows based SQL Server. This path must exist to save Expensive Query, Deadlock, and Blocking Extended Event data.</p>

        <button type=""button"" class=""btn btn-primary"" id=""btnExecuteScript"" data-admin-only>Execute Script on SQL Server</button>
    </div>
</div>

");
            DefineSection("Scripts", async() => {
                WriteLiteral("\n    <script>\n        var antiForgeryToken = \'");
                Write(Html.AntiForgeryToken());
                WriteLiteral("\'.match(/value=\"([^\"]*)\"/)?.[1] || \'\';\n        function esc(s) { return $(\"<div>\").text(s == null ? \"\" : s).html(); }\n        function postForm(url, data) {\n            var form = new URLSearchParams();\n            Object.keys(data || {}).forEach(function (k) { var v = data[k]; form.set(k, v == null ? \'\' : v); });\n            form.set(\'__RequestVerificationToken\', antiForgeryToken);\n            return fetch(url, { method: \'POST\', headers: { \'Content-Type\': \'application/x-www-form-urlencoded\' }, body: form.toString() }).then(function (r) { return r.json(); });\n        }\n\n        $(\'#btnGenerateScript\').on(\'click\', function () {\n            postForm(\'");
                Write(Url.Action("GenerateScript", "SqlLoginSetup"));
                WriteLiteral("\', { WindowsUser: $(\'#txtWindowsUser\').val() }).then(function (res) {\n                if (!res.success) { alert(res.message); return; }\n                $(\'#txtScript\').val(res.script);\n                alert(res.message);\n            });\n        });\n\n        $(\'#btnClearScript\').on(\'click\', function () { $(\'#txtScript\').val(\'\'); $(\'#slsStatus\').empty(); });\n\n        $(\'#btnExecuteScript\').on(\'click\', function () {\n            if (!confirm(\'This will run the script against \"\' + $(\'#txtServerName\').val() + \'\" now. Continue?\')) return;\n            $(\'#btnExecuteScript\').prop(\'disabled\', true).text(\'Executing...\');\n            postForm(\'");
                Write(Url.Action("ExecuteScript", "SqlLoginSetup"));
                WriteLiteral("\', {\n                ServerName: $(\'#txtServerName\').val(), UserId: $(\'#txtUserId\').val(), Password: $(\'#txtPassword\').val(),\n                Script: $(\'#txtScript\').val(), BackupPermission: $(\'#chkBackupPermission\').is(\':checked\'), AuditPermission: $(\'#chkAuditPermission\').is(\':checked\')\n            }).then(function (res) {\n                $(\'#btnExecuteScript\').prop(\'disabled\', false).text(\'Execute Script on SQL Server\');\n                var cls = res.success ? \'alert-success\' : \'alert-danger\';\n                $(\'#slsStatus\').html(\'<div class=\"alert \' + cls + \'\">\' + esc(res.message) + \'</div>\');\n                alert(res.message);\n            });\n        });\n    </script>\n");
            }
            );
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<SQLPlanner.Models.SqlLoginSetupFormModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
