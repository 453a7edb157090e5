namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  Mirrors the sqlp_bi_Datasets table. One row = one query definition that every
    //  widget on every dashboard can reference.
    // ----------------------------------------------------------------------------
    public class sqlp_bi_Dataset
    {
        public long          DatasetId        { get; set; }
        public string        Name             { get; set; }
        public string        Description      { get; set; }
        /// <summary>
        /// 0 when the stored ConnectionId is NULL.
        /// </summary>
        public long          ConnectionId     { get; set; }
        public string        QueryText        { get; set; }
        public int           WidgetCount      { get; set; }   // populated by List() only
        /// <summary>
        /// Local-time display text, not a DateTime. Empty when the stored value is NULL.
        /// </summary>
        public string        CreatedText      { get; set; }
        public string        ModifiedText     { get; set; }
    }
}
