#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using SQLPlanner;
    using SQLPlanner.Security;
    using SQLPlanner.Models;
    using SQLPlanner.Services;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Audit/Archive.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Audit_Archive : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SQLPlanner.Models.AuditArchiveViewModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Archive & Retention";
            WriteLiteral("\n");
            DefineSection("Styles", async() => {
                WriteLiteral("\n");
            }
            );
            WriteLiteral(@"
<div class=""container-fluid"" style=""padding:15px;"">
            <h3>Archive &amp; Retention <small>move aged data to a separate archive database</small></h3>
            <hr />
            ");
            Write(Html.AntiForgeryToken());
            WriteLiteral(@"

            <div class=""alert alert-info"">
                Aged, <strong>sealed</strong> rows are moved out of the live table into a separate database
                (e.g. <code>SQLPlannerAuditArchive</code>), keeping their tamper-evidence. The live table stays lean;
                the log viewer can still show archived data via the &ldquo;Include archived data&rdquo; option.
            </div>

            <div class=""panel panel-default"">
                <div class=""panel-heading""><strong>Archive database</strong></div>
                <div class=""panel-body"">
                    <div class=""row align-items-end"">
                        <div class=""col-sm-4""><label>Archive database name</label>
                            <input type=""text"" id=""txtDbName"" class=""form-control input-sm""");
            BeginWriteAttribute("value", " value=\"", 1135, "\"", 1163, 1);
            WriteAttributeValue("", 1143, Model.ArchiveDbName, 1143, 20, false);
            EndWriteAttribute();
            WriteLiteral(" /></div>\n                        <div class=\"col-sm-3\"><label>Retention (days) - keep this long in live</label>\n                            <input type=\"text\" id=\"txtRetention\" class=\"form-control input-sm\"");
            BeginWriteAttribute("value", " value=\"", 1371, "\"", 1399, 1);
            WriteAttributeValue("", 1379, Model.RetentionDays, 1379, 20, false);
            EndWriteAttribute();
            WriteLiteral(@" /></div>
                        <div class=""col-sm-5"">
                            <button type=""button"" id=""btnSetup"" class=""btn btn-primary"">Create / Update Archive</button>
                            <button type=""button"" id=""btnArchiveNow"" class=""btn btn-warning"">Archive Now</button>
                        </div>
                    </div>
                    <div style=""margin-top:10px;""><span id=""lblMsg"" class=""text-info""></span></div>
                </div>
            </div>

            <div class=""panel panel-default"">
                <div class=""panel-heading""><strong>Status</strong></div>
                <div class=""panel-body"" id=""litStats"">
                    <div class=""row"">
                        <div class=""col-sm-3""><h4>");
            Write(Model.Stats.LiveRows.ToString("N0"));
            WriteLiteral("</h4><small>rows in live table</small></div>\n                        <div class=\"col-sm-3\"><h4>");
            Write(Model.Stats.ArchiveRows?.ToString("N0") ?? "0");
            WriteLiteral("</h4><small>rows in archive</small></div>\n                        <div class=\"col-sm-3\"><h4>");
            Write(Model.Stats.ArchiveDbName ?? "(not set up)");
            WriteLiteral("</h4><small>archive database &middot; keeps ");
            Write(Model.Stats.RetentionDays);
            WriteLiteral("d live</small></div>\n                        <div class=\"col-sm-3\"><small>archive span: ");
            Write(Model.Stats.ArchiveOldest?.ToString("yyyy-MM-dd") ?? "-");
            WriteLiteral(" &rarr; ");
            Write(Model.Stats.ArchiveNewest?.ToString("yyyy-MM-dd") ?? "-");
            WriteLiteral("<br/>last run: ");
            Write(Model.Stats.LastArchiveRun?.ToString("yyyy-MM-dd HH:mm") ?? "never");
            WriteLiteral(@"</small></div>
                    </div>
                </div>
            </div>

            <div class=""panel panel-default"">
                <div class=""panel-heading""><strong>Archive history</strong></div>
                <div class=""panel-body table-responsive"">
                    <table class=""table table-condensed table-bordered"">
                        <thead><tr><th>Run</th><th>Rows moved</th><th>Older than</th></tr></thead>
                        <tbody id=""logBody"">
");
                              if (Model.Log.Count == 0)
                            {
            WriteLiteral("                                <tr><td colspan=\"3\"><em>No archive runs yet.</em></td></tr>\n");
                            }
                            else
                            {
                                foreach (var row in Model.Log)
                                {
            WriteLiteral("                                    <tr><td>");
                                       Write(row.RunDate.ToString("yyyy-MM-dd HH:mm"));
            WriteLiteral("</td><td>");
                                       Write(row.RowsMoved.ToString("N0"));
            WriteLiteral("</td><td>");
                                       Write(row.CutoffDate.ToString("yyyy-MM-dd HH:mm"));
            WriteLiteral("</td></tr>\n");
                                }
                            }
            WriteLiteral(@"                        </tbody>
                    </table>
                </div>
            </div>
</div>

");
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script>
        var antiForgeryToken = '");
                Write(Html.AntiForgeryToken());
                WriteLiteral(@"'.match(/value=""([^""]*)""/)?.[1] || '';

        function postForm(url, data) {
            var form = new URLSearchParams();
            Object.keys(data || {}).forEach(function (k) { form.set(k, data[k] == null ? '' : data[k]); });
            form.set('__RequestVerificationToken', antiForgeryToken);
            return fetch(url, { method: 'POST', headers: { 'Content-Type': 'application/x-www-form-urlencoded' }, body: form.toString() })
                .then(function (r) { return r.json(); });
        }

        function esc(s) { return $(""<div>"").text(s == null ? """" : s).html(); }

        function renderStats(stats) {
            $('#litStats').html(
                '<div class=""row"">' +
                '<div class=""col-sm-3""><h4>' + (stats.liveRows || 0).toLocaleString() + '</h4><small>rows in live table</small></div>' +
                '<div class=""col-sm-3""><h4>' + (stats.archiveRows || 0).toLocaleString() + '</h4><small>rows in archive</small></div>' +
                '<div class=""col-sm-3""><h4>' + esc");
                WriteLiteral(@"(stats.archiveDbName || '(not set up)') + '</h4><small>archive database &middot; keeps ' + esc(stats.retentionDays) + 'd live</small></div>' +
                '<div class=""col-sm-3""><small>archive span: ' + (stats.archiveOldest ? new Date(stats.archiveOldest).toISOString().slice(0, 10) : '-') + ' → ' + (stats.archiveNewest ? new Date(stats.archiveNewest).toISOString().slice(0, 10) : '-') +
                '<br/>last run: ' + (stats.lastArchiveRun ? new Date(stats.lastArchiveRun).toLocaleString() : 'never') + '</small></div>' +
                '</div>');
        }

        function renderLog(log) {
            if (!log || log.length === 0) { $('#logBody').html('<tr><td colspan=""3""><em>No archive runs yet.</em></td></tr>'); return; }
            var html = '';
            log.forEach(function (l) {
                html += '<tr><td>' + new Date(l.runDate).toLocaleString() + '</td><td>' + l.rowsMoved.toLocaleString() + '</td><td>' + new Date(l.cutoffDate).toLocaleString() + '</td></tr>';
            });
            $('#logBody').html(html);
        }

        $('#btnSetup').on('click', function () {
            postForm('");
                 Write(Url.Action("ArchiveSetup", "Audit"));
                WriteLiteral("\', { archiveDbName: $(\'#txtDbName\').val(), retentionDays: $(\'#txtRetention\').val() }).then(function (res) {\n                $(\'#lblMsg\').text(res.message || (res.success ? \'\' : \'Error.\'));\n                if (res.success) renderStats(res.stats);\n            });\n        });\n\n        $(\'#btnArchiveNow\').on(\'click\', function () {\n            if (!confirm(\'Move all rows older than the retention window into the archive now?\')) return;\n            postForm(\'");
                 Write(Url.Action("ArchiveNow", "Audit"));
                WriteLiteral(@"', {}).then(function (res) {
                $('#lblMsg').text(res.message || (res.success ? '' : 'Error.'));
                if (res.success) { renderStats(res.stats); renderLog(res.log); }
            });
        });
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<SQLPlanner.Models.AuditArchiveViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
