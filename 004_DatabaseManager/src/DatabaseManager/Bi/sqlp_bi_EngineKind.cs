/*
 * Enumerates the four database engines the BI code distinguishes between.
 */
namespace DatabaseManager.Bi
{
    public enum sqlp_bi_EngineKind { SqlServer, MySql, Postgres, Oracle }
}
