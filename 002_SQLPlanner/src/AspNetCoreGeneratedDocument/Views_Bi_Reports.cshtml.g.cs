#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Dynamic;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Text;
    using global::System.Text.Encodings;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using global::Microsoft.AspNetCore.Mvc.RazorPages;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Razor.TagHelpers;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
    using SQLPlanner;
    using SQLPlanner.Models;
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Bi/Reports.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Bi_Reports : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "My BI Reports";
            WriteLiteral("\n");
            DefineSection("Styles", async() => {
                WriteLiteral(@"
    <style type=""text/css"">
      #biRep { margin-top: 12px; }

      #biRep .fld-grid { display:flex; flex-wrap:wrap; gap:14px; margin-top:4px; }
      #biRep .fld-card { background:#fff; border:1px solid #ddd; border-radius:10px; padding:18px 20px;
                         width:215px; cursor:pointer; transition:box-shadow .15s ease, transform .1s ease; }
      #biRep .fld-card:hover { box-shadow:0 6px 18px rgba(16,24,40,.12); transform:translateY(-1px); border-color:#c3d2e0; }
      #biRep .fld-icon { font-size:26px; color:#1B6CA8; }
      #biRep .fld-name { font-size:16px; font-weight:600; margin:10px 0 2px; word-break:break-word; }
      #biRep .fld-count { color:#7a869a; font-size:13px; }

      #biRep .rep-card { background:#fff; border:1px solid #ddd; border-radius:8px; padding:14px 16px; margin-bottom:12px; }
      #biRep .rep-title { font-size:16px; font-weight:600; margin:0 0 4px; }
      #biRep .rep-meta { color:#7a869a; font-size:12px; }
      #biRep .rep-move { width:auto; display:inline-block; vertical-align:middle; }
      #biRep .sh-url { max-width:340px; word-break:break-all; font-size:11px; }
      #biRep h3 { margin-top:28px; }
      #biRep .crumb { font-size:13px; color:#7a869a; margin:2px 0 10px; }
      #biRep .crumb a { cursor:pointer; }

      body.sp-dark #biRep .rep-card, body.sp-dark #biRep .fld-card { background:#14212f; border-color:#24384d; }
    </style>
");
            }
            );
            WriteLiteral("\n<div id=\"biRep\">\n\n  <div class=\"page-header\" style=\"margin-top:10px\">\n    <a");
            BeginWriteAttribute("href", " href=\"", 1553, "\"", 1588, 1);
#nullable restore
#line 36 "Views\Bi\Reports.cshtml"
WriteAttributeValue("", 1560, Url.Action("Builder", "Bi"), 1560, 28, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-primary pull-right\">\n      <span class=\"bi bi-plus-lg\"></span> New report</a>\n    <a");
            BeginWriteAttribute("href", " href=\"", 1689, "\"", 1732, 2);
