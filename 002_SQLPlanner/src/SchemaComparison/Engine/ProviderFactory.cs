/*
 * Maps a DbPlatform value to its schema reader, its script generator and a display name, with one
 * switch for each. The same four platforms appear in every switch, so IsAvailable returning true
 * means Create and CreateRenderer will not throw for that value.
 */
namespace SchemaComparison.Engine
{
    public static class ProviderFactory
    {
        public static ISchemaProvider Create(DbPlatform platform)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer:   return new SqlServerSchemaProvider();
                case DbPlatform.MySql:       return new MySqlSchemaProvider();
                case DbPlatform.PostgreSql:  return new PostgreSqlSchemaProvider();
                case DbPlatform.Oracle:      return new OracleSchemaProvider();
                // Any enum value outside the four handled cases ends here with
                // NotSupportedException naming the value. This includes an integer cast to
                // DbPlatform.
                default: throw new System.NotSupportedException("No provider is registered for " + platform + ".");
            }
        }

        public static bool IsAvailable(DbPlatform platform)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer:
                case DbPlatform.MySql:
                case DbPlatform.PostgreSql:
                case DbPlatform.Oracle:
                    // This list must stay in step with Create and CreateRenderer. A platform added
                    // there but not here would report as unavailable.
                    return true;
                default:
                    return false;
            }
        }

        public static IObjectSqlRenderer CreateRenderer(DbPlatform platform, ComparisonOptions options)
        {
            switch (platform)
            {
                // Each generator is built with the caller's options, so the renderer keeps the
                // script settings chosen when it was created.
                case DbPlatform.SqlServer:  return new SqlServerScriptGenerator(options);
                case DbPlatform.MySql:      return new MySqlScriptGenerator(options);
                case DbPlatform.PostgreSql: return new PostgreSqlScriptGenerator(options);
                case DbPlatform.Oracle:     return new OracleScriptGenerator(options);
                default: throw new System.NotSupportedException("No renderer is registered for " + platform + ".");
            }
        }

        public static string DisplayName(DbPlatform platform)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer:  return "Microsoft SQL Server";
                case DbPlatform.MySql:      return "MySQL";
                case DbPlatform.PostgreSql: return "PostgreSQL";
                case DbPlatform.Oracle:     return "Oracle Database";
                // Unknown values fall back to the enum's own name instead of throwing, unlike the
                // two factory methods.
                default: return platform.ToString();
            }
        }
    }
}
