namespace DatabaseManager.Bi
{
    // ----------------------------------------------------------------------------
    //  Cell formatting for query results handed to the browser or to an export.
    //  The same rules as the engine's render path (sqlp_bi_Value): DBNull -> null,
    //  dates as yyyy-MM-dd HH:mm:ss, GUIDs and time spans as text, binary as a
    //  size note; numbers and booleans stay native.
    // ----------------------------------------------------------------------------
    public static class ValueFormatter
    {
        public static object Format(object val)
        {
            return sqlp_bi_Value.Format(val);
        }
    }
}
