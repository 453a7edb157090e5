/*
 * Declares the Razor page class for the Bi builder view, with a dynamic model, along with a large
 * set of private static TagHelperAttribute instances. Each instance pairs an attribute name (rel,
 * href, value, selected, type or src) with a constant value and a double-quote output style. The
 * href and src entries point at stylesheets and scripts through application-relative ~/ paths. The
 * value entries carry literal option strings such as chart kinds, delimiters, aggregates,
 * schedules, themes, engine identifiers and data types. Every field is static readonly, so it is
 * set once during type initialization and the same instances are shared by every render of the
 * page.
 */
namespace AspNetCoreGeneratedDocument {
    using System.Runtime.CompilerServices;
    
    
    internal sealed partial class Views_Bi_Builder : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic> {
        
        /// <summary>
        /// The value is wrapped in HtmlString, which implements IHtmlContent, so TagHelperAttribute
        /// writes it as-is and does not HTML-encode it. DoubleQuotes makes it render as
        /// rel="stylesheet". A TagHelperAttribute exposes Name, Value and ValueStyle as read-only
        /// properties. Because of that, one static instance can be handed to any number of renders
        /// without being changed, and each render does not need its own copy.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("rel", new Microsoft.AspNetCore.Html.HtmlString("stylesheet"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The href starts with the application-relative ~/ prefix. A browser does not resolve a
        /// leading tilde by itself, so the path has to be rewritten to the app's base path on the
        /// server before the tag reaches the client. If the site runs under a sub-path such as
        /// /app, a resolved ~/lib/... becomes /app/lib/... and an unresolved one would not load.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("href", new Microsoft.AspNetCore.Html.HtmlString("~/lib/gridstack/gridstack.min.css"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Like the previous entry, this href is an HtmlString and is emitted without encoding. The
        /// path contains only letters, slashes, dots and hyphens, none of which HTML encoding would
        /// change. Either form would therefore produce identical markup for this particular value.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("href", new Microsoft.AspNetCore.Html.HtmlString("~/css/bootstrap-multiselect.css"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// This stylesheet is the CodeMirror editor's base CSS. The CodeMirror core and SQL mode
        /// scripts appear further down in the script src entries. The editor's layout depends on
        /// this CSS being present on the page when the editor is created.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("href", new Microsoft.AspNetCore.Html.HtmlString("~/lib/codemirror/lib/codemirror.min.css"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Unlike the library hrefs above, this value is a plain string rather than an HtmlString.
        /// A plain string value is HTML-encoded when the attribute is written. For example, an
        /// ampersand in the path would come out as &amp;amp;. The characters in ~/css/bi-look.css
        /// are unaffected, so the rendered href matches the literal exactly.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_4 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("href", "~/css/bi-look.css", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// This is the second plain-string stylesheet href. It is paired with the bi-insight.js
        /// script entry near the end of the field list, and the two files share the same base name.
        /// If the path ever gains characters such as &amp; or &lt;, the string form will encode
        /// them on output, while the HtmlString form used above would not.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_5 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("href", "~/css/bi-insight.css", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The value entries from here onward are constant strings written into value attributes.
        /// The text reaches the page exactly as spelled, with its case preserved. For example,
        /// polarArea keeps its capital A, and anything reading the attribute sees polarArea, not
        /// polararea. Renaming one of these strings changes what the page emits for that choice.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_6 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "bar", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_7 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "line", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_8 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "area", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_9 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "scatter", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Eighteen consecutive value fields run from bar through separator, and each holds a
        /// single lowercase or camelCase identifier. All of them contain only ASCII letters, so
        /// HTML encoding leaves them unchanged. Each distinct literal gets its own field here, even
        /// where two literals differ only in one word.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_10 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "pie", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_11 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "doughnut", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_12 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "radar", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// polarArea is the only camelCase entry in this run; every other entry is a single
        /// lowercase word. Any comparison against the emitted value must match that casing. An
        /// ordinal comparison of polarArea with polararea returns false.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_13 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "polarArea", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_14 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "table", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_15 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "matrix", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_16 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "heatmap", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_17 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "combo", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The list continues past the chart-like names with gauge, funnel and kpi, then text,
        /// image and separator. These last three are value strings like the others, not HTML
        /// element names. Each is emitted only as the content of a value attribute.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_18 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "gauge", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_19 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "funnel", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_20 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "kpi", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_21 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "text", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_22 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "image", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_23 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "separator", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Five value strings follow: auto, comma, tab, semicolon and pipe. Each one names its
        /// choice as a word, not as the character itself. So the page carries the text comma, not
        /// ",", and any consumer must map the word to a character separately. This keeps the
        /// attribute free of characters that might otherwise need quoting or encoding.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_24 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "auto", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_25 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "comma", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_26 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "tab", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_27 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "semicolon", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_28 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "pipe", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The aggregate names sum, avg, count, countDistinct, min and max come next. countDistinct
        /// is camelCase, like polarArea above, and the same exact-case rule applies. For instance,
        /// an ordinal check for countdistinct would not match it.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_29 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "sum", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_30 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "avg", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_31 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "count", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_32 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "countDistinct", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_33 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "min", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_34 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "max", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// total, latest, higher and lower form the next group of value strings, followed by an
        /// entry whose value is the empty string. Each renders as value="..." in double quotes
        /// according to its HtmlAttributeValueStyle.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_35 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "total", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_36 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "latest", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_37 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "higher", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_38 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "lower", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_39 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// contain, cover and fill are spelled the same as the CSS object-fit keywords. Because the
        /// strings are emitted unchanged, the attribute text is identical to those keywords,
        /// character for character.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_40 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "contain", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_41 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "cover", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_42 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "fill", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// all, mine, shared and editable are four more single-word value strings. They sit
        /// directly before the "0" entry and have no numeric content of their own.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_43 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "all", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_44 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "mine", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_45 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "shared", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_46 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "editable", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The value is the text "0", not the integer 0. Everything in a TagHelperAttribute value
        /// here is a string, so any code that needs a number from the attribute has to parse it.
        /// For example, parsing "0" yields 0, and parsing the empty string used elsewhere would
        /// fail.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_47 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "0", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// HTML, Excel and CSV are written in the casing shown. That differs from the lowercase
        /// style of the chart and aggregate values above. A case-sensitive match against html or
        /// csv would therefore not succeed.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_48 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "HTML", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_49 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Excel", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_50 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "CSV", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Daily, Weekly, Monthly, Hourly, Minute and Once use PascalCase, unlike the lowercase
        /// groups. The order here is Daily, Weekly, Monthly, then Hourly, Minute, Once. It is not
        /// sorted by period length, so code relying on field order for sorting would get this
        /// sequence.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_51 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Daily", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_52 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Weekly", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_53 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Monthly", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_54 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Hourly", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_55 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Minute", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_56 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Once", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// new and replace are ordinary strings inside a value attribute. Being C# keywords or
        /// common method names has no effect on how they render.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_57 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "new", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_58 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "replace", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// center, right, bottom, top and left are five position words in that order. They are
        /// stored as separate fields even though they read as one family. Each renders as
        /// value="word" with double quotes.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_59 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "center", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_60 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "right", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_61 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "bottom", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_62 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "top", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_63 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "left", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Popup, ExpandBelow and DrillThrough are PascalCase identifiers. Multi-word values keep
        /// their internal capitals, so ExpandBelow is emitted as written rather than as
        /// expandbelow.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_64 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Popup", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_65 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "ExpandBelow", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_66 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "DrillThrough", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Twelve single-word lowercase names run from default through classic. Each is emitted
        /// unencoded in effect, since lowercase letters are not altered by HTML encoding.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_67 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "default", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_68 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "ocean", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_69 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "sunset", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_70 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "forest", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_71 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "vivid", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_72 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "mono", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_73 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "modern", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_74 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "executive", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_75 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "midnight", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_76 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "ops", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_77 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "print", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_78 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "classic", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// landscape and portrait form a two-value pair. Both are plain lowercase strings with the
        /// same double-quote style as the rest.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_79 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "landscape", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_80 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "portrait", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// 30, 60, 300 and 900 are numeric text in ascending order. Like "0" above, they are
        /// strings and need parsing to be used as numbers. For example, int.Parse("900") returns
        /// 900.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_81 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "30", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_82 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "60", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_83 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "300", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_84 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "900", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Nine engine identifiers follow, written as single tokens with no spaces. Some combine
        /// two words in PascalCase, for example AuroraMySQL. Because the values are emitted
        /// verbatim, any lookup keyed on them must use exactly these spellings and capitals.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_85 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "SQLServer", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_86 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "MySQL", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_87 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "MariaDB", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_88 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Percona", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_89 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "AuroraMySQL", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_90 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "PostgreSQL", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_91 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "AuroraPostgreSQL", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_92 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Redshift", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_93 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Oracle", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Sql and Integrated are PascalCase value strings. Note that Sql differs in casing from
        /// the SQL that appears inside the engine identifiers just above.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_94 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Sql", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_95 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "Integrated", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// string, int, decimal, date, datetime and bool are type words held as plain text. They
        /// are lowercase, so datetime here is a single lowercase token and not DateTime.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_96 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "string", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_97 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "int", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_98 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "decimal", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_99 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "date", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_100 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "datetime", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_101 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "bool", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// 7, 90 and 365 are value strings, separated by the selected entry at the next field. All
        /// three are text and must be parsed to be used numerically.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_102 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "7", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// selected is an HTML boolean attribute. Its presence alone marks an option as chosen,
        /// whatever its value. The HtmlString form writes selected="selected" without encoding. It
        /// is the only non-href, non-src entry that wraps its value in HtmlString.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_103 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("selected", new Microsoft.AspNetCore.Html.HtmlString("selected"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_104 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "90", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_105 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "365", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// type="text/javascript" is a plain string value. In HTML a script with no type attribute
        /// is already treated as classic JavaScript, so this value names the same script type
        /// explicitly.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_106 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "text/javascript", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The script src entries below use ~/ paths, and like the hrefs they need server-side
        /// resolution to the app base path. Browsers run classic scripts in document order unless
        /// async or defer is set. A script that uses a global from another library must therefore
        /// be placed after that library's script tag.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_107 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", new Microsoft.AspNetCore.Html.HtmlString("~/lib/gridstack/gridstack.all.js"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_108 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", new Microsoft.AspNetCore.Html.HtmlString("~/js/bootstrap-multiselect.js"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The CodeMirror core script defines the CodeMirror global. The SQL mode file at the next
        /// field registers itself onto that global. So whichever tag references the mode file must
        /// appear after the tag for this core file, otherwise the mode cannot attach.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_109 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", new Microsoft.AspNetCore.Html.HtmlString("~/lib/codemirror/lib/codemirror.min.js"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_110 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", new Microsoft.AspNetCore.Html.HtmlString("~/lib/codemirror/mode/sql/sql.min.js"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Chart.min.js is served from ~/js/ rather than ~/lib/, unlike gridstack and CodeMirror.
        /// Changing its location means editing this path string, because the value is a fixed
        /// literal.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_111 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", new Microsoft.AspNetCore.Html.HtmlString("~/js/Chart.min.js"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// html2canvas and jsPDF are both loaded from ~/lib/bi-vendor/. The jsPDF file is the UMD
        /// build, which exposes a browser global when loaded through a plain script tag.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_112 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", new Microsoft.AspNetCore.Html.HtmlString("~/lib/bi-vendor/html2canvas.min.js"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_113 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", new Microsoft.AspNetCore.Html.HtmlString("~/lib/bi-vendor/jspdf.umd.min.js"), Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// From here to the last field, every src is a plain string rather than an HtmlString.
        /// These values are HTML-encoded on output, which leaves these letters, slashes, dots and
        /// hyphens unchanged. All twelve point at bi-*.js files under ~/js/.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_114 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-expr.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_115 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-drill.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_116 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-subs.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_117 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-multiselect.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_118 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-datasets.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_119 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-dataops.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_120 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-usage.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_121 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-folders.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_122 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-wizard.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_123 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-look.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_124 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-insight.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// bi-designer.js is the last declared script path. If it depends on globals from the other
        /// bi-*.js files or the libraries above, its script tag has to come after theirs, because
        /// of document-order execution.
        /// </summary>
        private static readonly Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_125 = new Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/bi-designer.js", Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
