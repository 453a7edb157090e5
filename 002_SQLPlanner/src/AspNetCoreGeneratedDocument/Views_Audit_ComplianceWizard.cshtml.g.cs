#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Audit/ComplianceWizard.cshtml")]
    internal sealed class Views_Audit_ComplianceWizard : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SQLPlanner.Models.AuditComplianceWizardViewModel>
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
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
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,2)-(7,3) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
  
    ViewData["Title"] = "Compliance Wizard";

#line default
#line hidden
#nullable disable
            WriteLiteral("\n");
            DefineSection("Styles", async() => {
                WriteLiteral("\n");
            }
            );
            WriteLiteral("\n<div class=\"container-fluid\" style=\"padding:15px;\">\n            <h3>Compliance Wizard <small>classify sensitive tables by regulation</small></h3>\n            <hr />\n            ");
            Write(Html.AntiForgeryToken());
            WriteLiteral(@"
            <div class=""alert alert-info"">
                Pick a regulation, <strong>Scan &amp; Suggest</strong> finds captured tables whose names match that
                regulation's sensitive-data patterns, and <strong>Apply Selected</strong> maps them into the compliance
                scope that drives the dashboard's Regulatory Compliance panel. You can also add mappings by hand.
            </div>

            <div class=""panel panel-default"">
                <div class=""panel-heading""><strong>1. Scan &amp; suggest</strong></div>
                <div class=""panel-body"">
                    <div class=""row align-items-end"">
                        <div class=""col-sm-4""><label>Regulation</label>
                            <select id=""ddlRegScan"" class=""form-control input-sm"">
");
#nullable restore
#line (30,40)-(30,69) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
 foreach (string r in Model.Regulations)
{

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "7364f4e28ea3ac4e33c4d443bce9fe1c3ac3255afca6ea4744cfbc26cf8ee6215004", async() => {
#nullable restore
#line (31,48)-(31,49) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(r);

#line default
#line hidden
#nullable disable
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (31,42)-(31,42) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
WriteLiteral(r);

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
            WriteLiteral(" ");
#nullable restore
#line (32,18)-(32,31) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </select></div>\n                        <div class=\"col-sm-4\">\n                            <button type=\"button\" id=\"btnScan\" class=\"btn btn-primary\">Scan &amp; Suggest</button>\n                            <span id=\"lblScan\" class=\"text-info\" style=\"margin-left:8px;\"></span></div>\n                    </div>\n                    <div class=\"table-responsive\" style=\"margin-top:10px;\">\n                        <table class=\"table table-condensed table-bordered\">\n                            <thead><tr><th>Apply</th><th>Database</th><th>Schema</th><th>Table</th><th>Matched pattern</th></tr></thead>\n                            <tbody id=\"suggestBody\"><tr><td colspan=\"5\"><em>Run a scan to see suggestions.</em></td></tr></tbody>\n                        </table>\n                    </div>\n                    <button type=\"button\" id=\"btnApplySelected\" class=\"btn btn-success\" style=\"display:none;\">Apply Selected</button>\n                </div>\n            </div>\n\n            <div class=\"panel ");
            WriteLiteral(@"panel-default"">
                <div class=""panel-heading""><strong>2. Add a mapping by hand</strong></div>
                <div class=""panel-body"">
                    <div class=""row align-items-end"">
                        <div class=""col-sm-2""><label>Regulation</label>
                            <select id=""ddlRegManual"" class=""form-control input-sm"">
");
#nullable restore
#line (61,40)-(61,69) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
 foreach (string r in Model.Regulations)
{

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "7364f4e28ea3ac4e33c4d443bce9fe1c3ac3255afca6ea4744cfbc26cf8ee6218661", async() => {
#nullable restore
#line (62,48)-(62,49) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(r);

#line default
#line hidden
#nullable disable
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line (62,42)-(62,42) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
WriteLiteral(r);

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
            WriteLiteral(" ");
#nullable restore
#line (63,18)-(63,31) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                            </select></div>
                        <div class=""col-sm-3""><label>Database</label><input type=""text"" id=""txtDb"" class=""form-control input-sm"" /></div>
                        <div class=""col-sm-2""><label>Schema</label><input type=""text"" id=""txtSchema"" class=""form-control input-sm"" placeholder=""dbo"" /></div>
                        <div class=""col-sm-3""><label>Table (or * = all)</label><input type=""text"" id=""txtTable"" class=""form-control input-sm"" /></div>
                        <div class=""col-sm-2""><button type=""button"" id=""btnAddManual"" class=""btn btn-default"">Add</button></div>
                    </div>
                    <div class=""row"" style=""margin-top:8px;""><div class=""col-sm-8""><label>Notes</label><input type=""text"" id=""txtNotes"" class=""form-control input-sm"" /></div></div>
                </div>
            </div>

            <div class=""panel panel-default"">
                <div class=""panel-heading""><strong>Current compliance scope</strong></div>
                ");
            WriteLiteral("<div class=\"panel-body table-responsive\">\n                    <table class=\"table table-condensed table-bordered\">\n                        <thead><tr><th>Regulation</th><th>Database</th><th>Schema</th><th>Table</th><th>Notes</th><th></th></tr></thead>\n                        <tbody id=\"scopeBody\">\n");
#nullable restore
#line (77,26)-(94,26) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
                            if (Model.Scope.Count == 0)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr><td colspan=\"6\"><em>No scope mappings yet.</em></td></tr>\n");
#nullable restore
#line (79,32)-(89,32) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
                            }
                            else
                            {
                                foreach (SQLPlanner.Models.AuditComplianceScopeRow s in Model.Scope)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <tr>\n                                        <td>");
#nullable restore
#line (83,44)-(83,61) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(s.Regulation);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td>");
#nullable restore
#line (83,67)-(83,87) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(s.DatabaseName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td>");
#nullable restore
#line (83,93)-(83,111) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(s.SchemaName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td>");
#nullable restore
#line (83,117)-(83,134) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(s.TableName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td>");
#nullable restore
#line (83,140)-(83,153) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(s.Notes);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\n                                        <td><button type=\"button\" class=\"btn btn-xs btn-danger js-delete-scope\" data-id=\"");
#nullable restore
#line (84,123)-(84,134) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
Write(s.ScopeID);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">Remove</button></td>\n                                    </tr>\n");
#nullable restore
#line (86,40)-(87,40) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
                                }
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </tbody>\n                    </table>\n                </div>\n            </div>\n</div>\n\n");
            DefineSection("Scripts", async() => {
                WriteLiteral("\n    <script>\n        var antiForgeryToken = \'");
                Write(Html.AntiForgeryToken());
                WriteLiteral("\'.match(/value=\"([^\"]*)\"/)?.[1] || \'\';\n        var lastSuggestions = [];\n\n        function esc(s) { return $(\"<div>\").text(s == null ? \"\" : s).html(); }\n\n        function postForm(url, data) {\n            var form = new URLSearchParams();\n            Object.keys(data || {}).forEach(function (k) { form.set(k, data[k] == null ? \'\' : data[k]); });\n            form.set(\'__RequestVerificationToken\', antiForgeryToken);\n            return fetch(url, { method: \'POST\', headers: { \'Content-Type\': \'application/x-www-form-urlencoded\' }, body: form.toString() })\n                .then(function (r) { return r.json(); });\n        }\n\n        function renderScope(scope) {\n            if (!scope || scope.length === 0) { $(\'#scopeBody\').html(\'<tr><td colspan=\"6\"><em>No scope mappings yet.</em></td></tr>\'); return; }\n            var html = \'\';\n            scope.forEach(function (s) {\n                html += \'<tr><td>\' + esc(s.regulation) + \'</td><td>\' + esc(s.databaseName) + \'</td><td>\' + esc(s.schemaName) + \'</td><td>\' + esc(s.t");
                WriteLiteral(@"ableName) + '</td><td>' + esc(s.notes) + '</td>' +
                    '<td><button type=""button"" class=""btn btn-xs btn-danger js-delete-scope"" data-id=""' + s.scopeID + '"">Remove</button></td></tr>';
            });
            $('#scopeBody').html(html);
        }

        $('#btnScan').on('click', function () {
            postForm('");
#nullable restore
#line (279,23)-(279,73) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
              Write(Url.Action("ScanSuggest", "Audit"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', { regulation: $('#ddlRegScan').val() }).then(function (res) {
                if (!res.success) { $('#lblScan').text(res.message || 'Error.'); return; }
                lastSuggestions = res.suggestions || [];
                if (lastSuggestions.length === 0) {
                    $('#suggestBody').html('<tr><td colspan=""5""><em>Run a scan to see suggestions.</em></td></tr>');
                    $('#btnApplySelected').hide();
                } else {
                    var html = '';
                    lastSuggestions.forEach(function (s, i) {
                        html += '<tr><td><input type=""checkbox"" class=""chkSel"" data-i=""' + i + '"" checked /></td><td>' + esc(s.databaseName) + '</td><td>' + esc(s.schemaName) + '</td><td>' + esc(s.tableName) + '</td><td>' + esc(s.matchedBy) + '</td></tr>';
                    });
                    $('#suggestBody').html(html);
                    $('#btnApplySelected').show();
                }
                $('#lblScan').text(lastSuggestions.length + ' suggestion(s) ");
                WriteLiteral("for \' + $(\'#ddlRegScan\').val() + (lastSuggestions.length === 0 ? \' - nothing new matched captured tables.\' : \'\'));\n            });\n        });\n\n        $(\'#btnApplySelected\').on(\'click\', function () {\n            var selected = [];\n            $(\'.chkSel:checked\').each(function () { selected.push(lastSuggestions[$(this).data(\'i\')]); });\n            postForm(\'");
#nullable restore
#line (304,23)-(304,77) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
              Write(Url.Action("ApplySuggested", "Audit"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', { selectedJson: JSON.stringify(selected) }).then(function (res) {
                $('#lblScan').text(res.success ? (res.message || '') : (res.message || 'Error.'));
                if (res.success) {
                    $('#suggestBody').html('<tr><td colspan=""5""><em>Run a scan to see suggestions.</em></td></tr>');
                    $('#btnApplySelected').hide();
                    renderScope(res.scope);
                }
            });
        });

        $('#btnAddManual').on('click', function () {
            var db = $('#txtDb').val(), tbl = $('#txtTable').val();
            if (!db || !tbl) return;
            postForm('");
#nullable restore
#line (320,23)-(320,73) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
              Write(Url.Action("AddManualScope", "Audit"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', {
                Regulation: $('#ddlRegManual').val(), DatabaseName: db, SchemaName: $('#txtSchema').val(), TableName: tbl, Notes: $('#txtNotes').val()
            }).then(function (res) {
                if (res.success) {
                    $('#txtDb,#txtSchema,#txtTable,#txtNotes').val('');
                    renderScope(res.scope);
                } else { alert(res.message || 'Error adding mapping.'); }
            });
        });

        $(document).on('click', '.js-delete-scope', function () {
            if (!confirm('Remove this mapping?')) return;
            postForm('");
#nullable restore
#line (334,23)-(334,73) "C:\Users\lorlavia\source\repos\SQLServerPlanner-2026_V1\SQLServerPlanner-2026_V1\Views\Audit\ComplianceWizard.cshtml"
              Write(Url.Action("DeleteScope", "Audit"));

#line default
#line hidden
#nullable disable
                WriteLiteral("\', { id: $(this).data(\'id\') }).then(function (res) { if (res.success) location.reload(); });\n        });\n    </script>\n");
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<SQLPlanner.Models.AuditComplianceWizardViewModel> Html { get; private set; } = default!;
        #nullable disable
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
    }
}
#pragma warning restore 1591
