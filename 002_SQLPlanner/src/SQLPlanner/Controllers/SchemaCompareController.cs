/*
 * Runs a four-step schema comparison wizard: choose a database platform, connect to a source and a
 * target server, pick two databases and options, then review the differences, download files or
 * deploy the sync script. Every request posts back and re-renders the single Index view, and
 * CurrentStep picks which step it shows. State between requests lives only in session strings
 * under the sc_ keys, mostly as JSON through SetJson and GetJson. LoadDatabases stores the
 * server-level connections; RunComparison stores everything later actions read: per-database
 * connections, options, diff, script units, definitions, risks, notes, labels and both schemas as
 * snapshots. Recompare, Definition, the downloads and Execute therefore need a finished comparison
 * first, and StartOver clears all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SchemaComparison.Engine;
using SQLPlanner.Models;
using SQLPlanner.Services;

namespace SQLPlanner.Controllers
{
    using ConnectionInfo = SchemaComparison.Engine.ConnectionInfo;
    /// <summary>
    /// Every action needs an authenticated user. Most failures set a message and re-render Index at
    /// the same or an earlier step rather than returning an error status.
    /// </summary>
    [Authorize]
    public class SchemaCompareController : Controller
    {
        /// <summary>
        /// Session keys. StartOver removes all seventeen of them, so any new key must also be added
        /// to its list or it will outlive a restart of the wizard.
        /// </summary>
        private const string KeySrcConn = "sc_src_conn";
        private const string KeyTgtConn = "sc_tgt_conn";
        private const string KeyReport = "sc_report";
        private const string KeyResult = "sc_result";
        private const string KeyUnits = "sc_units";
        private const string KeyHeader = "sc_header";
        private const string KeyDefs = "sc_defs";
        private const string KeySrcLabel = "sc_src_label";
        private const string KeyTgtLabel = "sc_tgt_label";
        /// <summary>
        /// Unlike KeySrcConn and KeyTgtConn, which are stored at step 2 and have no database
        /// chosen, these two hold the connections that were actually read, after any T2S swap.
        /// </summary>
        private const string KeySrcDbConn = "sc_src_dbconn";
        private const string KeyTgtDbConn = "sc_tgt_dbconn";
        private const string KeyOptions = "sc_options";
        private const string KeySrcSnapshot = "sc_src_snapshot";   // the loaded source schema, so it can be re-used without re-reading
        private const string KeyTgtSnapshot = "sc_tgt_snapshot";   // the loaded target schema, same reason
        private const string KeyRisks = "sc_risks";                // risk findings, re-shown when the page re-renders without re-comparing
        private const string KeyReadNotes = "sc_readnotes";        // source/target read warnings, same reason
        /// <summary>
        /// Holds bool.ToString() output, "True" or "False"; Recompare matches the exact text
        /// "True".
        /// </summary>
        private const string KeySrcFromSnapshot = "sc_src_is_snapshot";

        /// <summary>
        /// Used only by Index, to decide whether to show the registration popup.
        /// </summary>
        private readonly IWaitAnalysisService _waitService;
        private readonly ILogger<SchemaCompareController> _logger;

        public SchemaCompareController(IWaitAnalysisService waitService, ILogger<SchemaCompareController> logger)
        {
            _waitService = waitService;
            _logger = logger;
        }

        [HttpGet]
        public async Task<IActionResult> Index()
        {
            var model = new SchemaCompareViewModel();
            ApplyTechnologyUi(model);
            // The popup is shown when the registration check reports that the user is not
            // registered.
            model.ShowRegistrationPopup = !(await _waitService.IsRegisteredAsync());
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SelectTechnology(string technology)
        {
            // The wizard moves to step 2 only when a provider exists for the platform; otherwise
            // the model keeps its default step and the note tells the user to choose SQL Server.
            var model = new SchemaCompareViewModel { SelectedTechnology = technology };
            ApplyTechnologyUi(model);
            if (SchemaComparison.Engine.ProviderFactory.IsAvailable(SelectedPlatform(technology)))
                model.CurrentStep = 2;
            return View("Index", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult BackTo1(string technology)
        {
            // The model is rebuilt from the technology alone, so the step 1 screen shows only the
            // platform choice again.
            var model = new SchemaCompareViewModel { SelectedTechnology = technology, CurrentStep = 1 };
            ApplyTechnologyUi(model);
            return View("Index", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult BackTo2(string technology)
        {
            // None of the earlier connection fields are refilled here, and passwords are never put
            // into the model, so the user re-enters the connection details.
            var model = new SchemaCompareViewModel { SelectedTechnology = technology, CurrentStep = 2 };
            ApplyTechnologyUi(model);
            return View("Index", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult BackTo3()
        {
            // The database lists are not kept in the session, so going back to step 3 has to
            // reconnect with the stored server-level connections and list them again.
            var src = GetJson<ConnectionInfo>(KeySrcConn);
            var tgt = GetJson<ConnectionInfo>(KeyTgtConn);
            var model = new SchemaCompareViewModel { CurrentStep = 3 };
            if (src == null || tgt == null)
            {
                model.CurrentStep = 2;
                model.ConnMessage = "Connection details were lost. Please connect again.";
                ApplyTechnologyUi(model);
                return View("Index", model);
            }
            // The form does not post the technology here, so it is taken from the stored source
            // platform.
            model.SelectedTechnology = src.Platform.ToString();
            ApplyTechnologyUi(model);
            try
            {
                // One provider serves both sides, because LoadDatabases builds both connections
                // with the same platform.
                var provider = ProviderFactory.Create(src.Platform);
                model.SourceDatabases = provider.ListDatabases(src);
                model.TargetDatabases = provider.ListDatabases(tgt);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SchemaCompare: could not re-list databases going back to step 3.");
                model.CurrentStep = 2;
                model.ConnMessage = "Could not reconnect: " + SchemaCompareRenderer.Flatten(ex);
            }
            return View("Index", model);
        }

        // --- UI description helpers (presentation only) ---

        private static void ApplyTechnologyUi(SchemaCompareViewModel model)
        {
            // Sets port visibility, the explanatory note and whether Continue is enabled. It is
            // called on every render because none of these values is posted back.
            var platform = SelectedPlatform(model.SelectedTechnology);
            // The port fields are hidden for SQL Server.
            model.ShowPortFields = platform != DbPlatform.SqlServer;
            // An unavailable platform both disables the Continue button here and blocks
            // SelectTechnology from moving to step 2.
            if (ProviderFactory.IsAvailable(platform))
            {
                model.TechNote = ProviderFactory.DisplayName(platform) + " is ready to use. " + ConnectionHint(platform);
                model.TechContinueEnabled = true;
            }
            else
            {
                model.TechNote = ProviderFactory.DisplayName(platform)
                                 + " support is being added and uses the same screens. Please choose Microsoft SQL Server for now.";
                model.TechContinueEnabled = false;
            }
        }

        /// <summary>
        /// Returns the platform-specific text appended to the "ready to use" note. Platforms
        /// without a case get an empty hint.
        /// </summary>
        private static string ConnectionHint(DbPlatform platform)
        {
            switch (platform)
            {
                case DbPlatform.SqlServer: return "Use Windows or SQL authentication. The database list is the set of databases on the server.";
                case DbPlatform.MySql:
                    return "Enter host and port (default 3306) with a user and password. Each database is a schema.";
                case DbPlatform.PostgreSql:
                    return "Enter host and port (default 5432) with a user and password. Pick the database to compare.";
                case DbPlatform.Oracle:
                    // The service name goes into the server box as <host>/<SERVICE>, not into the port box.
                    return "Enter the host and service name as host/SERVICE (for example db01/ORCLPDB1) in the Server box, " +
                           "the listener port (default 1521), and a user and password. The \"database\" list shows schemas " +
                           "(owners) to compare.";
                default: return "";
            }
        }

        /// <summary>
        /// Enum.Parse is case-sensitive and throws on a null or unknown name, so the posted value
        /// must match a DbPlatform member name exactly; the exception is not caught in the actions
        /// that call this.
        /// </summary>
        private static DbPlatform SelectedPlatform(string value)
        {
            return Enum.Parse<DbPlatform>(value);
        }

        // --- steps ---

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult LoadDatabases(string technology,
            string srcServer, string srcPort, string srcAuth, string srcUser, string srcPassword,
            string tgtServer, string tgtPort, string tgtAuth, string tgtUser, string tgtPassword,
            string srcSsl = null, string tgtSsl = null)
        {
            // Passwords are left out of the model so they are not written back into the page; an
            // empty SSL choice is shown as "Default", the same value BuildConnection stores.
            var model = new SchemaCompareViewModel
            {
                SelectedTechnology = technology, CurrentStep = 2,
                SrcServer = srcServer, SrcPort = srcPort, SrcAuth = srcAuth, SrcUser = srcUser,
                TgtServer = tgtServer, TgtPort = tgtPort, TgtAuth = tgtAuth, TgtUser = tgtUser,
                SrcSsl = string.IsNullOrEmpty(srcSsl) ? "Default" : srcSsl,
                TgtSsl = string.IsNullOrEmpty(tgtSsl) ? "Default" : tgtSsl
            };
            ApplyTechnologyUi(model);

            var platform = SelectedPlatform(technology);
            // Both sides use the platform picked in step 1; only server, port, authentication,
            // user, password and SSL differ.
            var src = BuildConnection(platform, srcServer, srcPort, srcAuth, srcUser, srcPassword, srcSsl);
            var tgt = BuildConnection(platform, tgtServer, tgtPort, tgtAuth, tgtUser, tgtPassword, tgtSsl);

            // The test runs on the trimmed server names, so a server box holding only spaces
            // counts as empty.
            if (string.IsNullOrEmpty(src.Server) || string.IsNullOrEmpty(tgt.Server))
            {
                model.ConnMessage = "Please enter both a source and a target server.";
                return View("Index", model);
            }

            try
            {
                var provider = ProviderFactory.Create(platform);
                model.SourceDatabases = provider.ListDatabases(src);
                model.TargetDatabases = provider.ListDatabases(tgt);
                // The connections are stored only after both database lists were read; if either
                // listing throws, the user stays on step 2 with the error text.
                SetJson(KeySrcConn, src);
                SetJson(KeyTgtConn, tgt);
                model.CurrentStep = 3;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SchemaCompare: could not connect to load databases.");
                model.ConnMessage = "Could not connect: " + SchemaCompareRenderer.Flatten(ex);
            }
            return View("Index", model);
        }

        /// <summary>
        /// Builds a server-level connection from raw form text. Port is set only when it parses as
        /// an integer, so " 1521 " gives 1521 while "" or "abc" leaves Port unset. Windows
        /// authentication applies only to SQL Server with auth "Windows"; then user name and
        /// password are left unset. Every other case trims the user and turns a null password into
        /// "".
        /// </summary>
        private static ConnectionInfo BuildConnection(DbPlatform platform, string server, string port,
                                                      string auth, string user, string password, string ssl = null)
        {
            var info = new ConnectionInfo { Platform = platform, Server = (server ?? "").Trim(),
                                            SslMode = string.IsNullOrEmpty(ssl) ? "Default" : ssl };
            if (!string.IsNullOrEmpty(port) && int.TryParse(port.Trim(), out var parsedPort)) info.Port = parsedPort;
            var windows = platform == DbPlatform.SqlServer && auth == "Windows";
            info.UseIntegratedSecurity = windows;
            if (!windows) { info.UserName = (user ?? "").Trim(); info.Password = password ?? ""; }
            return info;
        }

        /// <summary>
        /// Allows request bodies up to 50,000,000 bytes, so an uploaded source snapshot fits in the
        /// post.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequestSizeLimit(50000000)]
        public IActionResult Compare(string technology, string sourceDb, string targetDb, string direction,
            string[] objectKinds, bool ignoreWhitespace, bool ignoreComments, bool ignoreCollation,
            bool includeDrops, bool ignoreNames, bool ignoreIdentitySeed, bool compareStorage, bool compareDescriptions, bool compareColumnOrder, bool guardedDdl,
            string excludeSchemas, Microsoft.AspNetCore.Http.IFormFile sourceSnapshot,
            string scProgressToken)
        {
            // Unticked checkboxes post nothing and bind as false, so each option is off unless its
            // box was ticked.
            var model = new SchemaCompareViewModel { SelectedTechnology = technology, CurrentStep = 3 };
            ApplyTechnologyUi(model);
            var src = GetJson<ConnectionInfo>(KeySrcConn);
            var tgt = GetJson<ConnectionInfo>(KeyTgtConn);
            if (src == null || tgt == null)
            {
                model.CurrentStep = 2;
                model.ConnMessage = "Connection details were lost. Please start again.";
                return View("Index", model);
            }
            model.SelectedSourceDb = sourceDb;
            model.SelectedTargetDb = targetDb;

            // Rejects comparing a database with itself: same database name, same server, same
            // authentication mode and same user. For example server "db01", database "Sales" and
            // user "app" on both sides is refused. Port and SSL do not take part in this test.
            if (sourceDb == targetDb && src.Server == tgt.Server &&
                src.UseIntegratedSecurity == tgt.UseIntegratedSecurity && src.UserName == tgt.UserName)
            {
                model.CompareMessage = "Source and target point at the same database. Choose two different databases.";
                return Step3Again(model, src, tgt);
            }

            try
            {
                // Options are built before the connections so that an error in them falls into the
                // same catch as a failed read.
                var options = BuildOptions(objectKinds, ignoreWhitespace, ignoreComments, ignoreCollation, includeDrops,
                                           ignoreNames, ignoreIdentitySeed, compareStorage, compareDescriptions, compareColumnOrder, guardedDdl,
                                           excludeSchemas);
                var srcDb = src.CloneForDatabase(sourceDb);
                var tgtDb = tgt.CloneForDatabase(targetDb);
                // "T2S" swaps the two sides: the chosen target is read as the source and the
                // script is generated for the chosen source. Any other direction value keeps
                // source to target.
                if (direction == "T2S")
                {
                    var swap = tgtDb; tgtDb = srcDb; srcDb = swap;
                }

                SchemaModel snapshotSource = null;
                // An uploaded snapshot replaces the live read of the source side; the source
                // connection is still passed on and used for its labels.
                if (sourceSnapshot != null && sourceSnapshot.Length > 0)
                {
                    using (var sr = new System.IO.StreamReader(sourceSnapshot.OpenReadStream()))
                    {
                        string snapshotPlatform;
                        snapshotSource = SchemaSnapshot.Load(sr.ReadToEnd(), out snapshotPlatform);
                        // A snapshot that names no platform is accepted. Otherwise its platform
                        // must match the connection platform by name, ignoring case, for example
                        // "sqlserver" matches SqlServer.
                        if (!string.IsNullOrEmpty(snapshotPlatform) &&
                            !string.Equals(snapshotPlatform, src.Platform.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            model.CompareMessage = "The snapshot was taken from " + snapshotPlatform +
                                                   " and cannot be compared against " + src.Platform + ".";
                            return Step3Again(model, src, tgt);
                        }
                    }
                }

                // On success this sets CurrentStep to 4 and fills the results; on failure the step
                // stays at 3.
                RunComparison(srcDb, tgtDb, options, snapshotSource, scProgressToken, model);
            }
            catch (Exception ex)
            {
                // Marks the progress token finished so polling stops, even though the comparison
                // failed part way.
                CompareProgressStore.Done(scProgressToken ?? "");
                _logger.LogError(ex, "SchemaCompare: comparison failed.");
                model.CompareMessage = "Comparison failed: " + SchemaCompareRenderer.FriendlyError(ex);
            }
            // Still at step 3 means the comparison did not complete, so the database lists are
            // rebuilt; at step 4 the results view is returned as filled.
            return model.CurrentStep == 3 ? Step3Again(model, src, tgt) : (IActionResult)View("Index", model);
        }

        /// <summary>
        /// Re-lists databases for step 3, since the lists are not kept in the session. A listing
        /// failure is only logged. If a list comes back empty while a database was selected, the
        /// list becomes just that name so the selection still shows.
        /// </summary>
        private IActionResult Step3Again(SchemaCompareViewModel model, ConnectionInfo src, ConnectionInfo tgt)
        {
            model.CurrentStep = 3;
            try
            {
                var provider = ProviderFactory.Create(src.Platform);
                model.SourceDatabases = provider.ListDatabases(src);
                model.TargetDatabases = provider.ListDatabases(tgt);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "SchemaCompare: could not re-list databases for step 3."); }
            if (model.SourceDatabases.Count == 0 && !string.IsNullOrEmpty(model.SelectedSourceDb))
                model.SourceDatabases = new List<string> { model.SelectedSourceDb };
            if (model.TargetDatabases.Count == 0 && !string.IsNullOrEmpty(model.SelectedTargetDb))
                model.TargetDatabases = new List<string> { model.SelectedTargetDb };
            return View("Index", model);
        }

        /// <summary>
        /// Reads both schemas, compares them, builds the script, report, risks and definitions,
        /// then saves every result to the session and fills the step 4 model. The target platform's
        /// provider reads both sides, because both connections share one platform.
        /// </summary>
        private void RunComparison(ConnectionInfo srcDb, ConnectionInfo tgtDb, ComparisonOptions options,
            SchemaModel snapshotSource, string progressToken, SchemaCompareViewModel model)
        {
            var targetProvider = ProviderFactory.Create(tgtDb.Platform);

            // Progress is only reported when the page supplied a progress token.
            var readingSide = "Source";
            // The callback captures readingSide by reference, so changing it later switches the
            // prefix of later reports from "Source" to "Target" to "Engine". For example phase
            // "Tables", done 1234 and total 5000 give "Source - Tables: 1,234 of 5,000"; done 0
            // with total 0 gives "...".
            if (!string.IsNullOrEmpty(progressToken))
                options.Progress = (phase, done, total) =>
                {
                    var detail = total > 0 ? done.ToString("#,0") + " of " + total.ToString("#,0")
                                 : (done > 0 ? done.ToString("#,0") : "...");
                    CompareProgressStore.Report(progressToken, readingSide + " - " + phase + ": " + detail);
                };

            SchemaModel sourceSchema;
            // A snapshot source skips the live read; a single "done" report keeps the progress
            // text in step with the two read phases.
            if (snapshotSource != null)
            {
                sourceSchema = snapshotSource;
                CompareProgressStore.Report(progressToken ?? "", "Source - loaded from snapshot: done");
            }
            else
            {
                sourceSchema = targetProvider.ReadSchema(srcDb, options);
            }
            readingSide = "Target";
            var targetSchema = targetProvider.ReadSchema(tgtDb, options);
            readingSide = "Engine";      // the comparison + script generation steps, after both reads are done
            CompareProgressStore.Report(progressToken ?? "", "Engine - comparing & generating script: ...");

            // The comparer is given the target platform's display name along with both schemas.
            var diff = new SchemaComparer(options).Compare(sourceSchema, targetSchema,
                                                          ProviderFactory.DisplayName(tgtDb.Platform));
            var units = targetProvider.GenerateScriptUnits(sourceSchema, targetSchema, diff, options);
            // A null header is stored as "", so later script builds can concatenate it.
            var header = targetProvider.GetScriptHeader(sourceSchema, targetSchema) ?? "";
            var report = new HtmlReportGenerator().Generate(diff);
            var risks = RiskAnalyzer.Analyze(diff, sourceSchema, targetSchema, options);

            // The renderer is created for the target platform and uses the same options as the
            // comparison.
            var renderer = ProviderFactory.CreateRenderer(tgtDb.Platform, options);
            // Build the definition text now, while both schemas are still in memory.
            var defs = new Dictionary<string, string[]>();
            foreach (var difference in diff.Differences)
            {
                var sourceText = renderer.Render(difference.Kind, sourceSchema, difference.Name);
                var targetText = renderer.Render(difference.Kind, targetSchema, difference.Name);
                // Entries are keyed by difference.Key; if two differences share a key, the later
                // one overwrites the earlier. Definition serves these pairs as [source, target].
                defs[difference.Key] = new[]
                {
                    // Fall back to the difference's own definitions where nothing was rendered.
                    !string.IsNullOrEmpty(sourceText) ? sourceText : (difference.SourceDefinition ?? ""),
                    !string.IsNullOrEmpty(targetText) ? targetText : (difference.TargetDefinition ?? "")
                };
            }

            // Everything saved from here on is what Recompare, Execute, Definition and the
            // downloads later read back, so changing a value or its type here affects all of them.
            SetJson(KeyResult, diff);
            SetJson(KeyUnits, units);
            HttpContext.Session.SetString(KeyHeader, header ?? "");
            SetJson(KeyDefs, defs);
            HttpContext.Session.SetString(KeyReport, report ?? "");
            var readNotes = new List<string>();
            // Read warnings are prefixed with their side so both lists can be shown together.
            foreach (var w in sourceSchema.ReadWarnings) readNotes.Add("Source: " + w);
            foreach (var w in targetSchema.ReadWarnings) readNotes.Add("Target: " + w);
            SetJson(KeyReadNotes, readNotes);
            SetJson(KeyRisks, risks);
            SetJson(KeySrcDbConn, srcDb);
            // The per-database target connection, swapped when the direction was T2S, is kept
            // apart from KeyTgtConn. From here on, Execute and Recompare use the
            // database that was actually compared as the target, not the one picked in step 2.
            SetJson(KeyTgtDbConn, tgtDb);
            SetJson(KeyOptions, options);
            HttpContext.Session.SetString(KeySrcFromSnapshot, (snapshotSource != null).ToString());
            // Both schemas are saved tagged with the target platform. SnapSource and SnapTarget
            // offer them as downloads, Execute checks dependencies against them, and Recompare
            // reloads the source one when it came from a snapshot; because it is saved again on
            // each run, an uploaded baseline survives repeated re-compares.
            HttpContext.Session.SetString(KeySrcSnapshot, SchemaSnapshot.Save(sourceSchema, tgtDb.Platform.ToString()));
            HttpContext.Session.SetString(KeyTgtSnapshot, SchemaSnapshot.Save(targetSchema, tgtDb.Platform.ToString()));
            // Labels take the form server / database, for example "db01 / Sales", or "Snapshot
            // baseline / Sales" for an uploaded source; when the source connection has no
            // database, the schema's own database name is used.
            HttpContext.Session.SetString(KeySrcLabel, (snapshotSource != null ? "Snapshot baseline" : srcDb.Server) +
                                                       " / " + (srcDb.Database ?? sourceSchema.DatabaseName));
            HttpContext.Session.SetString(KeyTgtLabel, tgtDb.Server + " / " + tgtDb.Database);

            // Default selection: every script unit except objects that exist only in the target,
            // whose drops are selected only when the include-drops option was ticked.
            var defaultKeys = new List<string>();
            foreach (var u in units)
                if (u.Status != DiffStatus.OnlyInTarget || options.IncludeDropsForTargetOnlyObjects)
                    defaultKeys.Add(u.Key);

            // Progress is closed before the results are built, since no further phases follow.
            CompareProgressStore.Done(progressToken ?? "");
            model.CurrentStep = 4;
            // The labels are read back from the session entries just written, with fallbacks used
            // only if those reads return null.
            PopulateResults(model, diff, units, header, defs, risks, readNotes,
                            HttpContext.Session.GetString(KeySrcLabel) ?? "Source",
                            HttpContext.Session.GetString(KeyTgtLabel) ?? "Target",
                            string.Join("\n", defaultKeys));
        }

        /// <summary>
        /// Turns the posted form values into ComparisonOptions. It starts from the default options
        /// and removes every kind whose name was not posted, matching names case-insensitively, so
        /// posting no kinds removes every kind.
        /// </summary>
        private static ComparisonOptions BuildOptions(string[] objectKinds, bool ignoreWhitespace,
            bool ignoreComments, bool ignoreCollation, bool includeDrops,
            bool ignoreNames, bool ignoreIdentitySeed, bool compareStorage, bool compareDescriptions, bool compareColumnOrder, bool guardedDdl, string excludeSchemas)
        {
            var options = new ComparisonOptions();
            var chosen = new HashSet<string>(objectKinds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (DbObjectKind kind in Enum.GetValues(typeof(DbObjectKind)))
                if (!chosen.Contains(kind.ToString())) options.IncludedKinds.Remove(kind);
            options.IgnoreWhitespaceInDefinitions = ignoreWhitespace;
            options.IgnoreCommentsInDefinitions = ignoreComments;
            options.IgnoreColumnCollation = ignoreCollation;
            options.IncludeDropsForTargetOnlyObjects = includeDrops;
            options.IgnoreConstraintAndIndexNames = ignoreNames;

            // The "compare" checkboxes are worded positively, but the options are named for what they
            // ignore, so the sense is inverted here.
            options.IgnoreIdentitySeedAndIncrement = ignoreIdentitySeed;
            options.IgnoreFillFactorAndStorage = !compareStorage;
            options.IgnoreDescriptions = !compareDescriptions;
            options.IgnoreColumnOrder = !compareColumnOrder;
            options.UseGuardedDdl = guardedDdl;
            // Schema names are split on commas and trimmed, and blanks are dropped: "dbo, audit
            // ,," excludes "dbo" and "audit".
            if (!string.IsNullOrEmpty(excludeSchemas))
                foreach (var s in excludeSchemas.Split(','))
                {
                    var name = s.Trim();
                    if (name.Length > 0) options.ExcludedSchemas.Add(name);
                }
            return options;
        }

        /// <summary>
        /// Re-runs the last comparison with the connections and options kept in the session. When the
        /// source was an uploaded snapshot, the snapshot kept in the session is used instead of a
        /// live read.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Recompare(string scProgressToken)
        {
            // The per-database keys are used, so a T2S swap from the original comparison is kept.
            var src = GetJson<ConnectionInfo>(KeySrcDbConn);
            var tgt = GetJson<ConnectionInfo>(KeyTgtDbConn);
            var options = GetJson<ComparisonOptions>(KeyOptions);
            // The stored results are loaded first, so a failed re-compare still shows the previous
            // lists with the warning.
            var model = LoadResultsModelFromSession();
            model.CurrentStep = 4;
            if (src == null || tgt == null || options == null)
            {
                model.ExecMessageCss = "sc-msg-warn";
                model.ExecMessage = "  The previous comparison details are no longer available. Please start over.";
                return View("Index", model);
            }
            try
            {
                SchemaModel snapshotSource = null;
                var kept = HttpContext.Session.GetString(KeySrcFromSnapshot) == "True";
                // If the flag says "True" but no stored schema text is found, snapshotSource stays
                // null and the source is read live instead.
                if (kept)
                {
                    var json = HttpContext.Session.GetString(KeySrcSnapshot);
                    if (!string.IsNullOrEmpty(json))
                    {
                        string snapshotPlatform;
                        snapshotSource = SchemaSnapshot.Load(json, out snapshotPlatform);
                    }
                }
                // RunComparison overwrites all stored results, so the page and later actions
                // reflect the new comparison.
                RunComparison(src, tgt, options, snapshotSource, scProgressToken, model);
                model.ExecMessageCss = "sc-msg-ok";
                model.ExecMessage = "  Re-compared just now. The lists below reflect the current state of " +
                                    "both databases.";
            }
            catch (Exception ex)
            {
                CompareProgressStore.Done(scProgressToken ?? "");
                _logger.LogError(ex, "SchemaCompare: re-compare failed.");
                model.ExecMessageCss = "sc-msg-warn";
                model.ExecMessage = "  Re-compare failed: " + SchemaCompareRenderer.Flatten(ex);
            }
            return View("Index", model);
        }

        /// <summary>
        /// Rebuilds the results view from the session keys RunComparison saved.
        /// </summary>
        private SchemaCompareViewModel LoadResultsModelFromSession()
        {
            // If the stored diff or units are missing or cannot be read, the model is returned
            // without any results filled in.
            var model = new SchemaCompareViewModel();
            var diff = GetJson<ComparisonResult>(KeyResult);
            var units = GetJson<List<ScriptUnit>>(KeyUnits);
            var header = HttpContext.Session.GetString(KeyHeader) ?? "";
            var risks = GetJson<List<RiskWarning>>(KeyRisks);
            var readNotes = GetJson<List<string>>(KeyReadNotes);
            var srcLabel = HttpContext.Session.GetString(KeySrcLabel) ?? "Source";
            var tgtLabel = HttpContext.Session.GetString(KeyTgtLabel) ?? "Target";
            var defs = GetJson<Dictionary<string, string[]>>(KeyDefs) ?? new Dictionary<string, string[]>();
            // The default selection passed is empty, so the script text starts with no units;
            // callers set SelectedKeys themselves.
            if (diff != null && units != null)
                PopulateResults(model, diff, units, header, defs, risks ?? new List<RiskWarning>(),
                                readNotes ?? new List<string>(), srcLabel, tgtLabel, "");
            return model;
        }

        /// <summary>
        /// Fills the step 4 view from one set of results. Every script unit's key is marked
        /// selectable for the groups, and the client data script targets the page elements
        /// "txtScript" and "hfSelectedKeys" so the page can rebuild the script as boxes are ticked.
        /// </summary>
        private static void PopulateResults(SchemaCompareViewModel model, ComparisonResult result, List<ScriptUnit> units,
            string header, Dictionary<string, string[]> defs, List<RiskWarning> risks, List<string> readNotes,
            string srcLabel, string tgtLabel, string defaultSelectedKeys)
        {
            model.SummaryHtml = SchemaCompareRenderer.RenderSummary(result);
            var allSelectable = new Dictionary<string, bool>();
            foreach (var u in units) allSelectable[u.Key] = true;
            model.GroupsHtml = SchemaCompareRenderer.RenderGroups(result, allSelectable);
            model.RisksHtml = SchemaCompareRenderer.RenderRisks(risks);
            model.ReadNotesHtml = SchemaCompareRenderer.RenderReadNotes(readNotes);
            model.DiffHeadsHtml = SchemaCompareRenderer.RenderDiffHeads(srcLabel, tgtLabel);
            model.ClientDataScript = SchemaCompareRenderer.RenderClientData("txtScript", "hfSelectedKeys", header, units);
            model.SelectedKeys = defaultSelectedKeys;
            // Builds the initial script text from the newline-separated default keys, the same
            // format DownloadScript and Execute receive.
            model.ScriptText = SchemaCompareRenderer.BuildScriptFromSelection(units, header, defaultSelectedKeys);
        }

        /// <summary>
        /// Returns the source/target definition text for one object change, from the definitions
        /// captured at compare time.
        /// </summary>
        [HttpGet]
        public IActionResult Definition(string key)
        {
            try
            {
                var defs = GetJson<Dictionary<string, string[]>>(KeyDefs);
                string[] pair = null;
                // The reason separates no stored definitions, reported as "session-empty", from an
                // unknown key, reported as "key-missing".
                bool found = defs != null && key != null && defs.TryGetValue(key, out pair);
                if (!found)
                {
                    _logger.LogWarning("SchemaCompare.Definition: key '{Key}' not found (defs entries: {Count}).",
                                       key, defs == null ? -1 : defs.Count);
                    return Json(new { ok = false, source = "", target = "",
                                      reason = defs == null ? "session-empty" : "key-missing" });
                }
                // A missing or short pair gives empty strings instead of failing.
                string source = (pair != null && pair.Length > 0) ? (pair[0] ?? "") : "";
                string target = (pair != null && pair.Length > 1) ? (pair[1] ?? "") : "";
                return Json(new { ok = true, source, target });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SchemaCompare.Definition failed for key '{Key}'.", key);
                return Json(new { ok = false, source = "", target = "", reason = "server-error: " + ex.Message });
            }
        }

        [HttpGet]
        public IActionResult Progress(string token)
        {
            // Returns the plain-text status last reported for the token, for the page to poll
            // while Compare or Recompare is running.
            return Content(CompareProgressStore.Get(token), "text/plain");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DownloadReport()
        {
            var html = HttpContext.Session.GetString(KeyReport);
            // Returns 404 when no comparison has stored a report.
            if (string.IsNullOrEmpty(html)) return NotFound();
            return File(Encoding.UTF8.GetBytes(html), "text/html", "schema-comparison-report.html");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult DownloadScript(string selectedKeys)
        {
            var units = GetJson<List<ScriptUnit>>(KeyUnits);
            var header = HttpContext.Session.GetString(KeyHeader) ?? "";
            // Builds the same script Execute would run for these keys; when the result is empty
            // the response is 404.
            var script = SchemaCompareRenderer.BuildScriptFromSelection(units ?? new List<ScriptUnit>(), header, selectedKeys);
            if (string.IsNullOrEmpty(script)) return NotFound();
            return File(Encoding.UTF8.GetBytes(script), "text/plain", "schema-sync-script.sql");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SnapSource(string selectedKeys) => SendSnapshot(KeySrcSnapshot, "source", selectedKeys);

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult SnapTarget(string selectedKeys) => SendSnapshot(KeyTgtSnapshot, "target", selectedKeys);

        /// <summary>
        /// Serves one stored schema as a snapshot file. Keys are split on newlines, with CRLF
        /// turned into LF first, and blank lines are dropped. A non-empty selection filters the
        /// schema to those keys and adds "-selected" to the file name, for example
        /// "source-selected.schemasnapshot.xml"; no selection sends the whole schema. The stored
        /// platform tag is kept in the saved file.
        /// </summary>
        private IActionResult SendSnapshot(string sessionKey, string sideName, string selectedKeys)
        {
            var json = HttpContext.Session.GetString(sessionKey);
            if (string.IsNullOrEmpty(json)) return NotFound();
            var model = SchemaSnapshot.Load(json, out var platform);
            var keys = new List<string>();
            if (!string.IsNullOrEmpty(selectedKeys))
                foreach (var k in selectedKeys.Replace("\r\n", "\n").Split('\n'))
                {
                    var t = k.Trim();
                    if (t.Length > 0) keys.Add(t);
                }
            var filtered = keys.Count > 0 ? SchemaCompareRenderer.FilterModelByKeys(model, keys) : model;
            var xml = SchemaSnapshot.Save(filtered, platform);
            var suffix = keys.Count > 0 ? "-selected" : "";
            return File(Encoding.UTF8.GetBytes(xml), "text/xml", sideName + suffix + ".schemasnapshot.xml");
        }

        /// <summary>
        /// Runs the selected part of the sync script against the target database.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Execute(string selectedKeys, bool confirmExecute)
        {
            // The results are reloaded from the session so every outcome below still shows the
            // lists; SelectedKeys keeps what the user ticked.
            var model = LoadResultsModelFromSession();
            model.CurrentStep = 4;
            model.SelectedKeys = selectedKeys;
            // The confirmation is checked before anything is read or run.
            if (!confirmExecute)
            {
                model.ExecMessageCss = "sc-msg-warn";
                model.ExecMessage = "  Please tick the confirmation box before executing.";
                return View("Index", model);
            }

            // KeyTgtDbConn is the database that was actually compared as the target, which after a
            // T2S swap is the one chosen as source.
            var tgt = GetJson<ConnectionInfo>(KeyTgtDbConn);
            var units = GetJson<List<ScriptUnit>>(KeyUnits);
            var header = HttpContext.Session.GetString(KeyHeader) ?? "";
            var script = SchemaCompareRenderer.BuildScriptFromSelection(units ?? new List<ScriptUnit>(), header, selectedKeys);
            if (tgt == null || string.IsNullOrEmpty(script))
            {
                model.ExecMessageCss = "sc-msg-warn";
                model.ExecMessage = "  Nothing to execute. Please run a comparison first.";
                return View("Index", model);
            }

            // Dependency safety: refuse to deploy a selection with a missing dependency, checked
            // against the snapshots already kept in the session.
            var selectedKeySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The posted keys use the same newline format as DownloadScript; matching against them
            // ignores case.
            var sortedKeys = (selectedKeys ?? "").Replace("\r\n", "\n").Split('\n');
            foreach (var k in sortedKeys)
            {
                var kt = k.Trim();
                if (kt.Length > 0) selectedKeySet.Add(kt);
            }
            var srcJson = HttpContext.Session.GetString(KeySrcSnapshot);
            var tgtJson = HttpContext.Session.GetString(KeyTgtSnapshot);
            // The dependency check runs only when units and both stored schemas exist; otherwise
            // the script runs without it.
            if (units != null && !string.IsNullOrEmpty(srcJson) && !string.IsNullOrEmpty(tgtJson))
            {
                string unusedPlatform;
                var sourceSchema = SchemaSnapshot.Load(srcJson, out unusedPlatform);
                var targetSchema = SchemaSnapshot.Load(tgtJson, out unusedPlatform);
                var missing = RiskAnalyzer.CheckSelectionDependencies(units, selectedKeySet, sourceSchema, targetSchema);
                if (missing.Count > 0)
                {
                    model.ExecMessageCss = "sc-msg-warn";
                    model.ExecMessage = "  Deployment blocked - the ticked selection has a missing dependency. " +
                                        string.Join(" ", missing) +
                                        " Tick the missing table(s) too, or untick the object that depends on " +
                                        "them, then try again.";
                    return View("Index", model);
                }
            }

            try
            {
                // The target's provider runs the script; its result reports success, a summary,
                // the number of executed statements and the failing statement number.
                var provider = ProviderFactory.Create(tgt.Platform);
                var result = provider.ExecuteScriptSafe(tgt, script);
                if (result.Succeeded)
                {
                    model.ExecMessageCss = "sc-msg-ok";
                    model.ExecMessage = "  " + result.Summary +
                                        "  Click \"Re-compare now\" to verify the two databases match.";
                    _logger.LogInformation("SchemaCompare: deployment succeeded against {Server}/{Database} ({Count} statements).",
                        tgt.Server, tgt.Database, result.ExecutedStatements);
                }
                else
                {
                    model.ExecMessageCss = "sc-msg-warn";
                    model.ExecMessage = "  " + result.Summary;
                    _logger.LogWarning("SchemaCompare: deployment failed against {Server}/{Database} at statement {Statement}.",
                        tgt.Server, tgt.Database, result.FailedStatementNumber);
                }
                // The deploy log is shown for both success and failure outcomes of the script.
                model.DeployLogHtml = SchemaCompareRenderer.RenderDeployLog(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SchemaCompare: execution failed.");
                model.ExecMessageCss = "sc-msg-warn";
                model.ExecMessage = "  Execution failed: " + SchemaCompareRenderer.Flatten(ex);
            }
            return View("Index", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult StartOver()
        {
            // Lists every session key this controller writes, so the next comparison starts with
            // nothing from the last.
            string[] keys = { KeySrcConn, KeyTgtConn, KeyReport, KeyResult, KeyUnits, KeyHeader, KeyDefs,
                              KeySrcLabel, KeyTgtLabel, KeySrcDbConn, KeyOptions, KeySrcSnapshot, KeyTgtSnapshot,
                              KeyRisks, KeyReadNotes, KeySrcFromSnapshot, KeyTgtDbConn };
            foreach (var key in keys) HttpContext.Session.Remove(key);
            // Redirects to the GET Index, so the wizard returns to its first step.
            return RedirectToAction(nameof(Index));
        }

        private void SetJson<T>(string key, T value)
        {
            // Null PropertyNamingPolicy keeps property names as declared, the same options GetJson
            // reads with.
            HttpContext.Session.SetString(key, JsonSerializer.Serialize(value, JsonOpts));
        }

        /// <summary>
        /// Returns null for a missing, empty or unreadable entry, so callers handle corrupt session
        /// data the same way as lost session data.
        /// </summary>
        private T GetJson<T>(string key) where T : class
        {
            var raw = HttpContext.Session.GetString(key);
            if (string.IsNullOrEmpty(raw)) return null;
            try { return JsonSerializer.Deserialize<T>(raw, JsonOpts); } catch { return null; }
        }

        /// <summary>
        /// Shared by SetJson and GetJson so that writes and reads use the same property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNamingPolicy = null };
    }
}
