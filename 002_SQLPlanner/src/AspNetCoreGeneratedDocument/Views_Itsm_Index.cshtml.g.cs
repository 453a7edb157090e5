#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\_ViewImports.cshtml"
using SQLPlanner;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\_ViewImports.cshtml"
using SQLPlanner.Models;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Itsm/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Itsm_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SQLPlanner.Models.ItsmTicketHistoryViewModel>
    #nullable disable
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
  
    ViewData["Title"] = "SQL Planner · ITSM Ticket History";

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
        .itsm-card .card-head { padding: 12px 18px; background: #0f172a; color: #fff; display: flex; justify-content: space-between; align-items: center; }
        .itsm-card .card-body { padding: 18px; overflow-x: auto; }
        .status-open { color: #b06307; font-weight: 600; }
        .status-pending { color: #856404; font-weight: 600; }
        .status-closed { color: #1e7a3d; font-weight: 600; }
        .email-preview { max-width: 380px; white-space: pre-wrap; word-break: break-word; font-size: 12px; }
        .disabled-btn { opacity: .5; cursor: not-allowed; }
        #alertBanner { margin: 0 12px 12px; }
    </style>
");
            }
            );
            WriteLiteral("\n        <div class=\"hero-strip\">\n            <h3><span class=\"bi bi-tags-fill\"></span> ITSM Ticket History</h3>\n            <p>Authorise, create ServiceNow incidents where required, and view existing ticket history.</p>\n        </div>\n\n");
#nullable restore
#line 31 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
         if (!Model.IsAdmin)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"alert alert-warning\" style=\"margin:0 12px;\">\n                <strong>Read-Only Access:</strong> Viewing ITSM ticket data requires an administrator account.\n            </div>\n");
#nullable restore
#line 36 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
            return;
        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        <div id=""alertBanner""></div>

        <div class=""itsm-card"">
            <div class=""card-head"">
                <strong><span class=""bi bi-funnel-fill""></span> Tickets</strong>
                <div>
                    <select id=""ddlStatusFilter"" class=""form-control input-sm"" style=""display:inline-block; width:220px;"">
");
#nullable restore
#line 46 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
                     foreach (var s in Model.StatusOptions)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "ffe31bff9d2a2b558d79e29fdcc3e0caa7ec77e11656ed2e32416bc61fc14d7d6013", async() => {
                Write(s.Text);
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line 48 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
                                  WriteLiteral(s.Value);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
#nullable restore
#line 49 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                    </select>
                    <button id=""btnApplyFilter"" class=""btn btn-primary btn-sm"">Apply</button>
                    <button id=""btnBulkRefresh"" class=""btn btn-default btn-sm""><span class=""bi bi-arrow-clockwise""></span> Bulk Status Refresh</button>
                </div>
            </div>
            <div class=""card-body"">
                <div id=""loadingMsg"" class=""text-center text-muted"" style=""padding:30px;"">
                    <span class=""bi bi-arrow-clockwise bi-spin""></span> Loading tickets...
                </div>
                <table id=""tblTickets"" class=""table table-striped table-condensed"" style=""display:none; width:100%;"">
                    <thead>
                        <tr>
                            <th>Server</th>
                            <th>Alert Category</th>
                            <th>Created</th>
                            <th>Message</th>
                            <th>Status</th>
                            <th>Sys ID / Incident</th>
                            <th>Updated</th>
                 ");
            WriteLiteral(@"           <th>Action</th>
                        </tr>
                    </thead>
                    <tbody></tbody>
                </table>
                <div id=""noData"" class=""text-center text-muted"" style=""display:none; padding:30px;"">No tickets found.</div>
        </div>
    </div>

");
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script>
        var antiForgeryToken = '");
#nullable restore
#line 82 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
                           Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
                WriteLiteral(@"'.match(/value=""([^""]*)""/)?.[1] || '';

        function esc(s) { var d = document.createElement('div'); d.textContent = (s === null || s === undefined) ? '' : String(s); return d.innerHTML; }

        // esc() alone is not attribute-safe (it doesn't encode quote characters); use this for
        // values interpolated into a quoted HTML attribute, e.g. title=""..."".
        function escAttr(s) { return esc(s).replace(/""/g, '&quot;').replace(/'/g, '&#39;'); }

        function statusCss(status) {
            var s = (status || '').toLowerCase();
            if (s.indexOf('closed') >= 0 || s.indexOf('resolved') >= 0 || s.indexOf('completed') >= 0) return 'status-closed';
            if (s.indexOf('pending') >= 0 || s.indexOf('waiting') >= 0) return 'status-pending';
            return 'status-open';
        }

        function showBanner(kind, message) {
            var cls = kind === 'error' ? 'alert-danger' : 'alert-success';
            $('#alertBanner').html('<div class=""alert ' + cls + '"">' + esc(message) + '</div>');
        }

        function loadTickets() {
            $('#loadingMsg').show();
            $('#tblTickets').hide();
            $('#noData').hide();

            $.getJSON('");
#nullable restore
#line 104 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
                  Write(Url.Action("TicketsData", "Itsm"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', { status: $('#ddlStatusFilter').val() || '' })
                .done(function (rows) {
                    $('#loadingMsg').hide();
                    if (!rows || rows.length === 0) { $('#noData').show(); return; }

                    var tbody = '';
                    $.each(rows, function (i, r) {
                        var msgFull = r.emailMsg || '';
                        var msgPreview = msgFull.length > 500 ? msgFull.substring(0, 500) + ' [...]' : msgFull;
                        var createBtn = r.canCreateTicket
                            ? '<button class=""btn btn-xs btn-success"" onclick=""createTicket(' + r.id + ')"">Create Ticket</button>'
                            : '<button class=""btn btn-xs btn-success disabled-btn"" disabled>Create Ticket</button>';
                        tbody += '<tr>' +
                            '<td>' + esc(r.serverName) + '</td>' +
                            '<td>' + esc(r.alertCategoryName) + '</td>' +
                            '<td>' + esc(r.lastTktCreateD");
                WriteLiteral(@"ateTime ? new Date(r.lastTktCreateDateTime).toLocaleString() : '') + '</td>' +
                            '<td class=""email-preview"" title=""' + escAttr(msgFull) + '"">' + esc(msgPreview) + '</td>' +
                            '<td class=""' + statusCss(r.ticketStatus) + '"">' + esc(r.ticketStatus) + '</td>' +
                            '<td>' + esc(r.ticketItsmSysId) + (r.incidentId ? ' / ' + esc(r.incidentId) : '') + '</td>' +
                            '<td>' + esc(r.ticketLastUpdatedOn ? new Date(r.ticketLastUpdatedOn).toLocaleString() : '') + '</td>' +
                            '<td>' + createBtn + ' <button class=""btn btn-xs btn-danger"" onclick=""deleteTicket(' + r.id + ')"">Delete</button></td>' +
                            '</tr>';
                    });
                    $('#tblTickets tbody').html(tbody);
                    $('#tblTickets').show();
                })
                .fail(function (xhr) {
                    $('#loadingMsg').hide();
                    $('#noData').show().text('Er");
                WriteLiteral("ror loading tickets: ' + (xhr.responseJSON?.error || xhr.statusText));\n                });\n        }\n\n        function createTicket(id) {\n            $.post('");
#nullable restore
#line 131 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
               Write(Url.Action("CreateTicket", "Itsm"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', { id: id, __RequestVerificationToken: antiForgeryToken })
                .done(function (res) {
                    showBanner(res.success ? 'info' : 'error', res.message);
                    loadTickets();
                })
                .fail(function (xhr) { showBanner('error', xhr.responseJSON?.error || xhr.statusText); });
        }

        function deleteTicket(id) {
            if (!confirm('Delete this ticket history row?')) return;
            $.post('");
#nullable restore
#line 140 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
               Write(Url.Action("DeleteTicket", "Itsm"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', { id: id, __RequestVerificationToken: antiForgeryToken })
                .done(function (res) {
                    showBanner(res.success ? 'info' : 'error', res.message);
                    loadTickets();
                })
                .fail(function (xhr) { showBanner('error', xhr.responseJSON?.error || xhr.statusText); });
        }

        $('#btnApplyFilter').on('click', loadTickets);
        $('#btnBulkRefresh').on('click', function () {
            showBanner('info', 'Refreshing ticket statuses from ServiceNow...');
            $.post('");
#nullable restore
#line 150 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\Index.cshtml"
               Write(Url.Action("BulkRefresh", "Itsm"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', { __RequestVerificationToken: antiForgeryToken })
                .done(function (res) {
                    showBanner(res.success ? 'info' : 'error', res.message);
                    loadTickets();
                })
                .fail(function (xhr) { showBanner('error', xhr.responseJSON?.error || xhr.statusText); });
        });

        $(function () { loadTickets(); });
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ItsmTicketHistoryViewModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
