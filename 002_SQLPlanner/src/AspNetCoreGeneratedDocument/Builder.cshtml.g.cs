#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    internal sealed partial class Views_Bi_Builder : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
    }
}
#pragma warning restore 1591
