/*
 * Imports a JSON model file as a brand-new project and declares the private data shapes and static
 * helpers that the rest of the partial class shares. Input whose root object carries the expected
 * Format marker is deserialized as ModelFileV2; anything else goes to the legacy importer. The
 * new-format path inserts the project row, then domains (recording old-to-new ids), then the
 * table/view snapshot using that id map, then group boxes and optional naming rules. All of these
 * inserts share one connection and transaction and are committed together at the end. The trailing
 * helpers resolve catalog tables by name and normalize column lists and identifiers for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SQLPlanner.Models;
using SQLPlanner.Modeling;

namespace SQLPlanner.Services
{
    public partial class DataModelerService : IDataModelerService
    {
        public async Task<IdResult> ImportProjectAsync(string json, string userId)
        {
            // Blank or whitespace-only input is rejected before any parsing, so it never reaches
            // the legacy importer.
            if (string.IsNullOrWhiteSpace(json)) return new IdResult { Message = "The file is empty." };
            ModelFileV2? file = null;
            try
            {
                // The document is parsed only to inspect the root; the typed deserialization below
                // reads the raw string again.
                using var doc = JsonDocument.Parse(json);
                // Only a root object whose Format property is a string equal to ModelFileFormat
                // counts as the new format. Arrays, objects without Format, and non-string or
                // different Format values all leave file null.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("Format", out var fmt)
                    && fmt.ValueKind == JsonValueKind.String
                    && fmt.GetString() == ModelFileFormat)
                {
                    // Uses default serializer options, so property names must match ModelFileV2's
                    // casing. Properties missing from the JSON keep the class defaults. A
                    // JsonException thrown here is caught below just like a parse failure.
                    file = JsonSerializer.Deserialize<ModelFileV2>(json);
                }
            }
            catch (JsonException) { return new IdResult { Message = "This is not a SQL Planner model file (the JSON could not be read)." }; }

            // Valid JSON that lacks the new-format marker is handed over whole to the legacy
            // import path, and its result is returned unchanged.
            if (file == null)
                return await ImportLegacyProjectAsync(json, userId);

            var result = new IdResult();
            try
            {
                // Versions up to 2 are accepted. A file that omits Version gets the class default
                // of 2 and passes. For example, Version 3 returns this message before any
                // connection or transaction is opened.
                if (file.Version > 2) { result.Message = "This model file was written by a newer version of SQL Planner (format v" + file.Version + ")."; return result; }
                // Every command below is bound to this connection and transaction, so a failure
                // anywhere leaves nothing committed.
                using var conn = Open();
                using var tx = (SqlTransaction)await conn.BeginTransactionAsync();

                using var pcmd = new SqlCommand(
                    "INSERT INTO dbo.Diagram_Projects (ProjectName, DBType, OwnerUserId, CreatedDate, ModifiedDate)\n" +
                    "                  OUTPUT INSERTED.ProjectID VALUES (@N, @T, @U, SYSUTCDATETIME(), SYSUTCDATETIME());", conn, tx);
                // For example, "Sales " becomes "Sales (imported)", and a blank name becomes
                // "Imported Model".
                var name = string.IsNullOrWhiteSpace(file.ProjectName) ? "Imported Model" : file.ProjectName.Trim() + " (imported)";
                // The added suffix can push a long name past 400 characters, so it is cut to fit
                // the parameter size.
                pcmd.Parameters.Add("@N", SqlDbType.NVarChar, 400).Value = name.Length > 400 ? name.Substring(0, 400) : name;
                // The file's DBType is stored as the Id of the catalog entry that
                // DbEngineCatalog.Get returns for it, not as the raw string from the file.
                pcmd.Parameters.Add("@T", SqlDbType.NVarChar, 100).Value = DbEngineCatalog.Get(file.DBType).Id;
                // A null userId is written as SQL NULL rather than left unassigned.
                pcmd.Parameters.Add("@U", SqlDbType.NVarChar, 256).Value = (object?)userId ?? DBNull.Value;
                // OUTPUT INSERTED.ProjectID returns the new identity in the same round trip, and
                // every child row below is keyed to it.
                var projectId = (int)(await pcmd.ExecuteScalarAsync())!;

                // Domains first, so the tables remap old DomainIDs.
                var domainMap = new Dictionary<int, int>();
                // Each file domain gets a fresh row. For example, a file DomainID of 7 inserted as
                // row 42 records domainMap[7] = 42. If two domains share a file id, both rows are
                // inserted but the later one wins in the map.
                foreach (var d in file.Domains)
                {
                    using var dcmd = new SqlCommand(
                        "INSERT INTO dbo.Diagram_Domains (ProjectID, DomainName, DataType, DefaultValue, Description)\n" +
                        "                      OUTPUT INSERTED.DomainID VALUES (@P, @N, @T, @D, @S);", conn, tx);
                    dcmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    // Missing names and types fall back to "Domain" and "int", while a missing
                    // default or description is stored as NULL.
                    dcmd.Parameters.Add("@N", SqlDbType.NVarChar, 256).Value = d.DomainName ?? "Domain";
                    dcmd.Parameters.Add("@T", SqlDbType.NVarChar, 256).Value = d.DataType ?? "int";
                    dcmd.Parameters.Add("@D", SqlDbType.NVarChar, 512).Value = (object?)d.DefaultValue ?? DBNull.Value;
                    dcmd.Parameters.Add("@S", SqlDbType.NVarChar, 1024).Value = (object?)d.Description ?? DBNull.Value;
                    domainMap[d.DomainID] = (int)(await dcmd.ExecuteScalarAsync())!;
                }

                // Must run after the domain loop, because the snapshot's column domain references
                // are translated through domainMap.
                await WriteSnapshotAsync(conn, tx, projectId, file.Model, domainMap);

                // Group boxes carry no ids that other rows refer to, so they are inserted without
                // any mapping.
                foreach (var g in file.Groups)
                {
                    using var gcmd = new SqlCommand(
                        "INSERT INTO dbo.Diagram_Groups (ProjectID, Label, ColorHex, X_Position, Y_Position, Width, Height)\n" +
                        "                      VALUES (@P, @L, @C, @X, @Y, @W, @H);", conn, tx);
                    gcmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    gcmd.Parameters.Add("@L", SqlDbType.NVarChar, 256).Value = (object?)g.Label ?? DBNull.Value;
                    gcmd.Parameters.Add("@C", SqlDbType.NVarChar, 32).Value = (object?)g.ColorHex ?? DBNull.Value;
                    gcmd.Parameters.Add("@X", SqlDbType.Int).Value = g.X; gcmd.Parameters.Add("@Y", SqlDbType.Int).Value = g.Y;
                    // A zero or negative size falls back to 300 wide and 200 high, so a box never
                    // has an empty area.
                    gcmd.Parameters.Add("@W", SqlDbType.Int).Value = g.Width <= 0 ? 300 : g.Width;
                    gcmd.Parameters.Add("@H", SqlDbType.Int).Value = g.Height <= 0 ? 200 : g.Height;
                    await gcmd.ExecuteNonQueryAsync();
                }

                // When the file has no NamingRules object, no naming-rules row is written for the
                // project.
                if (file.NamingRules != null)
                {
                    var r = file.NamingRules;
                    using var rcmd = new SqlCommand(
                        "INSERT INTO dbo.Diagram_NamingRules (ProjectID, TableCase, ColumnCase, TablePrefix, ViewPrefix, IndexPrefix, FkPrefix, DisallowSpaces, MaxLen)\n" +
                        "                      VALUES (@P, @TC, @CC, @TP, @VP, @IP, @FP, @DS, @ML);", conn, tx);
                    rcmd.Parameters.Add("@P", SqlDbType.Int).Value = projectId;
                    // Missing case settings become "Any" and missing prefixes become empty strings
                    // rather than NULL.
                    rcmd.Parameters.Add("@TC", SqlDbType.NVarChar, 32).Value = r.TableCase ?? "Any";
                    rcmd.Parameters.Add("@CC", SqlDbType.NVarChar, 32).Value = r.ColumnCase ?? "Any";
                    rcmd.Parameters.Add("@TP", SqlDbType.NVarChar, 64).Value = r.TablePrefix ?? "";
                    rcmd.Parameters.Add("@VP", SqlDbType.NVarChar, 64).Value = r.ViewPrefix ?? "";
                    rcmd.Parameters.Add("@IP", SqlDbType.NVarChar, 64).Value = r.IndexPrefix ?? "";
                    rcmd.Parameters.Add("@FP", SqlDbType.NVarChar, 64).Value = r.FkPrefix ?? "";
                    rcmd.Parameters.Add("@DS", SqlDbType.Bit).Value = r.DisallowSpaces;
                    // A zero or negative MaxLen is stored as 128.
                    rcmd.Parameters.Add("@ML", SqlDbType.Int).Value = r.MaxLen <= 0 ? 128 : r.MaxLen;
                    await rcmd.ExecuteNonQueryAsync();
                }

                // The result is filled in only after a successful commit.
                await tx.CommitAsync();
                result.Id = projectId; result.Success = true;
                // The counts describe the file's contents, not rows read back from the database.
                // For example, this gives "Imported 3 table(s), 1 view(s) and 2 domain(s)."
                result.Message = "Imported " + file.Model.Tables.Count + " table(s), " + file.Model.Views.Count + " view(s) and " + file.Domains.Count + " domain(s).";
            }
            catch (Exception ex) { result.Success = false; result.Message = ex.Message; _logger.LogError(ex, "Error importing model file."); }
            return result;
        }

        private static readonly object _schemaLock = new();
        /// <summary>
        /// Matches a whole check expression that is just an identifier, optionally double-quoted,
        /// followed by IS NOT NULL in any case. For example, "\"EMP_ID\" IS NOT NULL" and "id is
        /// not null" match, but "a &gt; 0 AND b IS NOT NULL" does not.
        /// </summary>
        private static readonly Regex OracleNotNullCheck = new Regex(
            @"^\s*""?[A-Za-z0-9_$#]+""?\s+IS\s+NOT\s+NULL\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive set of words that occur inside multi-word SQL type names, such as
        /// "double precision", "character varying" or "timestamp with time zone".
        /// </summary>
        private static readonly HashSet<string> TypeTailWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "varying", "precision", "with", "without", "time", "zone", "local", "unsigned", "signed",
            "zerofill", "raw", "day", "year", "to", "second", "month",
        };

        private static readonly Dictionary<string, string> ProjectOfSql = new(StringComparer.OrdinalIgnoreCase)
        {
            ["project"] = "SELECT ProjectID FROM dbo.Diagram_Projects WHERE ProjectID = @I;",
            ["table"] = "SELECT ProjectID FROM dbo.Diagram_Tables WHERE TableID = @I;",
            ["column"] = "SELECT t.ProjectID FROM dbo.Diagram_Columns c JOIN dbo.Diagram_Tables t ON t.TableID = c.TableID WHERE c.ColumnID = @I;",
            ["relationship"] = "SELECT ProjectID FROM dbo.Diagram_Relationships WHERE RelID = @I;",
            ["comment"] = "SELECT ProjectID FROM dbo.Diagram_Comments WHERE CommentID = @I;",
            ["group box"] = "SELECT ProjectID FROM dbo.Diagram_Groups WHERE GroupID = @I;",
            ["subject area"] = "SELECT ProjectID FROM dbo.Diagram_SubjectAreas WHERE AreaID = @I;",
            ["domain"] = "SELECT ProjectID FROM dbo.Diagram_Domains WHERE DomainID = @I;",
            ["view"] = "SELECT ProjectID FROM dbo.Diagram_Views WHERE ViewID = @I;",
            ["checkpoint"] = "SELECT ProjectID FROM dbo.Diagram_Checkpoints WHERE CheckpointID = @I;",
            ["index"] = "SELECT t.ProjectID FROM dbo.Diagram_Indexes i JOIN dbo.Diagram_Tables t ON t.TableID = i.TableID WHERE i.IndexID = @I;",
            ["check"] = "SELECT t.ProjectID FROM dbo.Diagram_Checks k JOIN dbo.Diagram_Tables t ON t.TableID = k.TableID WHERE k.CheckID = @I;",
        };

        /// <summary>
        /// The four relationship cardinality names, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> Cardinalities = new(StringComparer.OrdinalIgnoreCase)
        {
            "OneToMany", "OneToOne", "OneToZeroOrOne", "OneToOneOrMany",
        };

        /// <summary>
        /// Accepts a type name that starts with a letter and may contain letters, digits,
        /// underscores and spaces. It allows an optional "(max)", "(n)" or "(n,m)" suffix and an
        /// optional trailing "[]". For example, "nvarchar(max)", "decimal(18, 2)", "int[]" and
        /// "double precision" pass, while "int;" fails.
        /// </summary>
        private static readonly Regex TypeShape = new Regex(
            @"^[A-Za-z][A-Za-z0-9_ ]*(\(\s*(max|\d+)\s*(,\s*\d+\s*)?\))?(\s*\[\])?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly JsonSerializerOptions ModelFileJson = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// The new-format file shape. Its initializers supply defaults for any property a file
        /// omits, except NamingRules, which stays null when absent.
        /// </summary>
        private class ModelFileV2
        {
            public string Format { get; set; } = "SQLPlanner.DataModel";
            public int Version { get; set; } = 2;
            public string ProjectName { get; set; } = "";
            public string DBType { get; set; } = "SqlServer";
            public DateTime ExportedUtc { get; set; } = DateTime.UtcNow;
            public SnapModel Model { get; set; } = new SnapModel();
            public List<DomainDto> Domains { get; set; } = new List<DomainDto>();
            public List<GroupDto> Groups { get; set; } = new List<GroupDto>();
            public NamingRulesDto NamingRules { get; set; }
        }
        private class RptTable
        {
            public int TableID;
            public string Schema = "dbo";
            public string Name = "";
            public string Definition = "";
            public List<RptCol> Columns = new List<RptCol>();
            public List<string> Indexes = new List<string>();
            public List<string> Checks = new List<string>();
            public List<string> ForeignKeys = new List<string>();
        }
        private class DiscTable
        {
            public int Id;
            public string Schema = "dbo";
            public string Name = "";
            public List<DiscCol> Cols = new List<DiscCol>();
        }
        private class DiscCol { public int Id; public string Name = ""; public bool Pk, Fk; }
        private class RptCol
        {
            public string Name = "";
            public string Type = "";
            public bool Pk, Fk, Nullable;
            public int Ordinal;
            public string Default = "";
            public string Description = "";
        }
        private class CmpTable
        {
            public int TableID;
            public string Schema = "dbo";
            public string Name = "";
            /// <summary>
            /// Columns are keyed by name ignoring case, so "ID" and "id" land on the same entry.
            /// </summary>
            public Dictionary<string, CmpCol> Cols = new Dictionary<string, CmpCol>(StringComparer.OrdinalIgnoreCase);
        }
        private class CmpCol
        {
            public int ColumnID;
            public string Name = "";
            public string Type = "";
            public bool Pk, Nullable;
            public int Ordinal;
            public string DefaultValue;
        }
        private class PTable
        {
            public string Schema = "dbo"; public string Name = "";
            public List<PCol> Cols = new List<PCol>();
            public List<string> PkCols = new List<string>();
            public List<PIdx> Idx = new List<PIdx>();
            public List<PChk> Chk = new List<PChk>();
            public List<PFk> Fks = new List<PFk>();
            public string Descr;
        }

        private class PCol { public string Name = ""; public string Type = "int"; public bool NotNull, Pk; public string Default, Descr; public bool Identity; }
        private class PIdx { public string Name; public bool Unique; public string Cols = ""; }
        private class PChk { public string Name; public string Expr = ""; }
        private class PFk { public string Name; public List<string> Cols = new List<string>(); public string RefTable = ""; public List<string> RefCols = new List<string>(); }

        private class PView { public string Schema = "dbo"; public string Name = ""; public string Body = ""; }

        /// <summary>
        /// The model payload of the file. Its Tables and Views counts feed the import summary
        /// message.
        /// </summary>
        private class SnapModel
        {
            public List<SnapTable> Tables { get; set; } = new List<SnapTable>();
            public List<SnapRel> Rels { get; set; } = new List<SnapRel>();
            public List<SnapComment> Comments { get; set; } = new List<SnapComment>();
            public List<SnapArea> Areas { get; set; } = new List<SnapArea>();
            public List<SnapView> Views { get; set; } = new List<SnapView>();
        }
        private class SnapComment { public int X { get; set; } public int Y { get; set; } public int W { get; set; } public int H { get; set; } public string Text { get; set; } = ""; }
        private class SnapArea { public string Name { get; set; } = ""; public List<int> Tids { get; set; } = new List<int>(); }
        private class SnapView { public string Schema { get; set; } = "dbo"; public string Name { get; set; } = ""; public string Def { get; set; } = ""; public int X { get; set; } public int Y { get; set; } }
        private class SnapTable { public int Id { get; set; } public string Schema { get; set; } = "dbo"; public string Name { get; set; } = ""; public string Def { get; set; } = ""; public int X { get; set; } public int Y { get; set; } public int W { get; set; } public List<SnapCol> Cols { get; set; } = new List<SnapCol>(); public List<SnapIdx> Idx { get; set; } = new List<SnapIdx>(); public List<SnapChk> Chk { get; set; } = new List<SnapChk>(); }
        private class SnapCol
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public bool Pk { get; set; }
            public bool Fk { get; set; }
            public bool Nul { get; set; }
            public int Ord { get; set; }
            public string Defv { get; set; }
            public string Descr { get; set; }
            public int? Dom { get; set; }
            public bool Ident { get; set; }
        }
        private class SnapIdx { public bool Uniq { get; set; } public string Name { get; set; } = ""; public string Cols { get; set; } = ""; }
        private class SnapChk { public string Name { get; set; } = ""; public string Expr { get; set; } = ""; }
        private class SnapRel
        {
            public int Pt { get; set; } public int Ft { get; set; }
            public int? Pc { get; set; } public int? Fc { get; set; }
            public bool Ident { get; set; }
            /// <summary>
            /// Defaults to "OneToMany" when the JSON has no value, which is one of the names in
            /// Cardinalities.
            /// </summary>
            public string Card { get; set; } = "OneToMany";
            public string Cn { get; set; }
        }

        /// <summary>
        /// A shape that identifies tables and columns by integer Key values. XRel refers to both
        /// ends of a relationship through those keys.
        /// </summary>
        private class XProject
        {
            public string ProjectName { get; set; }
            public string DBType { get; set; }
            public List<XTable> Tables { get; set; } = new List<XTable>();
            public List<XRel> Relationships { get; set; } = new List<XRel>();
            public List<XComment> Comments { get; set; } = new List<XComment>();
        }
        private class XTable
        {
            public int Key { get; set; }
            public string Schema { get; set; }
            public string Name { get; set; }
            public int X { get; set; } public int Y { get; set; } public int Width { get; set; }
            public List<XColumn> Columns { get; set; } = new List<XColumn>();
        }
        private class XColumn
        {
            public int Key { get; set; }
            public string Name { get; set; }
            public string DataType { get; set; }
            public bool IsPk { get; set; } public bool IsFk { get; set; } public bool IsNullable { get; set; }
            public int Ordinal { get; set; }
        }
        private class XRel
        {
            public int PrimaryTableKey { get; set; } public int PrimaryColumnKey { get; set; }
            public int ForeignTableKey { get; set; } public int ForeignColumnKey { get; set; }
            public bool IsIdentifying { get; set; }
            public string Cardinality { get; set; }
            public string ConstraintName { get; set; }
        }
        private class XComment
        {
            public string Text { get; set; }
            public int X { get; set; } public int Y { get; set; } public int Width { get; set; } public int Height { get; set; }
        }

        /// <summary>Catalog table by exact or bare name.</summary>
        private static PTable? Find(string qualified, Dictionary<string, PTable> byKey)
        {
            // Tries the schema-qualified key s + "." + n first, then the bare name n. It returns
            // null when neither is present, and key casing follows the dictionary's comparer.
            SplitQualified(qualified, out var s, out var n);
            if (!byKey.TryGetValue(s + "." + n, out var hit) && !byKey.TryGetValue(n, out hit)) return null;
            return hit;
        }

        /// <summary>
        /// Trims the name and drops one trailing ASC or DESC in any case. For example, " Name desc"
        /// becomes "Name". A null input yields an empty string.
        /// </summary>
        internal static string Strip(string n) { return Regex.Replace((n ?? "").Trim(), "\\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase); }
        /// <summary>
        /// Builds an order-insensitive key for a column list: each entry is trimmed, has any
        /// ASC/DESC removed and is lowercased, then all entries are sorted and comma-joined. For
        /// example, ["b DESC", " A"] becomes "a,b". Null entries count as empty strings.
        /// </summary>
        internal static string Canon(IEnumerable<string> cols) { return string.Join(",", cols.Select(c => Regex.Replace((c ?? "").Trim(), "\\s+(ASC|DESC)$", "", RegexOptions.IgnoreCase).ToLowerInvariant()).OrderBy(c => c)); }
        /// <summary>
        /// Only underscores are removed before lowercasing. For example, "Order_ID" becomes
        /// "orderid", but other punctuation and spaces are kept.
        /// </summary>
        internal static string Alnum(string s) { return (s ?? "").Replace("_", "").ToLowerInvariant(); }
    }
}
