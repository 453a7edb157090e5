namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  Mirrors one row of dbo.sqlp_bi_FolderPermissions: what one application user
    //  may do with the dashboards of one folder.
    // ----------------------------------------------------------------------------
    public class sqlp_bi_FolderGrant
    {
        public int    FolderId    { get; set; }
        /// <summary>Application_User.UserID, normalised (upper case, no braces).</summary>
        public string AppUserGuid { get; set; }
        public string UserName    { get; set; }
        public bool   CanView     { get; set; }
        public bool   CanCreate   { get; set; }
        public bool   CanWrite    { get; set; }
        public bool   CanDelete   { get; set; }
    }
}