#nullable restore
#line 38 "Views\Bi\Reports.cshtml"
WriteAttributeValue("", 1696, Url.Action("Builder", "Bi"), 1696, 28, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 1724, "?smart=1", 1724, 8, true);
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-info pull-right\" style=\"margin-right:8px\">\n      <span class=\"bi bi-lightning-fill\"></span> Smart Dashboard</a>\n    <h2 style=\"margin:0\"><span class=\"bi bi-folder2-open\"></span> My BI Reports</h2>\n    <p class=\"text-muted\" style=\"margin:4px 0 0\">Reports you own or that have been shared with you, organized by folder.</p>\n  </div>\n\n  <div class=\"form-inline\" style=\"margin-bottom:12px\">\n    <input type=\"text\" id=\"repSearch\" class=\"form-control\" placeholder=\"Search reports…\" style=\"width:280px\" />\n  </div>\n\n");
            WriteLiteral("  <div id=\"folderView\">\n    <div class=\"fld-grid\" id=\"fldGrid\"><p class=\"text-muted\">Loading…</p></div>\n  </div>\n\n");
            WriteLiteral("  <div id=\"reportView\" style=\"display:none\">\n    <div class=\"crumb\"><a id=\"backToFolders\"><span class=\"bi bi-chevron-left\"></span> Folders</a>\n      &nbsp;/&nbsp; <b id=\"crumbFolder\"></b></div>\n    <div id=\"repList\"></div>\n  </div>\n\n  <h3><span class=\"bi bi-link-45deg\"></span> Shared links</h3>\n  <p class=\"text-muted\" style=\"margin-top:-4px\">\n    Links you've issued. Anyone holding one can view that report without signing in — a share link works\n    regardless of which folder the report is in. Revoke or delete a link from the report\'s own <b>Share</b> dialog.\n  </p>\n  <div class=\"table-responsive\">\n    <table class=\"table table-condensed table-hover\">\n      <thead>\n        <tr><th>Report</th><th>Name</th><th>Link</th><th>Expires</th><th>Views</th><th></th></tr>\n      </thead>\n      <tbody id=\"shareList\">\n        <tr><td colspan=\"6\" class=\"text-muted\">Loading…</td></tr>\n      </tbody>\n    </table>\n  </div>\n\n</div>\n\n");
            DefineSection("Scripts", async() => {
                WriteLiteral("\n");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "e1b84c9fd60188b470cd008599ee964c937296eeb8034fe4c06c25d2aa47fcc77843", async() => {
                    WriteLiteral("\n    (function () {\n        var handler = \'");
#nullable restore
#line 236 "Views\Bi\Reports.cshtml"
                   Write(Url.Action("Api", "Bi"));

#line default
#line hidden
#nullable disable
                    WriteLiteral("\';\n        var viewer = \'");
#nullable restore
#line 237 "Views\Bi\Reports.cshtml"
                 Write(Url.Action("Viewer", "Bi"));

#line default
#line hidden
#nullable disable
                    WriteLiteral("\';\n        var builder = \'");
#nullable restore
#line 238 "Views\Bi\Reports.cshtml"
                  Write(Url.Action("Builder", "Bi"));

#line default
#line hidden
#nullable disable
                    WriteLiteral(@"';

        var allReports = [];   // reports the signed-in user can see
        var folders = [];      // all folders
        var currentFolder = null;   // { id, name } when viewing one folder, else null

        function esc(s) {
            return (s == null ? '' : String(s))
                .replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/""/g, '&quot;');
        }

        function api(action, payload) {
            return $.ajax({
                url: handler, method: 'POST', contentType: 'application/json',
                headers: { 'X-Ajax-Action': action },
                data: JSON.stringify(payload || {})
            });
        }

        // ---------- folder cards ----------
        function reportsInFolder(fid) {
            return allReports.filter(function (d) { return (d.FolderId || 0) === fid; });
        }

        function drawFolders() {
            currentFolder = null;
            $('#reportView').hide();
            $('#folderView').show();

            var h = '<div class=""fld-card"" data-all=""1"">' +
                '<div class=""fld-icon""><span class=""bi bi-grid-fill""></span></div>' +
                '<div class=""fld-name"">All reports</div>' +
                '<div class=""fld-count"">' + allReports.length + ' report(s)</div></div>';

            folders.forEach(function (f) {
                var n = reportsInFolder(f.FolderId).length;
                h += '<div class=""fld-card"" data-fid=""' + f.FolderId + '"" data-name=""' + esc(f.Name) + '"">' +
                    '<div class=""fld-icon""><span class=""bi bi-folder-fill""></span></div>' +
                    '<div class=""fld-name"">' + esc(f.Name) + '</div>' +
                    '<div class=""fld-count"">' + n + ' report(s)</div></div>';
            });
            $('#fldGrid').html(h);
        }

        // ---------- one folder's reports ----------
        function moveOptions(currentId) {
            var o = '<option value="""">Move to…</option>';
            folders.forEach(function (f) {
                if (f.FolderId === currentId) return;
                o += '<option value=""' + f.FolderId + '"">' + esc(f.Name) + '</option>';
            });
            return o;
        }

        function drawReports(list) {
            if (!list.length) {
                $('#repList').html('<div class=""rep-card text-muted"">No reports in this folder.</div>');
                return;
            }
            var h = '';
            list.forEach(function (d) {
                h += '<div class=""rep-card"">' +
                    '<div class=""pull-right"">' +
                    '<a class=""btn btn-sm btn-success"" href=""' + viewer + '?id=' + d.DashboardId + '"">' +
                    '<span class=""bi bi-eye-fill""></span> View</a> ' +
                    (d.CanEdit
                        ? '<a class=""btn btn-sm btn-default"" href=""' + builder + '?id=' + d.DashboardId + '"">' +
                        '<span class=""bi bi-pencil-fill""></span> Edit</a> '
                        : '') +
                    (d.CanEdit
                        ? '<select class=""rep-move form-control input-sm"" data-id=""' + d.DashboardId + '"" ' +
                        'title=""Move this report to another folder"">' + moveOptions(d.FolderId || 0) + '</select>'
                        : '') +
                    '</div>' +
                    '<p class=""rep-title"">' + esc(d.Title) + '</p>' +
                    '<p class=""rep-meta"">' + (d.IsOwner ? 'Owned by you' : 'Shared with you') +
                    (d.CanEdit ? ' &middot; can edit' : ' &middot; view only') +
                    ' &middot; ' + esc(d.FolderName || 'Home') + '</p>' +
                    '</div>';
            });
            $('#repList').html(h);
        }

        function showFolder(fid, name) {
            currentFolder = { id: fid, name: name };
            $('#folderView').hide();
            $('#reportView').show();
            $('#crumbFolder').text(name);
            applyReportFilter();
        }

        function showAll() {
            currentFolder = { id: null, name: 'All reports' };
            $('#folderView').hide();
            $('#reportView').show();
            $('#crumbFolder').text('All reports');
            applyReportFilter();
        }

        // Applies the search box within the current folder view.
        function applyReportFilter() {
            var q = ($('#repSearch').val() || '').toLowerCase();
            var list = allReports.filter(function (d) {
                if (currentFolder && currentFolder.id !== null && (d.FolderId || 0) !== currentFolder.id) return false;
                if (q && (d.Title || '').toLowerCase().indexOf(q) < 0) return false;
                return true;
            });
            drawReports(list);
        }

        function moveReport(id, folderId) {
            api('bi.dashboard.setfolder', { dashboardId: id, folderId: folderId })
                .done(function (r) {
                    if (r && r.error) { alert(r.error); return; }
                    loadAll();   // refresh counts + lists
                })
                .fail(function () { alert('Could not move the report.'); });
        }

        // ---------- shared links ----------
        function loadShareLinks() {
            api('bi.share.list', { dashboardId: 0 })
                .done(function (list) {
                    var h = '';
                    (list || []).forEach(function (s) {
                        var dead = s.IsRevoked || s.IsExpired;
                        var badge = s.IsRevoked ? '<span class=""label label-danger"">revoked</span>'
                            : s.IsExpired ? '<span class=""label label-warning"">expired</span>'
                                : '<span class=""label label-success"">active</span>';
                        h += '<tr' + (dead ? ' class=""text-muted""' : '') + '>' +
                            '<td>' + esc(s.DashboardTitle) + '</td>' +
                            '<td>' + esc(s.Label || '(unnamed)') + '<br/>' + badge +
                            (s.HasPasscode
                                ? ' <span class=""bi bi-lock-fill"" title=""passcode protected""></span>'
                                : '') + '</td>' +
                            '<td class=""sh-url"">' + (s.Url ? esc(s.Url) : '<i>unavailable</i>') + '</td>' +
                            '<td>' + esc(s.ExpiresText || 'never') + '</td>' +
                            '<td>' + s.HitCount + '</td>' +
                            '<td>' + (s.Url
                                ? '<button type=""button"" class=""btn btn-xs btn-default sh-copy"" data-url=""' +
                                esc(s.Url) + '""><span class=""bi bi-copy""></span> Copy</button>'
                                : '') + '</td>' +
                            '</tr>';
                    });
                    $('#shareList').html(h ||
                        '<tr><td colspan=""6"" class=""text-muted"">No shared links yet. Open a report and use <b>Share</b>.</td></tr>');
                })
                .fail(function () {
                    $('#shareList').html('<tr><td colspan=""6"" class=""text-muted"">Could not load shared links.</td></tr>');
                });
        }

        // Clipboard API needs https; fall back to execCommand on plain http.
        function copyText(text, $btn) {
            function ok() {
                if ($btn) {
                    $btn.html('<span class=""bi bi-check-lg""></span> Copied');
                    setTimeout(function () { $btn.html('<span class=""bi bi-copy""></span> Copy'); }, 2000);
                }
            }
            if (navigator.clipboard && window.isSecureContext) {
                navigator.clipboard.writeText(text).then(ok, legacy);
            } else { legacy(); }
            function legacy() {
                var $t = $('<textarea>').css({ position: 'fixed', top: '-1000px' }).val(text).appendTo('body');
                $t.get(0).select();
                try { document.execCommand('copy'); ok(); } catch (e) { }
                $t.remove();
            }
        }

        // ---------- load ----------
        function loadAll() {
            $.when(
                api('bi.folder.list'),
                api('bi.dashboard.list')
            ).done(function (fRes, dRes) {
                folders = (fRes && fRes[0]) || [];
                allReports = (dRes && dRes[0]) || [];
                if (currentFolder) {
                    // stay where we were (after a move)
                    if (currentFolder.id === null) showAll();
                    else showFolder(currentFolder.id, currentFolder.name);
                } else {
                    drawFolders();
                }
            }).fail(function () {
                $('#fldGrid').html('<div class=""alert alert-danger"">Could not load your reports. ' +
                    'If this persists, your session may not have carried over — try reopening from the menu.</div>');
            });
        }

        // ---------- startup ----------
        $(function () {
            loadAll();
            loadShareLinks();

            $('#fldGrid').on('click', '.fld-card', function () {
                if ($(this).data('all')) { showAll(); return; }
                showFolder(parseInt($(this).data('fid'), 10), String($(this).data('name')));
            });
            $('#backToFolders').on('click', drawFolders);

            $('#repList').on('change', '.rep-move', function () {
                var id = parseInt($(this).data('id'), 10), fid = parseInt($(this).val(), 10);
                if (id && fid) moveReport(id, fid);
            });

            $('#repSearch').on('keyup', function () {
                // Typing jumps into the report view (across all folders) so search spans everything.
                if (!currentFolder) showAll(); else applyReportFilter();
            });

            $('#shareList').on('click', '.sh-copy', function () { copyText($(this).data('url'), $(this)); });
        });
    })();
");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\n");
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "text/javascript", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
