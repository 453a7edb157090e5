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
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Itsm/ServiceNowSettings.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Itsm_ServiceNowSettings : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SQLPlanner.Models.ItsmServiceNowSettingsViewModel>
    #nullable disable
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
  
    ViewData["Title"] = "SQL Planner · ServiceNow Settings";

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
        .itsm-card .card-head { padding: 12px 18px; background: #f9fbfd; border-bottom: 1px solid #e5edf4; color: #1f4356; font-weight: 600; }
        .itsm-card .card-body { padding: 18px 24px 24px; }
        .radio-inline-group label { margin-right: 18px; font-weight: normal; }
        .help-block-small { font-size: 11px; color: #6b7280; margin-top: 4px; }
    </style>
");
            }
            );
            WriteLiteral("\n        <div class=\"hero-strip\">\n            <h3><span class=\"bi bi-wrench-adjustable\"></span> ServiceNow Integration Settings</h3>\n            <p>Configure ServiceNow credentials, web URL, and ticket creation mode used by SQL Planner for ITSM ticketing.</p>\n        </div>\n\n");
#nullable restore
#line 23 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
         if (!Model.IsAdmin)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"alert alert-warning\" style=\"margin:0 12px;\">\n                <strong>Read-Only Access:</strong> Not authorised to perform this action.\n            </div>\n");
#nullable restore
#line 28 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        <div id=""alertBanner"" style=""margin:0 12px 12px;""></div>

        <div class=""itsm-card"">
            <div class=""card-head"">Connection &amp; Ticket Creation Mode</div>
            <div class=""card-body"">
                <div class=""form-horizontal"">
                    <div class=""form-group row"">
                        <label class=""col-sm-3 control-label"" for=""txtServiceNowUser"">ServiceNow User</label>
                        <div class=""col-sm-5"">
                            <input type=""text"" id=""txtServiceNowUser"" class=""form-control""");
            BeginWriteAttribute("value", " value=\"", 1971, "\"", 2000, 1);
#nullable restore
#line 37 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
WriteAttributeValue("", 1979, Model.ServiceNowUser, 1979, 21, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 37 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
                                                                             Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable
            WriteLiteral(@" />
                        </div>
                    </div>

                    <div class=""form-group row"">
                        <label class=""col-sm-3 control-label"" for=""txtServiceNowPwd"">ServiceNow Password</label>
                        <div class=""col-sm-5"">
                            <input type=""password"" id=""txtServiceNowPwd"" class=""form-control""");
            BeginWriteAttribute("value", " value=\"", 2401, "\"", 2434, 1);
#nullable restore
#line 42 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
WriteAttributeValue("", 2409, Model.IsAdmin ? Model.ServiceNowPassword : null, 2409, 25, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 42 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
                                                                             Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable
            WriteLiteral(@" />
                        </div>
                    </div>

                    <div class=""form-group row"">
                        <label class=""col-sm-3 control-label"" for=""txtServiceNowUrl"">ServiceNow Web URL</label>
                        <div class=""col-sm-7"">
                            <input type=""text"" id=""txtServiceNowUrl"" class=""form-control""");
            BeginWriteAttribute("value", " value=\"", 2830, "\"", 2861, 1);
#nullable restore
#line 47 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
WriteAttributeValue("", 2838, Model.ServiceNowWebUrl, 2838, 23, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 47 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
                                                                              Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable
            WriteLiteral(" />\n                            <span class=\"help-block-small\">Example: https://devXXXXXX.service-now.com</span>\n                        </div>\n                    </div>\n\n                    <div class=\"form-group row\">\n                        <label class=\"col-sm-3 control-label\">Ticket Creation Mode</label>\n                        <div class=\"col-sm-7\">\n                            <div class=\"radio-inline-group\">\n                                <label><input type=\"radio\" name=\"rblMode\" value=\"MANUAL\"");
            BeginWriteAttribute("checked", " checked=\"", 3405, "\"", 3473, 1);
#nullable restore
#line 53 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
WriteAttributeValue("", 3415, Model.TicketCreationMode == "MANUAL" ? "checked" : null, 3415, 58, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 53 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
                                                                                                    Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable
            WriteLiteral(" /> Manual</label>\n                                <label><input type=\"radio\" name=\"rblMode\" value=\"AUTOMATIC\"");
            BeginWriteAttribute("checked", " checked=\"", 3619, "\"", 3690, 1);
#nullable restore
#line 54 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
WriteAttributeValue("", 3629, Model.TicketCreationMode == "AUTOMATIC" ? "checked" : null, 3629, 61, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" ");
#nullable restore
#line 54 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
                                                                                                         Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable
            WriteLiteral(@" /> Automatic</label>
                            </div>
                            <span class=""help-block-small"">
                                Manual: Create ITSM Ticket Manually when approved.<br />
                                Automatic: Create ITSM Ticket Automatically via SQL Planner Application.
                            </span>
                        </div>
                    </div>

                    <div class=""form-group row"">
                        <div class=""offset-sm-3 col-sm-7"">
                            <button type=""button"" id=""btnSave"" class=""btn btn-primary"" ");
#nullable restore
#line 63 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
                                                                                        Write(Model.IsAdmin ? "" : "disabled");

#line default
#line hidden
#nullable disable
            WriteLiteral(@">
                                <span class=""bi bi-floppy-fill""></span> Save Settings
                            </button>
                        </div>
                    </div>
                </div>
        </div>
    </div>

");
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script>
        var antiForgeryToken = '");
#nullable restore
#line 75 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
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
            var payload = {
                ServiceNowUser: $('#txtServiceNowUser').val(),
                ServiceNowPassword: $('#txtServiceNowPwd').val(),
                ServiceNowWebUrl: $('#txtServiceNowUrl').val(),
                TicketCreationMode: $('input[name=""rblMode""]:checked').val() || 'MANUAL'
            };

            $.ajax({
                url: '");
#nullable restore
#line 93 "C:\Database Fentanix\Database_Fentanix_Web_Application_Codes\SQL_Planner_New\SQL_Planner\Views\Itsm\ServiceNowSettings.cshtml"
                  Write(Url.Action("SaveServiceNowSettings", "Itsm"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"',
                type: 'POST',
                contentType: 'application/json',
                headers: { 'RequestVerificationToken': antiForgeryToken },
                data: JSON.stringify(payload)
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ItsmServiceNowSettingsViewModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
