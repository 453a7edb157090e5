/*
 * Serializes a SchemaModel into an indented XML snapshot string and rebuilds a fresh SchemaModel
 * from such a string. Save writes a SchemaSnapshot root with platform, database and timestamp
 * attributes, then fixed sections: tables with their columns, indexes, foreign keys and checks,
 * then eight module groups, sequences, synonyms and principals. Load checks the root name and
 * reads each section back into the model's dictionaries, keyed by lower-cased qualified name.
 * Flags travel as "1"/"0", and null or empty strings are left out entirely, so the reader maps
 * absent attributes back to null or a default. The platform is handed back through an out
 * parameter, not through the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Text;

namespace SchemaComparison.Engine
{
    public static class SchemaSnapshot
    {
        public const string FileExtension = ".schemasnapshot.xml";

        /// <summary>
        /// Returns the whole document as a string; Load reads back platform and database but
        /// neither the version nor the createdUtc attribute.
        /// </summary>
        public static string Save(SchemaModel model, string platform)
        {
            var sb = new StringBuilder();
            // Because the writer targets a StringBuilder, the XML declaration it emits names
            // UTF-16 as the encoding.
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false };
            // The using block must close before sb.ToString() runs, because disposing the writer
            // flushes any buffered output and closes open elements.
            using (var w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement("SchemaSnapshot");
                w.WriteAttributeString("version", "1");
                // Written directly rather than through Attr, so the attribute is always present,
                // as an empty string when platform is null.
                w.WriteAttributeString("platform", platform ?? "");
                w.WriteAttributeString("database", model.DatabaseName ?? "");
                w.WriteAttributeString("createdUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

                w.WriteStartElement("Tables");
                // Dictionary keys are not written; Load recomputes them from each table's schema
                // and name.
                foreach (var t in model.Tables.Values)
                    WriteTable(w, t);
                w.WriteEndElement();

                WriteModules(w, "Views", model.Views);
                WriteModules(w, "Procedures", model.Procedures);
                WriteModules(w, "Functions", model.Functions);
                WriteModules(w, "Triggers", model.Triggers);
                WriteModules(w, "MaterializedViews", model.MaterializedViews);
                WriteModules(w, "Packages", model.Packages);
                WriteModules(w, "UserDefinedTypes", model.UserDefinedTypes);
                WriteModules(w, "DbLevelObjects", model.DbLevelObjects);

                w.WriteStartElement("Sequences");
                foreach (var s in model.Sequences.Values)
                {
                    w.WriteStartElement("Sequence");
                    // Sequence values are already strings and are written unchanged; any that are
                    // null or empty are omitted.
                    Attr(w, "schema", s.Schema); Attr(w, "name", s.Name); Attr(w, "dataType", s.DataType);
                    Attr(w, "start", s.StartValue); Attr(w, "increment", s.Increment);
                    Attr(w, "min", s.MinValue); Attr(w, "max", s.MaxValue);
                    // The "1"/"0" form is never empty, so Attr always writes it; Load treats
                    // anything but "1" as false.
                    Attr(w, "cycling", s.IsCycling ? "1" : "0");
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("Synonyms");
                foreach (var s in model.Synonyms.Values)
                {
                    w.WriteStartElement("Synonym");
                    Attr(w, "schema", s.Schema); Attr(w, "name", s.Name); Attr(w, "base", s.BaseObject);
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("Principals");
                foreach (var p in model.Principals.Values)
                {
                    w.WriteStartElement("Principal");
                    Attr(w, "name", p.Name); Attr(w, "type", p.PrincipalType); Attr(w, "defaultSchema", p.DefaultSchema);
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one Table element whose child elements appear in a fixed order: all Column, then
        /// Index, then ForeignKey, then Check elements.
        /// </summary>
        private static void WriteTable(XmlWriter w, TableModel t)
        {
            w.WriteStartElement("Table");
            Attr(w, "schema", t.Schema); Attr(w, "name", t.Name);
            Attr(w, "fileGroup", t.FileGroup); Attr(w, "description", t.Description);
            Attr(w, "temporal", t.IsTemporal ? "1" : "0");

            foreach (var c in t.Columns)
            {
                w.WriteStartElement("Column");
                // The ordinal is stored explicitly, and Load also adds columns in document order,
                // so both the list order and the stored position survive a round trip.
                Attr(w, "name", c.Name); Attr(w, "ordinal", c.OrdinalPosition.ToString(CultureInfo.InvariantCulture));
                Attr(w, "dataType", c.DataType); Attr(w, "nullable", c.IsNullable ? "1" : "0");
                Attr(w, "identity", c.IsIdentity ? "1" : "0");
                // Seed and increment are written for every column, identity or not, as
                // invariant-culture numbers such as "1" or "-5".
                Attr(w, "seed", c.IdentitySeed.ToString(CultureInfo.InvariantCulture));
                Attr(w, "increment", c.IdentityIncrement.ToString(CultureInfo.InvariantCulture));
                Attr(w, "computed", c.IsComputed ? "1" : "0");
                Attr(w, "computedDef", c.ComputedDefinition);
                Attr(w, "default", c.DefaultDefinition); Attr(w, "defaultName", c.DefaultConstraintName);
                Attr(w, "collation", c.Collation); Attr(w, "description", c.Description);
                w.WriteEndElement();
            }

            foreach (var i in t.Indexes)
            {
                w.WriteStartElement("Index");
                Attr(w, "name", i.Name); Attr(w, "unique", i.IsUnique ? "1" : "0");
                Attr(w, "pk", i.IsPrimaryKey ? "1" : "0"); Attr(w, "clustered", i.IsClustered ? "1" : "0");
                Attr(w, "filter", i.FilterDefinition);
                Attr(w, "padIndex", i.PadIndex ? "1" : "0");
                Attr(w, "statsNoRecompute", i.StatisticsNoRecompute ? "1" : "0");
                Attr(w, "ignoreDupKey", i.IgnoreDupKey ? "1" : "0");
                // Load reads rowLocks and pageLocks as true unless the value is exactly "0", while
                // the other index flags read as false unless "1".
                Attr(w, "rowLocks", i.AllowRowLocks ? "1" : "0");
                Attr(w, "pageLocks", i.AllowPageLocks ? "1" : "0");
                Attr(w, "fillFactor", i.FillFactor.ToString(CultureInfo.InvariantCulture));
                Attr(w, "fileGroup", i.FileGroup);
                Attr(w, "disabled", i.IsDisabled ? "1" : "0");
                // Key and Include column names become child elements in list order, so their order
                // survives a round trip.
                foreach (var k in i.KeyColumns) w.WriteElementString("Key", k);
                foreach (var k in i.IncludedColumns) w.WriteElementString("Include", k);
                w.WriteEndElement();
            }

            foreach (var fk in t.ForeignKeys)
            {
                w.WriteStartElement("ForeignKey");
                Attr(w, "name", fk.Name); Attr(w, "refSchema", fk.ReferencedSchema);
                Attr(w, "refTable", fk.ReferencedTable); Attr(w, "onDelete", fk.OnDelete); Attr(w, "onUpdate", fk.OnUpdate);
                // Local and referenced columns are written as two separate lists; pairing them
                // depends only on their positions within each list.
                foreach (var c in fk.Columns) w.WriteElementString("Col", c);
                foreach (var c in fk.ReferencedColumns) w.WriteElementString("RefCol", c);
                w.WriteEndElement();
            }

            foreach (var ck in t.CheckConstraints)
            {
                w.WriteStartElement("Check");
                Attr(w, "name", ck.Name);
                // A null definition is written as empty CDATA, so it comes back from Load as an
                // empty string rather than null.
                w.WriteCData(ck.Definition ?? "");
                w.WriteEndElement();
            }

            w.WriteEndElement();
        }

        /// <summary>
        /// Always writes the group element, even when the dictionary is empty, with one Module
        /// element per entry holding the definition as CDATA.
        /// </summary>
        private static void WriteModules(XmlWriter w, string element, Dictionary<string, ModuleModel> modules)
        {
            w.WriteStartElement(element);
            foreach (var m in modules.Values)
            {
                w.WriteStartElement("Module");
                Attr(w, "schema", m.Schema); Attr(w, "name", m.Name);
                w.WriteCData(m.Definition ?? "");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Skipping null and empty values means both read back as absent; NullIfEmpty then turns
        /// them into null, while fields read with plain GetAttribute, such as names, come back as
        /// "".
        /// </summary>
        private static void Attr(XmlWriter w, string name, string value)
        {
            if (!string.IsNullOrEmpty(value)) w.WriteAttributeString(name, value);
        }

        /// <summary>
        /// LoadXml throws on malformed XML; a well-formed document whose root is not SchemaSnapshot
        /// raises InvalidDataException instead.
        /// </summary>
        public static SchemaModel Load(string xml, out string platform)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var root = doc.DocumentElement;
            if (root == null || root.Name != "SchemaSnapshot")
                throw new System.IO.InvalidDataException("Not a schema snapshot file.");
            // GetAttribute returns "" when the attribute is absent, so an old or hand-made file
            // yields an empty platform, not null.
            platform = root.GetAttribute("platform");
            var model = new SchemaModel { DatabaseName = root.GetAttribute("database") };

            // Keys are lower-cased so lookups ignore case; two tables whose names differ only in
            // case collapse, and the later one wins.
            foreach (XmlElement te in Select(root, "Tables/Table"))
            {
                var t = ReadTable(te);
                model.Tables[t.QualifiedName.ToLowerInvariant()] = t;
            }

            ReadModules(root, "Views", DbObjectKind.View, model.Views);
            ReadModules(root, "Procedures", DbObjectKind.StoredProcedure, model.Procedures);
            ReadModules(root, "Functions", DbObjectKind.Function, model.Functions);
            // Only triggers, and only when the platform equals "PostgreSql" ignoring case, get
            // table-qualified keys; every other group uses the module's own qualified name.
            ReadModules(root, "Triggers", DbObjectKind.Trigger, model.Triggers,
                string.Equals(platform, "PostgreSql", StringComparison.OrdinalIgnoreCase));
            ReadModules(root, "MaterializedViews", DbObjectKind.MaterializedView, model.MaterializedViews);
            ReadModules(root, "Packages", DbObjectKind.Package, model.Packages);
            ReadModules(root, "UserDefinedTypes", DbObjectKind.UserDefinedType, model.UserDefinedTypes);
            ReadModules(root, "DbLevelObjects", DbObjectKind.DbLevelObject, model.DbLevelObjects);

            foreach (XmlElement se in Select(root, "Sequences/Sequence"))
            {
                var s = new SequenceModel
                {
                    Schema = se.GetAttribute("schema"), Name = se.GetAttribute("name"),
                    DataType = NullIfEmpty(se.GetAttribute("dataType")),
                    StartValue = NullIfEmpty(se.GetAttribute("start")), Increment = NullIfEmpty(se.GetAttribute("increment")),
                    MinValue = NullIfEmpty(se.GetAttribute("min")), MaxValue = NullIfEmpty(se.GetAttribute("max")),
                    IsCycling = se.GetAttribute("cycling") == "1"
                };
                model.Sequences[s.QualifiedName.ToLowerInvariant()] = s;
            }

            foreach (XmlElement se in Select(root, "Synonyms/Synonym"))
            {
                var s = new SynonymModel
                {
                    Schema = se.GetAttribute("schema"), Name = se.GetAttribute("name"),
                    BaseObject = NullIfEmpty(se.GetAttribute("base"))
                };
                model.Synonyms[s.QualifiedName.ToLowerInvariant()] = s;
            }

            foreach (XmlElement se in Select(root, "Principals/Principal"))
            {
                var p = new PrincipalModel
                {
                    Name = se.GetAttribute("name"), PrincipalType = NullIfEmpty(se.GetAttribute("type")),
                    DefaultSchema = NullIfEmpty(se.GetAttribute("defaultSchema"))
                };
                // Principals are keyed the same way as the other objects, by their lower-cased
                // QualifiedName.
                model.Principals[p.QualifiedName.ToLowerInvariant()] = p;
            }

            return model;
        }

        /// <summary>
        /// Schema goes through NullIfEmpty but Name does not, so a table written without a schema
        /// reads back with a null Schema.
        /// </summary>
        private static TableModel ReadTable(XmlElement te)
        {
            var t = new TableModel
            {
                Schema = NullIfEmpty(te.GetAttribute("schema")), Name = te.GetAttribute("name"),
                FileGroup = NullIfEmpty(te.GetAttribute("fileGroup")),
                Description = NullIfEmpty(te.GetAttribute("description")),
                IsTemporal = te.GetAttribute("temporal") == "1"
            };

            // Children returns only direct child elements with the exact name, in document order,
            // so columns are added in the order they were written.
            foreach (var ce in Children(te, "Column"))
            {
                var c = new ColumnModel
                {
                    Name = ce.GetAttribute("name"), OrdinalPosition = ToInt(ce.GetAttribute("ordinal")),
                    DataType = NullIfEmpty(ce.GetAttribute("dataType")),
                    IsNullable = ce.GetAttribute("nullable") == "1",
                    IsIdentity = ce.GetAttribute("identity") == "1",
                    IdentitySeed = ToLong(ce.GetAttribute("seed")), IdentityIncrement = ToLong(ce.GetAttribute("increment")),
                    IsComputed = ce.GetAttribute("computed") == "1",
                    ComputedDefinition = NullIfEmpty(ce.GetAttribute("computedDef")),
                    DefaultDefinition = NullIfEmpty(ce.GetAttribute("default")),
                    DefaultConstraintName = NullIfEmpty(ce.GetAttribute("defaultName")),
                    Collation = NullIfEmpty(ce.GetAttribute("collation")),
                    Description = NullIfEmpty(ce.GetAttribute("description"))
                };
                t.Columns.Add(c);
            }

            foreach (var ie in Children(te, "Index"))
            {
                var i = new IndexModel
                {
                    Name = NullIfEmpty(ie.GetAttribute("name")),
                    IsUnique = ie.GetAttribute("unique") == "1", IsPrimaryKey = ie.GetAttribute("pk") == "1",
                    IsClustered = ie.GetAttribute("clustered") == "1", FilterDefinition = NullIfEmpty(ie.GetAttribute("filter")),
                    PadIndex = ie.GetAttribute("padIndex") == "1", StatisticsNoRecompute = ie.GetAttribute("statsNoRecompute") == "1",
                    IgnoreDupKey = ie.GetAttribute("ignoreDupKey") == "1",
                    AllowRowLocks = ie.GetAttribute("rowLocks") != "0", AllowPageLocks = ie.GetAttribute("pageLocks") != "0",
                    FillFactor = ToInt(ie.GetAttribute("fillFactor")), FileGroup = NullIfEmpty(ie.GetAttribute("fileGroup")),
                    IsDisabled = ie.GetAttribute("disabled") == "1"
                };
                // InnerText of each Key or Include element is the column name exactly as written.
                foreach (var k in Children(ie, "Key")) i.KeyColumns.Add(k.InnerText);
                foreach (var k in Children(ie, "Include")) i.IncludedColumns.Add(k.InnerText);
                t.Indexes.Add(i);
            }

            foreach (var fe in Children(te, "ForeignKey"))
            {
                var fk = new ForeignKeyModel
                {
                    Name = NullIfEmpty(fe.GetAttribute("name")), ReferencedSchema = NullIfEmpty(fe.GetAttribute("refSchema")),
                    ReferencedTable = NullIfEmpty(fe.GetAttribute("refTable")), OnDelete = NullIfEmpty(fe.GetAttribute("onDelete")),
                    OnUpdate = NullIfEmpty(fe.GetAttribute("onUpdate"))
                };
                foreach (var c in Children(fe, "Col")) fk.Columns.Add(c.InnerText);
                foreach (var c in Children(fe, "RefCol")) fk.ReferencedColumns.Add(c.InnerText);
                t.ForeignKeys.Add(fk);
            }

            foreach (var ce in Children(te, "Check"))
                t.CheckConstraints.Add(new CheckConstraintModel { Name = NullIfEmpty(ce.GetAttribute("name")), Definition = ce.InnerText });

            return t;
        }

        /// <summary>
        /// Reads every Module under the named group into the target dictionary, stamping the given
        /// kind; later entries with an equal key overwrite earlier ones.
        /// </summary>
        private static void ReadModules(XmlElement root, string element, DbObjectKind kind, Dictionary<string, ModuleModel> into, bool keyByTable = false)
        {
            foreach (XmlElement me in Select(root, element + "/Module"))
            {
                var m = new ModuleModel
                {
                    Kind = kind,
                    Schema = NullIfEmpty(me.GetAttribute("schema")), Name = me.GetAttribute("name"),
                    Definition = me.InnerText
                };
                // The default key is the module's qualified name; it is replaced only when the
                // trigger-table match below succeeds.
                string key = m.QualifiedName;
                // PostgreSQL trigger names are unique per table only, so they are keyed
                // schema.table.name as PostgreSqlSchemaProvider reads them; the table comes from
                // the "ON [schema.]table" part of the definition.
                var on = keyByTable ? System.Text.RegularExpressions.Regex.Match(m.Definition ?? "", @"\bON\s+(?:(?:""(?:[^""]|"""")+""|\w+)\.)?(""(?:[^""]|"""")+""|\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) : null;
                // With keyByTable false, `on` is null; when no match is found, the key also stays
                // the qualified name.
                if (on != null && on.Success)
                {
                    string tbl = on.Groups[1].Value;
                    // Strips the outer quotes and undoubles inner ones, so "Order ""X""" becomes
                    // Order "X".
                    if (tbl.StartsWith("\"")) tbl = tbl.Substring(1, tbl.Length - 2).Replace("\"\"", "\"");
                    // Builds schema.table.name; for the earlier example this gives
                    // "public.orders.trg" before lower-casing, and a null Schema gives
                    // ".orders.trg".
                    key = m.Schema + "." + tbl + "." + m.Name;
                }
                into[key.ToLowerInvariant()] = m;

            }
        }

        /// <summary>
        /// Evaluates the XPath relative to root and yields only element nodes, so comments or text
        /// matching the path are skipped.
        /// </summary>
        private static IEnumerable<XmlElement> Select(XmlElement root, string path)
        {
            var nodes = root.SelectNodes(path);
            if (nodes == null) yield break;
            foreach (XmlNode n in nodes)
                if (n is XmlElement e) yield return e;
        }

        /// <summary>
        /// Unlike Select, this looks only at direct children and compares names exactly and
        /// case-sensitively.
        /// </summary>
        private static IEnumerable<XmlElement> Children(XmlElement parent, string name)
        {
            foreach (XmlNode n in parent.ChildNodes)
                if (n is XmlElement e && e.Name == name) yield return e;
        }

        /// <summary>
        /// Turns "" into null so that optional fields omitted by Attr read back as null.
        /// </summary>
        private static string? NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;
        /// <summary>
        /// Parses with the current culture's default integer rules and returns 0 on failure.
        /// </summary>
        private static int ToInt(string s) => int.TryParse(s, out var v) ? v : 0;
        /// <summary>
        /// Same as ToInt but for 64-bit identity seeds and increments, returning 0L on failure.
        /// </summary>
        private static long ToLong(string s) => long.TryParse(s, out var v) ? v : 0L;
    }
}
