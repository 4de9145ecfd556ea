/*
 * Routes the process by its command-line flags. Most flags run one maintenance, repair or probe
 * mode against Sage. Such a mode loads a configuration, opens a SageSdoService, runs one
 * operation, prints the text it returns and disconnects. With none of those flags, it checks the
 * multi-company configuration and starts a hosted service. When no company key is given and more
 * than one company is configured, that host is a supervisor. Otherwise it is a single-company
 * host, wired through dependency injection around SyncWorker. Shared static state ties the steps
 * together: Log.Logger is replaced per company, and CompanyContext is set before the log file name
 * and status path are derived from it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Services;
using SageConnector.Service;
using Serilog;

/// <summary>
/// Holds the entry point and the helper that picks the configuration handed to the update feed.
/// </summary>
internal class Program {
    /// <summary>
    /// Flags are tested in a fixed order and the first match runs and returns. For example,
    /// "--apply-update --fix x" only applies the update, and "--fix x --probe-ledger" never reaches
    /// the ledger probe.
    /// </summary>
    private static async Task Main(string[] args) {
        // Legacy Windows code pages are not available in .NET by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // A Windows service starts in the system directory; work from the install folder instead.
        System.IO.Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // With daily rolling, Serilog inserts the date before the extension of "service-.log", so
        // each day writes its own file under the common application data folder.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SageConnector", "logs", "service-.log");

        // This bootstrap logger serves every one-shot mode and the supervisor. A company host on a
        // multi-company install swaps it for a per-company logger further down.
        var logConfig = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(logPath,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1_073_741_824, // 1 GB per file
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
        // Only a plain run without arguments feeds the report outbox and the busy log.
        if (args.Length == 0)
            logConfig = logConfig.WriteTo.Sink(new ReportOutboxSink("supervisor", false)).WriteTo.Sink(new SageBusyLogSink());
        // Assigned before the try block so that the catch and finally below always have a logger
        // to write to and flush.
        Log.Logger = logConfig.CreateLogger();

        // Every mode leaves with a plain return inside this try. The finally block therefore
        // flushes the file sink on each of those exits, not just when the host stops.
        try {
            // Checked ahead of every configuration check, so an update can be applied even when
            // the company files are broken. This is the only branch that sets the process exit
            // code.
            if (args.Contains("--apply-update")) {
                Environment.ExitCode = ApplyUpdate.Run(args);
                return;
            }
            if (args.Contains("--list-companies")) {
                // Shows the configured companies and any configuration problems without opening Sage.
                var inventory = MultiConfig.LoadAll(out var inventoryProblems);
                Console.WriteLine($"companies directory : {MultiConfig.CompaniesDirectory}");
                Console.WriteLine($"legacy config.ini   : {MultiConfig.LegacyConfigPath}");
                Console.WriteLine();
                foreach (var c in inventory) {
                    // IsLegacy marks an entry built from config.ini rather than read from a file
                    // in the companies directory.
                    Console.WriteLine($"[{c.Key}]" + (c.IsLegacy ? "   (synthesised in memory from the single-company config.ini)" : ""));
                    Console.WriteLine($"  source        : {c.SourcePath}");
                    Console.WriteLine($"  connectorId   : {c.Config.ConnectorId}");
                    Console.WriteLine($"  backend       : {c.Config.WebSocketUrl}");
                    Console.WriteLine($"  sage dataPath : {c.Config.SageDataPath}");
                    Console.WriteLine($"  sage user     : {c.Config.SageUsername}");
                    Console.WriteLine($"  odbc dsn      : {c.Config.SageOdbcDsn}");
                    Console.WriteLine($"  certificate   : {c.Config.CertificatePath}");
                    Console.WriteLine();
                }
                // The success line is printed only when the problem list is empty. Otherwise the
                // problems are listed and no count is shown.
                if (inventoryProblems.Count > 0) {
                    Console.WriteLine("PROBLEMS:");
                    foreach (var p in inventoryProblems) Console.WriteLine("  - " + p);
                } else {
                    Console.WriteLine($"{inventory.Count} company/companies configured, no problems found.");
                }
                return;
            }
            if (args.Contains("--fix")) {
                // One-shot repairs. Nothing is written without --apply; --sage-user overrides the
                // Sage login, with the password taken from SAGE_FIX_PASSWORD.
                int fi = Array.IndexOf(args, "--fix");
                // The fix name is the word right after --fix, unless that word is itself a flag.
                // For example, "--fix --apply" gives an empty name and so falls into the listing
                // below.
                string fixName = fi >= 0 && fi + 1 < args.Length && !args[fi + 1].StartsWith("--") ? args[fi + 1] : "";
                // An empty name or "list" (any case) only prints the catalogue and returns,
                // without reading any configuration or touching Sage.
                if (fixName.Length == 0 || fixName.Equals("list", StringComparison.OrdinalIgnoreCase)) {
                    Console.WriteLine("Available fixes:");
                    foreach (var f in SageSdoService.AvailableFixes) {
                        Console.WriteLine($"  {f.Name}");
                        Console.WriteLine($"      {f.Summary}");
                        Console.WriteLine($"      {f.Usage}");
                    }
                    Console.WriteLine();
                    Console.WriteLine("Add --company <key> on a multi-company install (see --list-companies).");
                    Console.WriteLine("Nothing is written unless --apply is given.");
                    return;
                }

                // Maps every other flag to the value that follows it, or to "" when the next word
                // is a flag or missing. For example, "--fix reprice --company acme --patch-bytes
                // --apply" gives {company: acme, patch-bytes: ""}. Keys are matched without regard
                // to case and a repeated flag keeps its last value. Only the space-separated form
                // is split, so "--company=acme" is stored under the key "company=acme".
                var fa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < args.Length; i++)
                    if (args[i].StartsWith("--") && args[i] != "--fix" && args[i] != "--apply")
                        fa[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : "";
                // Without --apply, RunFix receives false and runs as a dry run.
                bool applyFix = args.Contains("--apply");

                ConnectorConfig fixConfig;
                // The presence of any company file makes this a multi-company install. An explicit
                // key is then required instead of falling back to config.ini.
                if (MultiConfig.CompanyFileCount() > 0) {
                    if (!fa.TryGetValue("company", out var fixKey) || fixKey.Length == 0) {
                        Log.Fatal("--company is required on a multi-company install — refusing to guess which ledger to touch. Run --list-companies to see the keys.");
                        return;
                    }
                    // The problem list is discarded here. A company whose own file loaded can
                    // still be fixed while other company files have problems.
                    var fixTarget = MultiConfig.Find(MultiConfig.LoadAll(out _), fixKey);
                    if (fixTarget is null) { Log.Fatal("No company with key {Key}. Run --list-companies.", fixKey); return; }
                    Log.Information("Fix target company [{Key}] -> {Path}", fixTarget.Key, fixTarget.Config.SageDataPath);
                    fixConfig = fixTarget.Config;
                } else {
                    // On a single-company install the fix reads config.ini from the install
                    // folder, which is also the current directory set at startup.
                    fixConfig = ConnectorConfig.Load(Path.Combine(AppContext.BaseDirectory, "config.ini"));
                    if (!fixConfig.IsLoaded) { Log.Error("Config not loaded: {Error}", fixConfig.LoadError); return; }
                }

                // The username is replaced whenever --sage-user has a value. The password changes
                // only when SAGE_FIX_PASSWORD is non-empty; otherwise the configured password is
                // used with the new user.
                if (fa.TryGetValue("sage-user", out var fixUser) && fixUser.Length > 0) {
                    fixConfig.SageUsername = fixUser;
                    var fixPw = Environment.GetEnvironmentVariable("SAGE_FIX_PASSWORD");
                    if (!string.IsNullOrEmpty(fixPw)) fixConfig.SagePassword = fixPw;
                    Log.Information("Fix logs in to Sage as {User}", fixUser);
                }
                Log.Information("Running fix {Fix} ({Mode})", fixName, applyFix ? "APPLY" : "dry run");

                // Bridges Serilog into Microsoft.Extensions.Logging for SageSdoService. Both
                // objects are disposed at the end of this block in reverse order, the service
                // first and then the factory.
                using var flf = LoggerFactory.Create(b => b.AddSerilog());
                using var fs = new SageSdoService(fixConfig, flf.CreateLogger<SageSdoService>());
                // --patch-bytes is a file edit — it must not require, or wait on, Sage.
                bool fixNeedsSage = !fa.ContainsKey("patch-bytes");
                // When Sage is needed and the connection fails, the mode returns before RunFix, so
                // no fix runs without a connection.
                if (fixNeedsSage && !fs.Connect()) {
                    Log.Error("Failed to connect to Sage: {Error}", fs.LastError);
                    return;
                }
                Console.WriteLine();
                // RunFix receives the whole flag map, including company, sage-user and
                // patch-bytes, and returns the report text printed here.
                Console.WriteLine(fs.RunFix(fixName, fa, applyFix));
                // Disconnect runs only when Connect was called. If RunFix throws, the exception
                // skips this step and the outer catch logs it, while the using declarations still
                // dispose the service.
                if (fixNeedsSage) fs.Disconnect();
                return;
            }
            if (args.Contains("--dump-tlb")) {
                int ti = Array.IndexOf(args, "--dump-tlb");
                // The path is the first word after the flag; when it is absent or a flag, the
                // default SDO type library path is used.
                string tlbPath = (ti >= 0 && ti + 1 < args.Length && !args[ti + 1].StartsWith("--"))
                    ? args[ti + 1] : @"C:\Program Files\Sage\Accounts\SDO\V34\SdoENG.tlb";
                // Optional second argument, "Invoice" by default.
                string tlbMethod = (ti >= 0 && ti + 2 < args.Length && !args[ti + 2].StartsWith("--"))
                    ? args[ti + 2] : "Invoice";
                // Runs before the multi-company guard and without any configuration or Sage
                // connection.
                TlbDumper.Dump(tlbPath, tlbMethod);
                return;
            }

            // The diagnostic modes below read config.ini directly, so they are refused on a
            // multi-company install.
            var exemptFlags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "--list-companies", "--company", "--child" };
            // Keeps the part before any '=', so "--company=acme" is compared as "--company". Any
            // other flag, including unrecognised ones, is collected. For example, "--child
            // --company acme --verbose" yields ["--verbose"].
            var other = args.Where(a => a.StartsWith("--"))
                .Select(a => a.Split('=')[0])
                .Where(a => !exemptFlags.Contains(a)).Distinct().ToArray();
            // Single-company installs pass straight through. With company files present, any
            // leftover flag stops the run before config.ini is read.
            if (other.Length > 0 && MultiConfig.CompanyFileCount() > 0) {
                Log.Fatal("Refusing to run {Modes} on a multi-company install: these modes read " +
                          "config.ini directly and cannot yet be pointed at a specific company, so " +
                          "they would act on whichever company config.ini names — possibly the wrong " +
                          "ledger. Run --list-companies to see what is configured.",
                          string.Join(" ", other));
                return;
            }

            // Every mode from here to the field dump follows the same steps. It loads config.ini
            // from the install folder, returns on a load error, creates a logger factory and
            // SageSdoService, and returns if Connect fails. It then runs one service method,
            // prints its text and disconnects.
            if (args.Contains("--probe-ledger")) {
                Log.Information("Running in IUpdateLedgers.Post() probe mode (--probe-ledger)");
                int pli = Array.IndexOf(args, "--probe-ledger");
                // The bank id is optional. It stays null when the next word is missing or is
                // another flag, and ProbeUpdateLedgers receives that null.
                string? probeBankId = (pli >= 0 && pli + 1 < args.Length && !args[pli + 1].StartsWith("--")) ? args[pli + 1] : null;
                var probeConfigPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var probeConfig = ConnectorConfig.Load(probeConfigPath);
                if (!probeConfig.IsLoaded) { Log.Error("Config not loaded: {Error}", probeConfig.LoadError); return; }
                using var probeLf = LoggerFactory.Create(b => b.AddSerilog());
                using var probeSvc = new SageSdoService(probeConfig, probeLf.CreateLogger<SageSdoService>());
                if (!probeSvc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", probeSvc.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; running ledger probe...", probeConfig.SageVersion);
                var probeOut = probeSvc.ProbeUpdateLedgers(probeBankId);
                Console.WriteLine();
                Console.WriteLine(probeOut);
                probeSvc.Disconnect();
                return;
            }

            if (args.Contains("--test-header-edit")) {
                var cfgPathH = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var confH = ConnectorConfig.Load(cfgPathH);
                if (!confH.IsLoaded) { Log.Error("Config not loaded: {Error}", confH.LoadError); return; }
                using var lfH = LoggerFactory.Create(b => b.AddSerilog());
                using var svcH = new SageSdoService(confH, lfH.CreateLogger<SageSdoService>());
                if (!svcH.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svcH.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; running header-edit test...", confH.SageVersion);
                Console.WriteLine();
                // TestHeaderEdit returns a text report that is printed as it is. The mode takes no
                // arguments.
                Console.WriteLine(svcH.TestHeaderEdit());
                svcH.Disconnect();
                return;
            }

            // Repair nominal code and tax on sales orders, given as a comma-separated list.
            if (args.Contains("--fix-order")) {
                int fo = Array.IndexOf(args, "--fix-order");
                string orderArg = (fo >= 0 && fo + 1 < args.Length && !args[fo + 1].StartsWith("--")) ? args[fo + 1] : "";
                // RemoveEmptyEntries and TrimEntries together drop blanks and spaces. For example,
                // "49586, ,49644" gives ["49586", "49644"].
                var orders = orderArg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // An empty list is rejected before Sage is opened. Non-numeric entries are found
                // only after connecting and are skipped one by one.
                if (orders.Length == 0) {
                    Log.Error("--fix-order needs comma-separated order numbers, e.g. --fix-order 49586,49644");
                    return;
                }
                var cfgPathFo = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var confFo = ConnectorConfig.Load(cfgPathFo);
                if (!confFo.IsLoaded) { Log.Error("Config not loaded: {Error}", confFo.LoadError); return; }
                using var lfFo = LoggerFactory.Create(b => b.AddSerilog());
                using var svcFo = new SageSdoService(confFo, lfFo.CreateLogger<SageSdoService>());
                if (!svcFo.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svcFo.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; fixing {N} order(s)...", confFo.SageVersion, orders.Length);
                foreach (var o in orders) {
                    // A non-numeric entry is reported and skipped, and the remaining orders are
                    // still processed.
                    if (!int.TryParse(o, out int orderNo)) { Console.WriteLine($"skip non-numeric: {o}"); continue; }
                    Console.WriteLine();
                    Console.WriteLine(svcFo.FixOrderNominalAndTax(orderNo));
                }
                svcFo.Disconnect();
                return;
            }

            // Probe the sales-order-to-ledger flow.
            if (args.Contains("--probe-so-ledger")) {
                Log.Information("Running in SO->ledger full-flow probe mode (--probe-so-ledger)");
                var cfgPathSo = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var confSo = ConnectorConfig.Load(cfgPathSo);
                if (!confSo.IsLoaded) { Log.Error("Config not loaded: {Error}", confSo.LoadError); return; }
                using var lfSo = LoggerFactory.Create(b => b.AddSerilog());
                using var svcSo = new SageSdoService(confSo, lfSo.CreateLogger<SageSdoService>());
                if (!svcSo.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svcSo.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; running SO->ledger probe...", confSo.SageVersion);
                var soProbeOut = svcSo.ProbeSalesOrderToLedger();
                Console.WriteLine();
                Console.WriteLine(soProbeOut);
                svcSo.Disconnect();
                return;
            }

            // Post one existing, unposted sales order to the ledger.
            if (args.Contains("--post-so")) {
                int pso = Array.IndexOf(args, "--post-so");
                // The order number must come right after the flag and parse as an integer;
                // otherwise the usage line is logged and nothing connects.
                if (pso < 0 || pso + 1 >= args.Length || !int.TryParse(args[pso + 1], out int orderNo)) {
                    Log.Error("Usage: --post-so <orderNumber>"); return;
                }
                Log.Information("Running in post-existing-SO mode (--post-so {Order})", orderNo);
                var cfgPathPS = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var confPS = ConnectorConfig.Load(cfgPathPS);
                if (!confPS.IsLoaded) { Log.Error("Config not loaded: {Error}", confPS.LoadError); return; }
                using var lfPS = LoggerFactory.Create(b => b.AddSerilog());
                using var svcPS = new SageSdoService(confPS, lfPS.CreateLogger<SageSdoService>());
                if (!svcPS.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svcPS.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; posting SO {Order}...", confPS.SageVersion, orderNo);
                // The detail text is printed whether posting succeeded or not. The boolean result
                // appears only in the log.
                bool psOk = svcPS.PostSalesOrderToLedger(orderNo, out var psDetail);
                Console.WriteLine();
                Console.WriteLine(psDetail);
                Log.Information("post-so {Order} result: {Ok}", orderNo, psOk);
                svcPS.Disconnect();
                return;
            }

            if (args.Contains("--backfill-so-names")) {
                int nb = Array.IndexOf(args, "--backfill-so-names");
                string nbArg = (nb >= 0 && nb + 1 < args.Length && !args[nb + 1].StartsWith("--")) ? args[nb + 1] : "";
                // Entries that fail to parse become -1 and are filtered out together with zero and
                // negative numbers. For example, "49701,abc,0,49702" gives [49701, 49702].
                // Duplicates are kept.
                var nbList = nbArg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => int.TryParse(s, out var v) ? v : -1).Where(v => v > 0).ToList();
                if (nbList.Count == 0) { Log.Error("--backfill-so-names needs comma-separated order numbers, e.g. --backfill-so-names 49701,49702"); return; }
                Log.Information("Running in NAME backfill mode (--backfill-so-names) for {N} order(s)", nbList.Count);
                var cfgNb = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var confNb = ConnectorConfig.Load(cfgNb);
                if (!confNb.IsLoaded) { Log.Error("Config not loaded: {Error}", confNb.LoadError); return; }
                using var lfNb = LoggerFactory.Create(b => b.AddSerilog());
                using var svcNb = new SageSdoService(confNb, lfNb.CreateLogger<SageSdoService>());
                if (!svcNb.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svcNb.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; backfilling {N} order name(s)...", confNb.SageVersion, nbList.Count);
                Console.WriteLine();
                Console.WriteLine(svcNb.BackfillSalesOrderNames(nbList));
                svcNb.Disconnect();
                return;
            }

            if (args.Contains("--backfill-invoice-names")) {
                int ni = Array.IndexOf(args, "--backfill-invoice-names");
                string niArg = (ni >= 0 && ni + 1 < args.Length && !args[ni + 1].StartsWith("--")) ? args[ni + 1] : "";
                // Same filtering as the sales-order backfill. Only positive integers reach
                // BackfillInvoiceNames.
                var niList = niArg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => int.TryParse(s, out var v) ? v : -1).Where(v => v > 0).ToList();
                if (niList.Count == 0) { Log.Error("--backfill-invoice-names needs comma-separated invoice numbers, e.g. --backfill-invoice-names 49547,49548"); return; }
                Log.Information("Running in INVOICE NAME backfill mode (--backfill-invoice-names) for {N} invoice(s)", niList.Count);
                var cfgNi = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var confNi = ConnectorConfig.Load(cfgNi);
                if (!confNi.IsLoaded) { Log.Error("Config not loaded: {Error}", confNi.LoadError); return; }
                using var lfNi = LoggerFactory.Create(b => b.AddSerilog());
                using var svcNi = new SageSdoService(confNi, lfNi.CreateLogger<SageSdoService>());
                if (!svcNi.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svcNi.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; backfilling {N} invoice name(s)...", confNi.SageVersion, niList.Count);
                Console.WriteLine();
                Console.WriteLine(svcNi.BackfillInvoiceNames(niList));
                svcNi.Disconnect();
                return;
            }

            // Research probe on closing a sales order; takes the order number and its invoice number.
            if (args.Contains("--probe-close-so")) {
                int pcs = Array.IndexOf(args, "--probe-close-so");
                int pcsOrder = 0, pcsInv = 0;
                // Both numbers must follow the flag as separate words. When only one is present
                // this block is skipped, both stay 0, and the check below rejects the run.
                if (pcs >= 0 && pcs + 2 < args.Length) {
                    int.TryParse(args[pcs + 1], out pcsOrder);
                    int.TryParse(args[pcs + 2], out pcsInv);
                }
                // TryParse writes 0 on failure, so a non-numeric or non-positive value is also
                // caught here before Sage is opened.
                if (pcsOrder <= 0 || pcsInv <= 0) { Log.Error("Usage: --probe-close-so <orderNumber> <invoiceNumber>"); return; }
                Log.Information("Running SO-close research probe (--probe-close-so {Order} {Inv})", pcsOrder, pcsInv);
                var cfgPathCs = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var confCs = ConnectorConfig.Load(cfgPathCs);
                if (!confCs.IsLoaded) { Log.Error("Config not loaded: {Error}", confCs.LoadError); return; }
                using var lfCs = LoggerFactory.Create(b => b.AddSerilog());
                using var svcCs = new SageSdoService(confCs, lfCs.CreateLogger<SageSdoService>());
                if (!svcCs.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svcCs.LastError); return; }
                Console.WriteLine();
                Console.WriteLine(svcCs.ProbeCloseSalesOrder(pcsOrder, pcsInv));
                svcCs.Disconnect();
                return;
            }

            if (args.Contains("--probe-sdo")) {
                Log.Information("Running in SDO write-path probe mode (--probe-sdo)");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) {
                    Log.Error("Config not loaded: {Error}", conf.LoadError);
                    return;
                }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) {
                    Log.Error("Failed to connect to Sage: {Error}", svc.LastError);
                    return;
                }
                Log.Information("Connected to Sage SDO v{Version}; running probe...", conf.SageVersion);
                // ProbeV34WritePaths returns a text report that is printed after a blank line.
                var probeOut = svc.ProbeV34WritePaths();
                Console.WriteLine();
                Console.WriteLine(probeOut);
                svc.Disconnect();
                return;
            }

            // Staging-only check of the FOREIGN flags on a newly created sales order.
            if (args.Contains("--verify-foreign")) {
                // The staging note is only logged. The ledger this mode works on is whichever one
                // config.ini names.
                Log.Information("Running FOREIGN-mirror verification (--verify-foreign) — creates + deletes one test SO; STAGING only");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                // VerifyForeignOnCreate returns the verification report as text.
                var foreignOut = svc.VerifyForeignOnCreate();
                Console.WriteLine();
                Console.WriteLine(foreignOut);
                svc.Disconnect();
                return;
            }

            // Staging-only check of the FOREIGN flags when sales orders are amended.
            if (args.Contains("--verify-foreign-update")) {
                Log.Information("Running FOREIGN-on-UPDATE verification (--verify-foreign-update) — creates/amends/deletes test SOs; STAGING only");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                // VerifyForeignOnUpdate returns its report as text and takes no arguments.
                var uOut = svc.VerifyForeignOnUpdate();
                Console.WriteLine();
                Console.WriteLine(uOut);
                svc.Disconnect();
                return;
            }

            // Staging-only bench of in-place line edits on test orders.
            if (args.Contains("--bench-line-edit")) {
                Log.Information("Running in-place line-edit BENCH (--bench-line-edit) — creates/amends/deletes test SOs; STAGING only");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                Console.WriteLine();
                // The bench's report is printed straight from the return value of
                // BenchLineEditProbe.
                Console.WriteLine(svc.BenchLineEditProbe());
                svc.Disconnect();
                return;
            }

            if (args.Contains("--test-write")) {
                // As with the other write tests, the staging note is only a log message. The
                // target is taken from config.ini.
                Log.Information("Running in write-path END-TO-END TEST mode (--test-write) — creates a real test invoice + dispatch; STAGING only");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                Log.Information("Connected to Sage SDO v{Version}; running write test...", conf.SageVersion);
                var out_ = svc.TestV34WritePaths();
                Console.WriteLine();
                Console.WriteLine(out_);
                svc.Disconnect();
                return;
            }

            if (args.Contains("--test-all-writes")) {
                // TestAllV34Writes takes no arguments. Its text report is printed once it returns.
                Log.Information("Running FULL WRITE PARITY test (--test-all-writes) — creates/edits/deletes test data; STAGING only");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                var out_ = svc.TestAllV34Writes();
                Console.WriteLine();
                Console.WriteLine(out_);
                svc.Disconnect();
                return;
            }

            if (args.Contains("--test-so-append")) {
                Log.Information("Running SO LINE-APPEND probe (--test-so-append) — creates + deletes dummy SOs; STAGING only");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                var out_ = svc.TestSalesOrderLineAppend();
                Console.WriteLine();
                Console.WriteLine(out_);
                svc.Disconnect();
                return;
            }

            if (args.Contains("--test-so-comment")) {
                // The log message states that this test restores the original values. That
                // behaviour lies in TestSalesOrderSerialComment.
                Log.Information("Running SO LINE-COMMENT serial-stamp test (--test-so-comment) — non-destructive, restores originals");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                var out_ = svc.TestSalesOrderSerialComment();
                Console.WriteLine();
                Console.WriteLine(out_);
                svc.Disconnect();
                return;
            }

            if (args.Contains("--test-posted-comment")) {
                Log.Information("Running POSTED-ORDER line-comment edit probe (--test-posted-comment)");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                var out_ = svc.TestPostedOrderCommentEdit();
                Console.WriteLine();
                Console.WriteLine(out_);
                svc.Disconnect();
                return;
            }

            if (args.Contains("--test-odbc")) {
                // Runs TestOdbcDateLiteral after a normal SDO connection and prints the text it
                // returns.
                Log.Information("Running ODBC date-literal test (--test-odbc)");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                var out_ = svc.TestOdbcDateLiteral();
                Console.WriteLine();
                Console.WriteLine(out_);
                svc.Disconnect();
                return;
            }

            if (args.Contains("--test-locking")) {
                int li = Array.IndexOf(args, "--test-locking");
                // The order number is passed on as a string without parsing, so any non-flag word
                // is accepted.
                string lockArg = (li + 1 < args.Length && !args[li + 1].StartsWith("--")) ? args[li + 1] : "";
                if (string.IsNullOrEmpty(lockArg)) { Log.Error("Usage: --test-locking <orderNumber>"); return; }
                Log.Information("Running MULTI-USER LOCK test (--test-locking {Order}) — STAGING only", lockArg);
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                var out_ = svc.TestRecordLocking(lockArg);
                Console.WriteLine();
                Console.WriteLine(out_);
                svc.Disconnect();
                return;
            }

            // Deletes the invoices whose numbers follow the flag.
            if (args.Contains("--delete-invoice")) {
                int di = Array.IndexOf(args, "--delete-invoice");
                // Takes every word after the flag up to the next flag. For example,
                // "--delete-invoice 101 102 --x" gives ["101", "102"]. With no numbers the mode
                // still connects, deletes nothing and disconnects.
                var nums = args.Skip(di + 1).TakeWhile(a => !a.StartsWith("--")).ToArray();
                Log.Information("Running in invoice-delete mode (--delete-invoice {Nums})", string.Join(",", nums));
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) { Log.Error("Config not loaded: {Error}", conf.LoadError); return; }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) { Log.Error("Failed to connect to Sage: {Error}", svc.LastError); return; }
                foreach (var n in nums) {
                    // Words that do not parse are skipped silently. A failed delete prints
                    // LastError and the loop carries on with the next number.
                    if (int.TryParse(n, out int invoiceNo)) {
                        bool ok = svc.DeleteInvoiceByNumber(invoiceNo);
                        Console.WriteLine(ok ? $"Deleted invoice {invoiceNo}" : $"FAILED to delete {invoiceNo}: {svc.LastError}");
                    }
                }
                svc.Disconnect();
                return;
            }

            if (args.Contains("--dump-fields")) {
                Log.Information("Running in field discovery mode (--dump-fields)");
                var cfgPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
                var conf = ConnectorConfig.Load(cfgPath);
                if (!conf.IsLoaded) {
                    Log.Error("Config not loaded: {Error}", conf.LoadError);
                    return;
                }
                using var lf = LoggerFactory.Create(b => b.AddSerilog());
                using var svc = new SageSdoService(conf, lf.CreateLogger<SageSdoService>());
                if (!svc.Connect()) {
                    Log.Error("Failed to connect to Sage: {Error}", svc.LastError);
                    return;
                }
                // The output file name embeds the configured version. For example, SageVersion 34
                // writes sdo-fields-v34.ini in the program data directory.
                int vers = conf.SageVersion;
                Log.Information("Connected to Sage SDO v{Version}", vers);
                var fields = svc.DumpFieldMap();
                // An empty discovery writes no file, so an existing map for that version is left
                // in place.
                if (fields.Count == 0) {
                    Log.Error("No fields discovered");
                    return;
                }
                var outDir = SdoFieldMap.GetProgramDataDir();
                var outFile = Path.Combine(outDir, $"sdo-fields-v{vers}.ini");
                SdoFieldMap.WriteIni(fields, vers, outFile);
                Log.Information("Field map written to {Path}", outFile);
                svc.Disconnect();
                return;
            }

            // --company <key> or --company=<key> runs a single company.
            string? companyKey = null;
            bool companyFlagSeen = false;
            // Only the first --company occurrence is used. The "--company=acme" form takes
            // everything after the first '=', and the spaced form takes the next word unless it is
            // a flag.
            for (int ai = 0; ai < args.Length; ai++) {
                if (args[ai].StartsWith("--company=", StringComparison.OrdinalIgnoreCase)) {
                    companyFlagSeen = true;
                    companyKey = args[ai][(args[ai].IndexOf('=') + 1)..];
                    break;
                }
                if (string.Equals(args[ai], "--company", StringComparison.OrdinalIgnoreCase)) {
                    companyFlagSeen = true;
                    if (ai + 1 >= args.Length || args[ai + 1].StartsWith("--")) break;
                    companyKey = args[ai + 1];
                    break;
                }
            }
            // Catches "--company=", "--company" at the end of the arguments, and "--company
            // --child", which all leave the key empty or null.
            if (companyFlagSeen && string.IsNullOrWhiteSpace(companyKey)) {
                Log.Fatal("--company was given without a value. Run --list-companies to see the keys.");
                return;
            }

            // A child is a per-company process run under the supervisor. It skips Windows service
            // registration and its own update feed.
            bool childMode = args.Contains("--child");
            // Any file in companies\ counts as a multi-company install, even if it fails to parse.
            int companyFilesOnDisk = MultiConfig.CompanyFileCount();
            var companies = MultiConfig.LoadAll(out var configProblems);
            bool hasCompanies = companyFilesOnDisk > 0;

            // Problems are logged on every install. They stop the start only when company files
            // exist, as checked next.
            foreach (var msg in configProblems) Log.Error("Configuration problem: {Problem}", msg);

            // On a multi-company install a broken company file stops the service.
            if (hasCompanies && configProblems.Count > 0) {
                Log.Fatal("Refusing to start: {Count} configuration problem(s) above. Fix them, or rename the offending companies\\<key>.ini to <key>.ini.off to take that company out of service deliberately.", configProblems.Count);
                return;
            }

            // Count what is on disk, not what loaded: running only the files that parse
            // would silently leave a company unsynced.
            if (hasCompanies && companies.Count != companyFilesOnDisk) {
                Log.Fatal("Refusing to start: {Files} company file(s) present but only {Loaded} loaded. Running the ones that happen to parse would silently leave a company unsynced.",
                    companyFilesOnDisk, companies.Count);
                return;
            }

            // Becomes the supervisor only when no key was given and there are at least two
            // companies. A single company, or a run with --company, falls through to the
            // single-company host.
            if (companyKey is null && companies.Count > 1) {
                Log.Information("Starting Sage Connector Service (supervisor, {Count} companies)", companies.Count);

                var supHostBuilder = Host.CreateApplicationBuilder(args);
                supHostBuilder.Services
                    .AddWindowsService(options => options.ServiceName = "SageConnectorService");
                if (OperatingSystem.IsWindows())
                    supHostBuilder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostLifetime, PatientServiceLifetime>();
                // Must out-wait the children's own stop, not the default 5 seconds.
                supHostBuilder.Services.Configure<HostOptions>(o =>
                    o.ShutdownTimeout = CompanySupervisor.ChildStopGrace + TimeSpan.FromSeconds(20));
                // AddSerilog with no logger argument routes host logging to the static Log.Logger,
                // here the bootstrap logger that writes service-.log and the "supervisor" outbox.
                supHostBuilder.Services.AddSerilog();
                // The loaded company list is registered as a singleton for the supervisor to
                // resolve.
                supHostBuilder.Services.AddSingleton<IEnumerable<CompanyEntry>>(companies);
                supHostBuilder.Services.AddHostedService<CompanySupervisor>();
                // One update feed for the whole install, covering every company's status file.
                supHostBuilder.Services.AddSingleton(new UpdateFeedOptions(
                    LegacyForFeed(companies),
                    companies.Select(c => Path.Combine(
                        ConnectorConfig.AppDataDirectory,
                        $"status.{c.Key}.json")).ToList(),
                    companies.Select(c => c.Config.ConnectorId).ToList()));
                supHostBuilder.Services.AddHostedService<UpdateFeedService>();
                var supHost = supHostBuilder.Build();
                // Runs until the service or console is stopped. The return that follows then exits
                // through the finally block.
                await supHost.RunAsync();
                return;
            }

            // With a key, the company is looked up. Without one, the first entry is used, which
            // covers both the single company and the synthesised legacy config.ini.
            var selectedCompany = companyKey is not null
                ? MultiConfig.Find(companies, companyKey)
                : companies.FirstOrDefault();
            // An unknown key lists the known keys and stops instead of falling back to another
            // company.
            if (companyKey is not null && selectedCompany is null) {
                Log.Fatal("No company '{Key}' is configured. Known: {Known}",
                    companyKey, string.Join(", ", companies.Select(c => c.Key)));
                return;
            }
            // Reached when no key was given and nothing loaded. A key that matched always yields a
            // company.
            if (selectedCompany is null) {
                Log.Fatal("No company configuration found — nothing to run");
                return;
            }

            // Only multi-company installs scope the context and logger. A legacy single-company
            // run keeps the unscoped context, so its status file is status.json.
            if (hasCompanies) {
                // A company keeps the existing single-company sync state only when it has the
                // same ConnectorId as the legacy config.ini.
                var legacyCfg = ConnectorConfig.Load(MultiConfig.LegacyConfigPath);
                // Matching ignores case and needs a non-blank legacy id. For example, config.ini
                // id "ABC" and company id "abc" continue the old state, while a blank legacy id
                // never does.
                bool scopeLikeLegacy = legacyCfg.IsLoaded && !string.IsNullOrWhiteSpace(legacyCfg.ConnectorId)
                    && string.Equals(legacyCfg.ConnectorId, selectedCompany.Config.ConnectorId,
                        StringComparison.OrdinalIgnoreCase);
                // Must come before the new log path and the status path, because
                // CompanyContext.LogFileName and CompanyContext.IsScoped/Key feed both of them.
                CompanyContext.Set(selectedCompany.Key, scopeLikeLegacy);
                Log.Information(scopeLikeLegacy
                    ? "Company '{Key}' continues the existing single-company sync state (same ConnectorId as config.ini)"
                    : "Company '{Key}' starts with no sync state — a full reconciliation is expected on first run", selectedCompany.Key);

                // Each company gets its own rolling log and report outbox.
                var childLogPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SageConnector", "logs", CompanyContext.LogFileName("service"));
                // Flushes and closes the bootstrap logger before it is replaced, so the startup
                // lines already written end up in service-.log. Later lines go to the company's
                // own file.
                Log.CloseAndFlush();
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .Enrich.WithProperty("company", selectedCompany.Key)
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.File(childLogPath,
                        rollingInterval: Serilog.RollingInterval.Day,
                        retainedFileCountLimit: 30,
                        fileSizeLimitBytes: 1_073_741_824,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.Sink(new ReportOutboxSink(selectedCompany.Key, false))
                    .WriteTo.Sink(new SageBusyLogSink())
                    .CreateLogger();
            }

            Log.Information("Starting Sage Connector Service (company '{Key}' — {Sage} -> {Backend}){Child}",
                selectedCompany.Key, selectedCompany.Config.SageDataPath,
                selectedCompany.Config.WebSocketUrl, childMode ? " [child]" : "");
            Log.Information("Configuration read from {Path}", selectedCompany.SourcePath);

            // Both children and standalone company runs come through here. The two differ only in
            // the childMode branches below.
            var builder = Host.CreateApplicationBuilder(args);

            // A child runs under the supervisor, so only a standalone run registers as a
            // Windows service.
            if (!childMode) {
                builder.Services
                    .AddWindowsService(options => options.ServiceName = "SageConnectorService");
                if (OperatingSystem.IsWindows())
                    builder.Services.AddSingleton<Microsoft.Extensions.Hosting.IHostLifetime, PatientServiceLifetime>();
                builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(50));
            }

            // Uses whatever Log.Logger holds at this point, which is why the per-company logger
            // was installed above.
            builder.Services.AddSerilog();

            // The selected company's configuration becomes the ConnectorConfig that every factory
            // below resolves.
            builder.Services.AddSingleton(_ => selectedCompany.Config);
            // Built on first resolution. When the certificate check fails, the warning is logged
            // and the instance is returned without a loaded certificate.
            builder.Services.AddSingleton<CertificateAuth>(sp => {
                var cfg = sp.GetRequiredService<ConnectorConfig>();
                var logger = sp.GetRequiredService<ILogger<CertificateAuth>>();
                var auth = new CertificateAuth(logger);

                if (cfg.HasValidCertificate()) {
                    auth.LoadFromFile(cfg.CertificatePath);
                } else {
                    Log.Warning("Certificate not configured or file not found");
                }
                return auth;
            });

            builder.Services.AddSingleton<ConnectionStatus>();
            // This factory can connect to Sage when it is first resolved. It loads the field map
            // for the configured version, or for 29 when SageVersion is zero or less. If no map
            // exists, it connects once, generates the map from the live SDO and disconnects again.
            // When that connection fails, the unloaded map is still passed to SetFieldMap.
            builder.Services.AddSingleton<ISageService>(sp => {
                var cfg = sp.GetRequiredService<ConnectorConfig>();
                var logger = sp.GetRequiredService<ILogger<SageSdoService>>();

                Log.Information("Using SDO service for Sage");
                var sdoService = new SageSdoService(cfg, logger);

                int sdoVersion = cfg.SageVersion > 0 ? cfg.SageVersion : 29;
                var fieldMap = SdoFieldMap.LoadForVersion(sdoVersion, logger);
                if (!fieldMap.IsLoaded) {
                    Log.Information("No field map for v{Version} - attempting auto-generation from live SDO", sdoVersion);
                    if (sdoService.Connect()) {
                        fieldMap = SdoFieldMap.GenerateForVersion(sdoService, sdoVersion, logger);
                        sdoService.Disconnect();
                    } else {
                        Log.Warning("Could not connect to Sage for field map generation: {Error}", sdoService.LastError);
                    }
                }
                sdoService.SetFieldMap(fieldMap);

                return sdoService;
            });
            // SocketService shares the single CertificateAuth and ConnectionStatus instances with
            // the rest of the container.
            builder.Services.AddSingleton<SocketService>(sp => {
                var cfg = sp.GetRequiredService<ConnectorConfig>();
                var auth = sp.GetRequiredService<CertificateAuth>();
                var status = sp.GetRequiredService<ConnectionStatus>();
                var logger = sp.GetRequiredService<ILogger<SocketService>>();
                return new SocketService(cfg, auth, status, logger);
            });
            builder.Services.AddSingleton<PrinterService>(sp => {
                var cfg = sp.GetRequiredService<ConnectorConfig>();
                var logger = sp.GetRequiredService<ILogger<PrinterService>>();
                return new PrinterService(cfg, logger);
            });
            builder.Services.AddSingleton<PrinterDiscoveryService>(sp => {
                var cfg = sp.GetRequiredService<ConnectorConfig>();
                var logger = sp.GetRequiredService<ILogger<PrinterDiscoveryService>>();
                return new PrinterDiscoveryService(cfg, logger);
            });
            // DocumentPrintService reuses the same PrinterDiscoveryService singleton registered
            // just above.
            builder.Services.AddSingleton<DocumentPrintService>(sp => {
                var cfg = sp.GetRequiredService<ConnectorConfig>();
                var auth = sp.GetRequiredService<CertificateAuth>();
                var discovery = sp.GetRequiredService<PrinterDiscoveryService>();
                var logger = sp.GetRequiredService<ILogger<DocumentPrintService>>();
                return new DocumentPrintService(cfg, auth, discovery, logger);
            });
            // The ISageService passed in is the same SageSdoService singleton, field map included,
            // that the factory above built.
            builder.Services.AddSingleton<SageWriteService>(sp => {
                var cfg = sp.GetRequiredService<ConnectorConfig>();
                var sage = sp.GetRequiredService<ISageService>();
                var auth = sp.GetRequiredService<CertificateAuth>();
                var logger = sp.GetRequiredService<ILogger<SageWriteService>>();
                return new SageWriteService(cfg, sage, auth, logger, 60);
            });
            // SyncWorker is the hosted service started by this host. Its dependencies are resolved
            // from the registrations above.
            builder.Services.AddHostedService<SyncWorker>();

            // A standalone run publishes its own status file; children are covered by the
            // supervisor's feed.
            if (!childMode) {
                // Uses the same status.<key>.json name the supervisor's feed would list for this
                // company. An unscoped legacy run writes status.json.
                var statusPath = Path.Combine(
                    ConnectorConfig.AppDataDirectory,
                    CompanyContext.IsScoped ? $"status.{CompanyContext.Key}.json" : "status.json");
                // Companies is non-empty here, because selectedCompany was taken from it. That
                // makes the fallback in LegacyForFeed reachable.
                builder.Services.AddSingleton(new UpdateFeedOptions(
                    LegacyForFeed(companies),
                    new[] { statusPath },
                    new[] { selectedCompany.Config.ConnectorId }));
                builder.Services.AddHostedService<UpdateFeedService>();
            }

            // A child also gets a generous stop window so it can disconnect cleanly.
            if (childMode)
                builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(50));

            var host = builder.Build();

            // A child stops when the supervisor signals its stop event.
            System.Threading.EventWaitHandle? childStopListen = null;
            // StopApplication starts the host's normal graceful shutdown, which then has the stop
            // window configured above.
            if (childMode) {
                var lifetime = host.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
                Action onStop = () => lifetime.StopApplication();
                // GetService may return null, in which case a null logger is passed to
                // ChildStopSignal.Listen.
                var stopLogger = host.Services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()?.CreateLogger("ChildStopSignal");
                childStopListen = ChildStopSignal.Listen(onStop, stopLogger);
            }
            // Blocks until the host stops, whether from a service stop, the console or the child
            // stop signal.
            await host.RunAsync();
            // Keep the stop-signal handle alive for the whole run of the host.
            System.GC.KeepAlive(childStopListen);
        } catch (Exception ex) {
            // Catches exceptions from every branch, including host building and service factories,
            // and records them as one fatal entry before the finally block flushes.
            Log.Fatal(ex, "Service terminated unexpectedly");
        } finally {
            Log.CloseAndFlush();
        }
    }

    // The legacy config.ini when it loads, otherwise the first company's configuration.
    internal static ConnectorConfig LegacyForFeed(
            IReadOnlyList<CompanyEntry> companies) {
        // Reads config.ini afresh on each call. When it does not load, the first company's
        // configuration is used. Both callers pass a list with at least one company.
        var legacy = ConnectorConfig.Load(MultiConfig.LegacyConfigPath);
        return legacy.IsLoaded ? legacy : companies.First().Config;
    }
}
