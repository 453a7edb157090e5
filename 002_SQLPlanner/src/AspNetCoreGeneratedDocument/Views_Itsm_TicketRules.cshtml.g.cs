#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using global::Microsoft.AspNetCore.Mvc;
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Itsm/TicketRules.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Itsm_TicketRules : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SQLPlanner.Models.ItsmAlertRulesViewModel>
    {
        #line hidden
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 1 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
  
    ViewData["Title"] = "SQL Planner · ITSM Ticket Rules";

#line default
#line hidden
#nullable disable

            WriteLiteral("\n");
            DefineSection("Styles", async() => {
                WriteLiteral(@"
    <style>

        .hero-strip { background: #1e293b; color: #fff; border-radius: 10px; padding: 18px 22px; margin: 5px; }
        .hero-strip h3 { margin: 0 0 4px; color: #fff; }
        .hero-strip p { margin: 0; color: rgba(255,255,255,.85); font-size: 13px; }
        .itsm-card { margin: 0 12px 20px; background: #fff; border: 1px solid #dbe6ef; border-radius: 10px; overflow: hidden; }
        .itsm-card .card-body { padding: 18px; overflow-x: auto; }

        /* Android-style toggle switch -- same convention as WindowsServer/EditAlert.cshtml's
           per-condition switches, and the reference's own .switch/.slider markup. */
        .switch { position: relative; display: inline-block; width: 46px; height: 24px; vertical-align: middle; }
        .switch input { opacity: 0; width: 0; height: 0; }
        .slider { position: absolute; cursor: pointer; top:0; left:0; right:0; bottom:0; background-color:#ccc; transition:.2s; border-radius:34px; }
        .slider:before { position:absolute; content:""""; he");
                WriteLiteral(@"ight:18px; width:18px; left:4px; bottom:4px; background:#fff; transition:.2s; border-radius:50%; }
        .switch input:checked + .slider { background-color:#2196F3; }
        .switch input:checked + .slider:before { transform: translateX(22px); }
        .switch.disabled-switch { opacity: .5; cursor: not-allowed; pointer-events: none; }
    </style>
");
            }
            );
            WriteLiteral(@"
        <div class=""hero-strip"">
            <h3><span class=""bi bi-wrench-adjustable""></span> Configuring Ticket Creation Rules by Alert Category (Enable/Disable)</h3>
            <p>Use the <strong>Is Required</strong> toggle to enable (include) or disable (exclude) alert categories for ITSM ticket creation.</p>
        </div>

");
#nullable restore
#line 32 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
         if (!Model.IsAdmin)
        {

#line default
#line hidden
#nullable disable

            WriteLiteral(@"            <div class=""alert alert-warning"" style=""margin:0 12px;"">
                <strong>Read-Only Access:</strong> You do not have permission to perform this action.
            </div>
");
#nullable restore
#line 37 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
        }

#line default
#line hidden
#nullable disable

            WriteLiteral(@"
        <div id=""alertBanner"" style=""margin:0 12px 12px;""></div>

        <div class=""itsm-card"">
            <div class=""card-body"">
                <table id=""tblRules"" class=""table table-striped table-bordered table-condensed"">
                    <thead>
                        <tr style=""background-color:#1e293b;color:#fff;"">
                            <th style=""width:100px;"">Is Required</th>
                            <th>Source SQL / Win</th>
                            <th>Alert Category</th>
                            <th>Description</th>
                        </tr>
                    </thead>
                    <tbody>
");
#nullable restore
#line 53 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                         foreach (var r in Model.Rows)
                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <tr data-id=\"");
#nullable restore
#line 55 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                                    Write(r.Id);

#line default
#line hidden
#nullable disable

            WriteLiteral("\">\n                                <td>\n                                    <label");
            BeginWriteAttribute("class", " class=\"", 2937, "\"", 2993, 2);
            WriteAttributeValue("", 2945, "switch", 2945, 6, true);
#nullable restore
#line 57 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
WriteAttributeValue("", 2951, Model.IsAdmin ? "" : " disabled-switch", 2951, 42, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Toggle Required Status\">\n                                        <input type=\"checkbox\" class=\"chk-is-required\"");
            BeginWriteAttribute("checked", " checked=\"", 3113, "\"", 3157, 1);
#nullable restore
#line 58 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
WriteAttributeValue("", 3123, r.IsRequired ? "checked" : null, 3123, 34, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 58 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                                                                                                         Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable

            WriteLiteral(" />\n                                        <span class=\"slider round\"></span>\n                                    </label>\n                                </td>\n                                <td>");
#nullable restore
#line 62 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                               Write(r.SourceSqlWin);

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                <td>");
#nullable restore
#line 63 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                               Write(r.AlertCategoryName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                                <td>");
#nullable restore
#line 64 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                               Write(r.Description);

#line default
#line hidden
#nullable disable

            WriteLiteral("</td>\n                            </tr>\n");
#nullable restore
#line 66 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                        }

#line default
#line hidden
#nullable disable

#nullable restore
#line 67 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                         if (Model.Rows.Count == 0)
                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <tr><td colspan=\"4\" class=\"text-muted text-center\">No alert categories found.</td></tr>\n");
#nullable restore
#line 70 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    </tbody>\n                </table>\n\n                <div style=\"margin-top:15px;\">\n                    <button type=\"button\" id=\"btnSave\" class=\"btn btn-primary\" ");
#nullable restore
#line 75 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                                                                                        Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable

            BeginWriteAttribute("title", " title=\"", 4024, "\"", 4126, 1);
#nullable restore
#line 75 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
WriteAttributeValue("", 4032, Model.IsAdmin ? "" : "Read-Only Access: You do not have permission to perform this action.", 4032, 94, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n                        <span class=\"bi bi-floppy-fill\"></span> Save Changes\n                    </button>\n                </div>\n");
            WriteLiteral("        </div>\n    </div>\n\n");
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script>
        var antiForgeryToken = '");
#nullable restore
#line 84 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                           Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable

                WriteLiteral(@"'.match(/value=""([^""]*)""/)?.[1] || '';

        function esc(s) { var d = document.createElement('div'); d.textContent = (s === null || s === undefined) ? '' : String(s); return d.innerHTML; }

        function showBanner(kind, message) {
            var cls = kind === 'error' ? 'alert-danger' : 'alert-success';
            $('#alertBanner').html('<div class=""alert ' + cls + '"">' + esc(message) + '</div>');
        }

        $('#btnSave').on('click', function () {
            var updates = [];
            $('#tblRules tbody tr[data-id]').each(function () {
                updates.push({
                    Id: parseInt($(this).data('id'), 10),
                    IsRequired: $(this).find('.chk-is-required').is(':checked')
                });
            });

            $.ajax({
                url: '");
#nullable restore
#line 107 "C:\Способы подключения к AD\SQLPlanner\Views\Itsm\TicketRules.cshtml"
                 Write(Url.Action("SaveAlertRules", "Itsm"));

#line default
#line hidden
#nullable disable

                WriteLiteral(@"',
                type: 'POST',
                contentType: 'application/json',
                headers: { 'RequestVerificationToken': antiForgeryToken },
                data: JSON.stringify(updates)
            })
                .done(function (res) { showBanner(res.success ? 'info' : 'error', res.message); })
                .fail(function (xhr) { showBanner('error', xhr.responseJSON?.error || xhr.statusText); });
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<SQLPlanner.Models.ItsmAlertRulesViewModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
