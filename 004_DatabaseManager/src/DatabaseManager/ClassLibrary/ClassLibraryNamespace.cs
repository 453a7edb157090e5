namespace DatabaseManager.ClassLibrary
{
    /// <summary>
    /// Declares the DatabaseManager.ClassLibrary namespace, which Bi/BiReports.cs and
    /// Providers/ProviderFactory.cs import. It names the class library itself: the library's
    /// types live in DatabaseManager.Core, .Providers and .Bi, so nothing else stands here.
    /// </summary>
    internal static class ClassLibraryInfo
    {
        internal const string Name = "DatabaseManager";
    }
}
