#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,2)-(1,25) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
using SQLPlanner.Models;

#line default
#line hidden
#nullable disable
    using global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
    using global::Microsoft.AspNetCore.Mvc;
    using SQLPlanner;
    using SQLPlanner.Models;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/DataModeler/Index.cshtml")]
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Views_DataModeler_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        #line hidden
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Style", "IDE0060:Remove unused parameter", Justification = "The parameter can be unused.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("CodeQuality", "IDE0051:Remove unused private members", Justification = "The method can be unused.")]
        #pragma warning disable 219
        private void __RazorDirectiveTokenHelpers__() {
        }
        #pragma warning restore 219
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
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
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.LinkTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_LinkTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (6,2)-(224,53) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"

    Layout = null;

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<!DOCTYPE html>\r\n<html lang=\"en\">\r\n<head>\r\n    <meta charset=\"UTF-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n    <title>Data Modeler - SQL Planner</title>\r\n    <link rel=\"stylesheet\"");
            BeginWriteAttribute("href", " href=\"", 412, "\"", 458, 1);
#nullable restore
#line (11,22)-(11,55) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
WriteAttributeValue("", 419, Url.Content("~/css/site.css"), 419, 39, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n    <script");
            BeginWriteAttribute("src", " src=\"", 474, "\"", 516, 1);
#nullable restore
#line (12,21)-(12,52) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
WriteAttributeValue("", 480, Url.Content("~/js/vis-network.min.js"), 480, 36, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n    </script>\r\n    <script");
            BeginWriteAttribute("src", " src=\"", 536, "\"", 574, 1);
#nullable restore
#line (13,21)-(13,50) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
WriteAttributeValue("", 542, Url.Content("~/js/datamodeler.js"), 542, 32, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@"></script>
    <style>
        .modeler-layout {
            display: flex;
            height: calc(100vh - 130px);
            gap: 0;
        }
        .modeler-sidebar {
            width: 300px;
            min-width: 300px;
            background: #fff;
            border-right: 1px solid #eee;
            border-radius: 12px;
            margin-right: 12px;
            display: flex;
            flex-direction: column;
            overflow: hidden;
        }
        .modeler-canvas-wrap {
            flex: 1;
            position: relative;
        }
        .modeler-canvas {
            width: 100%;
            height: 100%;
            background: #f8f9fc;
            border-radius: 12px;
            border: 1px solid #eee;
        }
        .sidebar-header {
            padding: 16px;
            border-bottom: 1px solid #eee;
            display: flex;
            flex-direction: column;
            gap: 10px;
        }
        .sidebar-header select {
            padding: 8px;
            border: 1px solid #ddd;
            border-radius: 6px;
            font-size: 13px;
        }
        .table-list {
            flex: 1;
            overflow-y: auto;
            padding: 8px;
        }
        .table-item {
            display: flex;
            align-items: center;
            padding: 8px 10px;
            border-radius: 6px;
            cursor: pointer;
            font-size: 12px;
            gap: 6px;
        }
        .table-item:hover { background: #eff3ff; }
        .table-item i {
            font-size: 9px;
            color: #aaa;
            transition: transform 0.2s;
        }
        .table-item i.expanded { transform: rotate(90deg); }
        .col-list {
            padding-left: 26px;
            display: none;
        }
        .col-item {
            display: flex;
            gap: 6px;
            padding: 4px 6px;
            font-size: 11px;
            color: #555;
            align-items: center;
        }
        .col-item .pk { color: #f59e0b; font-size: 9px; }
        .col-item .fk { color: #3b82f6; font-size: 9px; }
        .col-item .mand { color: #ff6b8a; }
        .sidebar-footer {
            padding: 12px;
            border-top: 1px solid #eee;
            display: flex;
            gap: 6px;
        }
        .sidebar-footer .btn { flex: 1; font-size: 11px; padding: 7px; }
        .modeler-toolbar {
            position: absolute;
            top: 12px;
            right: 12px;
            display: flex;
            gap: 6px;
            z-index: 5;
        }
        .toolbar-btn {
            display: inline-flex;
            align-items: center;
            gap: 6px;
            padding: 8px 14px;
            background: #fff;
            border: 1px solid #e0e0e0;
            border-radius: 6px;
            font-size: 12px;
            font-weight: 500;
            cursor: pointer;
            box-shadow: 0 1px 3px rgba(0,0,0,0.06);
        }
        .toolbar-btn:hover { background: #f5f6ff; border-color: #6666ff; }
        .toolbar-btn.active { background: #6666ff; color: #fff; border-color: #6666ff; }
        .vis-edit-popup {
            position: absolute;
            top: 8px;
            left: 8px;
            background: #FF851B;
            color: #fff;
            padding: 8px 14px;
            border-radius: 0 0 8px 8px;
            font-size: 12px;
            font-weight: 600;
            z-index: 10;
            display: flex;
            align-items: center;
            gap: 8px;
        }
        .edge-label-popup {
            background: #fffde7;
            border: 1.5px solid #d4c44f;
            border-radius: 5px;
            padding: 5px 8px;
            min-width: 180px;
            font-size: 11px;
            box-shadow: 0 2px 8px rgba(0,0,0,0.12);
            pointer-events: auto;
        }
        .edge-label-popup select {
            display: block;
            width: 100%;
            font-size: 10px;
            padding: 2px 4px;
            margin-bottom: 3px;
            border: 1px solid #ccc;
            border-radius: 3px;
            background: #fff;
        }
    </style>
    <script>
        window.currentProject = {
            id: """);
#nullable restore
#line (149,18)-(149,30) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
Write(ViewBag.ProjectId);

#line default
#line hidden
#nullable disable
            WriteLiteral(@""",
            name: """);
#nullable restore
#line (150,19)-(150,45) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
Write(Html.Raw(global::System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(global::System.Convert.ToString((object)ViewBag.ProjectName))));

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n        };\r\n    </script>\r\n</head>\r\n<body>\r\n    <div class=\"modeler-layout\">\r\n        <!-- Sidebar -->\r\n        <div class=\"modeler-sidebar\">\r\n            <div class=\"sidebar-header\">\r\n                <button class=\"btn btn-primary btn-sm\" onclick=\"Modeler.addTable()\">\r\n                    <i class=\"fa-solid fa-plus\"></i> Add new Table\r\n                </button>\r\n                <div style=\"display:flex;align-items:center;gap:8px;\">\r\n                    <span style=\"font-size:12px;color:#888;\">Show :</span>\r\n                    <select id=\"schemaFilter\" onchange=\"Modeler.renderSidebar()\">\r\n                        <option value=\"\">All</option>\r\n                    </select>\r\n                </div>\r\n            </div>\r\n            <div class=\"table-list\" id=\"tableList\">\r\n                <!-- Rendered by JS -->\r\n            </div>\r\n            <div class=\"sidebar-footer\">\r\n                <button class=\"btn btn-outline-primary btn-sm\"");
            BeginWriteAttribute("onclick", " onclick=\"", 4098, "\"", 4167, 1);
#nullable restore
#line (171,117)-(171,165) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
WriteAttributeValue("", 4108, string.Format("Modeler.importFromDB({0})", ViewBag.ProjectId), 4108, 59, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                    <i class=\"fa-solid fa-download\"></i> Import from DB\r\n                </button>\r\n                <button class=\"btn btn-outline-success btn-sm\"");
            BeginWriteAttribute("onclick", " onclick=\"", 4442, "\"", 4511, 1);
#nullable restore
#line (175,117)-(175,165) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
WriteAttributeValue("", 4452, string.Format("Modeler.importFromDB({0})", ViewBag.ProjectId), 4452, 59, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                    <i class=\"fa-solid fa-exchange-alt\"></i> Align with DB\r\n                </button>\r\n            </div>\r\n        </div>\r\n\r\n        <!-- Canvas -->\r\n        <div class=\"modeler-canvas-wrap\">\r\n            <div class=\"modeler-toolbar\">\r\n                <button class=\"toolbar-btn\" id=\"modeEdit\" onclick=\"Modeler.setMode(&#39;edit&#39;)\">\r\n                    <i class=\"fa-solid fa-hand\"></i> Edit\r\n                </button>\r\n                <button class=\"toolbar-btn\" id=\"modeCreate\" onclick=\"Modeler.setMode(&#39;create&#39;)\">\r\n                    <i class=\"fa-solid fa-plus\"></i> Create\r\n                </button>\r\n                <button class=\"toolbar-btn\" onclick=\"Modeler.autoArrange()\">\r\n                    <i class=\"fa-solid fa-table-cells\"></i> Auto Arrange\r\n                </button>\r\n                <button class=\"toolbar-btn\" onclick=\"Modeler.saveLayout()\">\r\n                    <i class=\"fa-solid fa-save\"></i> Save\r\n                </button>\r\n            </div>\r\n\r\n            <div class=\"vis-edit-popup\" id=\"editPopup\" style=\"display:none;\">\r\n                <span id=\"editHint\">Click nodes to link</span>\r\n                <button class=\"toolbar-btn\" style=\"padding:0 6px;\" title=\"Cancel\" onclick=\"Modeler.setMode(&#39;edit&#39;)\">✕</button>\r\n            </div>\r\n\r\n            <div id=\"modelerCanvas\" class=\"modeler-canvas\"></div>\r\n        </div>\r\n    </div>\r\n</body>\r\n");
            WriteLiteral("<script");
            BeginWriteAttribute("src", " src=\"", 6123, "\"", 6143, 1);
#nullable restore
#line (217,21)-(217,141) "/data/Proj/SQLPlanner/Views/DataModeler/Index.cshtml"
WriteAttributeValue("", 6129, Url.Content("~/lib/jquery/dist/jquery.min.js"), 6129, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@"></script>
<script src=""/lib/bootstrap/dist/js/bootstrap.bundle.min.js""></script>
<script src=""/js/site.js""></script>
<script src=""https://cdnjs.cloudflare.com/ajax/libs/twitter-bootstrap/5.3.2/js/bootstrap.bundle.min.js""></script>
<script src=""https://cdnjs.cloudflare.com/ajax/libs/jquery/3.7.1/jquery.min.js""></script>
</html>
");
        }
        #pragma warning restore 1998
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
