namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  One application user offered in the folder-permission picker
    //  (dbo.Application_User, deleted users excluded).
    // ----------------------------------------------------------------------------
    public class sqlp_bi_AppUserRef
    {
        /// <summary>Application_User.UserID, normalised like sqlp_bi_FolderGrant.AppUserGuid.</summary>
        public string Guid     { get; set; }
        public string UserName { get; set; }
        /// <summary>True when Is_AdminGroup = 1.</summary>
        public bool   IsAdmin  { get; set; }
    }
}
