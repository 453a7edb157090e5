using System.Text.RegularExpressions;
using SQLPlanner.Modeling;
using SchemaComparison.Engine;

namespace SQLPlanner.Services;

/// <summary>Live reads of a source database for reverse engineering, through the schema-compare providers.</summary>
public partial class DataModelerService : IDataModelerService
{
    /// <summary>The provider platform of an engine id: its dialect family.</summary>
    private static DbPlatform ParsePlatform(string engineId) => DbEngineCatalog.FamilyOf(engineId) switch
    {
        "MySql" => DbPlatform.MySql,
        "PostgreSql" => DbPlatform.PostgreSql,
        "Oracle" => DbPlatform.Oracle,
        _ => DbPlatform.SqlServer,
    };

    /// <summary>
    /// Connection for the providers. Oracle takes host/serviceName as its server; SQL Server takes
    /// host,port when a port is given. authMode "Windows" signs in with integrated security (SQL Server only).
    /// </summary>
    private static SchemaComparison.Engine.ConnectionInfo BuildConnectionInfo(string engineId, string host, string port, string? serviceName,
        string authMode, string database, string userId, string password, string? sslMode)
    {
        var platform = ParsePlatform(engineId);
        var server = (host ?? "").Trim();
        int.TryParse((port ?? "").Trim(), out var p);
        if (platform == DbPlatform.Oracle && !string.IsNullOrWhiteSpace(serviceName)) server += "/" + serviceName.Trim();
        else if (platform == DbPlatform.SqlServer && p > 0) server += "," + p;
        var info = new SchemaComparison.Engine.ConnectionInfo
        {
            Platform = platform,
            Server = server,
            Database = database ?? "",
            SslMode = string.IsNullOrEmpty(sslMode) ? "Default" : sslMode
        };
        if (p > 0) info.Port = p;
        var windows = platform == DbPlatform.SqlServer && authMode == "Windows";
        info.UseIntegratedSecurity = windows;
        if (!windows) { info.UserName = (userId ?? "").Trim(); info.Password = password ?? ""; }
        return info;
    }

    /// <summary>
    /// Reads the source's tables (columns, keys, indexes, checks, foreign keys, descriptions) and views
    /// into the model, with types, defaults and check expressions in the modeler's canonical form.
    /// The warning lists what the provider could not read, or is null.
    /// </summary>
    private static (ModelSchema Model, string? Warning) ReadLiveSchema(string engineId, string host, string port, string? serviceName,
        string authMode, string database, string userId, string password, string? sslMode)
    {
        var platform = ParsePlatform(engineId);
        var conn = BuildConnectionInfo(engineId, host, port, serviceName, authMode, database, userId, password, sslMode);
        var options = new ComparisonOptions { IncludedKinds = new HashSet<DbObjectKind> { DbObjectKind.Table, DbObjectKind.View } };
        var read = ProviderFactory.Create(platform).ReadSchema(conn, options);

        var model = new ModelSchema { DbType = engineId };
        foreach (var t in read.Tables.Values.OrderBy(t => t.Schema).ThenBy(t => t.Name))
        {
            var pk = new HashSet<string>(t.Indexes.Where(i => i.IsPrimaryKey).SelectMany(i => i.KeyColumns).Select(Strip), StringComparer.OrdinalIgnoreCase);
            var mt = new ModelTable { Schema = string.IsNullOrEmpty(t.Schema) ? "dbo" : t.Schema, Name = t.Name, Description = t.Description };
            foreach (var c in t.Columns.OrderBy(c => c.OrdinalPosition))
            {
                var type = TypeCanonicalizer.ToCanonical(c.DataType, engineId);
                mt.Columns.Add(new ModelColumn
                {
                    Name = c.Name,
                    DataType = type,
                    IsPrimaryKey = pk.Contains(c.Name),
                    IsNullable = c.IsNullable,
                    Ordinal = c.OrdinalPosition,
                    IsIdentity = c.IsIdentity,
                    DefaultValue = DefaultCanonicalizer.ToCanonical(c.DefaultDefinition, type, engineId),
                    Description = c.Description
                });
            }
            foreach (var ix in t.Indexes.Where(i => !i.IsPrimaryKey))
                mt.Indexes.Add(new ModelIndex
                {
                    Name = ix.Name,
                    IsUnique = ix.IsUnique,
                    Columns = ix.KeyColumns.Select(k => Regex.Replace(k.Trim(), @"\s+ASC$", "", RegexOptions.IgnoreCase)).ToList()
                });
            // Oracle reports NOT NULL columns as "COL IS NOT NULL" checks; the column flag already holds them.
            foreach (var ck in t.CheckConstraints.Where(k => !(platform == DbPlatform.Oracle && OracleNotNullCheck.IsMatch(k.Definition ?? ""))))
                mt.Checks.Add(new ModelCheck { Name = ck.Name, Expression = ExpressionCanonicalizer.ToCanonical(ck.Definition, engineId) });
            foreach (var fk in t.ForeignKeys)
                mt.ForeignKeys.Add(new ModelForeignKey
                {
                    Name = fk.Name,
                    RefSchema = fk.ReferencedSchema,
                    RefTable = fk.ReferencedTable,
                    Columns = fk.Columns.ToList(),
                    RefColumns = fk.ReferencedColumns.ToList()
                });
            model.Tables.Add(mt);
        }
        foreach (var v in read.Views.Values.OrderBy(v => v.Schema).ThenBy(v => v.Name))
            model.Views.Add(new ModelView { Schema = string.IsNullOrEmpty(v.Schema) ? "dbo" : v.Schema, Name = v.Name, Definition = RepoDdlBuilder.StripViewHeader(v.Definition ?? "").Trim() });

        string? warning = read.ReadWarnings.Count > 0 ? "Not read: " + string.Join("; ", read.ReadWarnings) + "." : null;
        return (model, warning);
    }
}
