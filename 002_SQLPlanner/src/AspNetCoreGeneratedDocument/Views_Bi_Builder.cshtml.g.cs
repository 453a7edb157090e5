#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    internal sealed partial class Views_Bi_Builder : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        // The designer's markup did not survive; the page keeps its stylesheets, its scripts and
        // the report id / Smart Create flag the designer script starts from.
        private static global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute[] __styleHrefs =>
            new[] { __tagHelperAttribute_1, __tagHelperAttribute_2, __tagHelperAttribute_3, __tagHelperAttribute_4, __tagHelperAttribute_5 };
        private static global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute[] __scriptSrcs =>
            new[] { __tagHelperAttribute_107, __tagHelperAttribute_108, __tagHelperAttribute_109, __tagHelperAttribute_110, __tagHelperAttribute_111,
              __tagHelperAttribute_112, __tagHelperAttribute_113, __tagHelperAttribute_114, __tagHelperAttribute_115, __tagHelperAttribute_116,
              __tagHelperAttribute_117, __tagHelperAttribute_118, __tagHelperAttribute_119, __tagHelperAttribute_120, __tagHelperAttribute_121,
              __tagHelperAttribute_122, __tagHelperAttribute_123, __tagHelperAttribute_124, __tagHelperAttribute_125 };

        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "BI Report Builder";
            DefineSection("Styles", async() => {
                foreach (var href in __styleHrefs)
                {
                    WriteLiteral("\n    <link rel=\"" + __tagHelperAttribute_0.Value + "\" href=\"");
                    Write(Url.Content(href.Value.ToString()));
                    WriteLiteral("\" />");
                }
                WriteLiteral("\n");
            });
            WriteLiteral("\n<div id=\"biBuilder\" data-dashboard-id=\"");
            Write(ViewBag.DashboardId);
            WriteLiteral("\" data-smart=\"");
            Write(ViewBag.Smart);
            WriteLiteral("\" data-api=\"");
            Write(global::Microsoft.AspNetCore.Mvc.UrlHelperExtensions.Action(Url, "Api", "Bi"));
            WriteLiteral("\"></div>\n");
            DefineSection("Scripts", async() => {
                foreach (var src in __scriptSrcs)
                {
                    WriteLiteral("\n    <script type=\"" + __tagHelperAttribute_106.Value + "\" src=\"");
                    Write(Url.Content(src.Value.ToString()));
                    WriteLiteral("\"></script>");
                }
                WriteLiteral("\n");
            });
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
