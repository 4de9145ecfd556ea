/*
 * Starts the Sage Connector tray application or, when the first argument names a diagnostic
 * command, runs that command as a console tool that ends the process with a status code. Main
 * first repairs the app data folder's permissions when it is elevated but cannot write there. It
 * then scans the arguments for a --config path, which only the test commands receive. Without a
 * command it sets up a daily rolling Serilog file log, takes a named mutex so only one tray
 * instance runs, wires UI-thread and app-domain exception handlers, and runs the message loop on
 * TrayApplicationContext. The SDO and ODBC tests try several ProgIDs, data paths or connection
 * strings in order and stop at the first that works.
 */
using System.Windows.Forms;
using Serilog;
using SageConnector.Common.Config;

namespace SageConnector.Tray;

static class Program
{
    /// <summary>
    /// Windows Forms requires the single-threaded apartment on the thread that runs the message
    /// loop.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Check if running as admin and fix permissions if needed
        if (ConnectorConfig.IsRunningAsAdmin() && !ConnectorConfig.CanWriteToAppDataDirectory())
        {
            // This repair runs before any argument is examined, so it happens in every mode,
            // including the tray app. Its outcome goes only to the console because the logger is
            // not configured yet.
            Console.WriteLine("Running as admin - fixing folder permissions...");
            if (ConnectorConfig.EnsureFolderPermissions())
            {
                Console.WriteLine("Folder permissions fixed successfully.");
            }
            else
            {
                Console.WriteLine("Warning: Failed to fix folder permissions.");
            }
        }

        // Check for --config parameter anywhere in args
        string? customConfigPath = null;
        // Every argument is scanned, so --config may come before or after the command. If it
        // repeats, the last one wins: "--config a.ini --config b.ini" yields b.ini. A trailing
        // --config with no value is ignored.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].ToLower() == "--config" && i + 1 < args.Length)
            {
                customConfigPath = args[i + 1];
            }
        }

        // Check for diagnostic commands
        if (args.Length > 0)
        {
            // Only the first argument picks a command. "--test-sdo --config C:\x.ini" runs the SDO
            // test, but "--config C:\x.ini --test-sdo" matches no case and falls through to
            // starting the tray. Each command ends the process before logging is set up, so it
            // reports only on the console.
            switch (args[0].ToLower())
            {
                case "--fix-permissions":
                    RunFixPermissions();
                    return;
                case "--diagnose":
                    RunDiagnose();
                    return;
                case "--test-sdo":
                    RunTestSdo(customConfigPath);
                    return;
                case "--test-odbc":
                    RunTestOdbc(customConfigPath);
                    return;
                case "--test-sdo-read":
                    RunTestSdoRead(customConfigPath);
                    return;
                case "--test-sdo-write":
                    RunTestSdoWrite(customConfigPath);
                    return;
            }
        }

        // The tray's logs live in a logs folder under the app data directory, created here on
        // first run.
        var logPath = Path.Combine(ConnectorConfig.AppDataDirectory, "logs");
        if (!Directory.Exists(logPath))
        {
            Directory.CreateDirectory(logPath);
        }

        var logFile = Path.Combine(logPath, "tray-.log"); // the daily roll adds yyyyMMdd
        // Debug as the minimum level means Debug and every higher level is written. The template
        // records millisecond timestamps with the UTC offset and a three-letter level code.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(logFile,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB max per file
                retainedFileCountLimit: 7) // Keep 7 days
            .CreateLogger();

        try
        {
            // The named mutex is owned from creation, and createdNew is false when another process
            // already holds a mutex of this name, meaning a tray instance is running. The using
            // declaration keeps it alive and owned until Main's try block exits after
            // Application.Run returns, so later launches stay blocked for the whole session.
            using var mutex = new Mutex(true, "SageConnectorTray", out bool createdNew);
            if (!createdNew)
            {
                ShowMessage("Sage Connector is already running.", "Sage Connector", MessageBoxIcon.Information);
                return;
            }

            // Initialization must come before any form or control is created, which here means
            // before TrayApplicationContext is constructed.
            ApplicationConfiguration.Initialize();

            // Exceptions thrown on the UI thread during message processing arrive here. They are
            // logged and shown, and the message loop keeps running.
            Application.ThreadException += (s, e) =>
            {
                Log.Error(e.Exception, "Thread exception occurred");
                ShowMessage($"An error occurred: {e.Exception.Message}", "Sage Connector Error", MessageBoxIcon.Error);
            };

            // CatchException routes UI-thread exceptions to the ThreadException handler above
            // instead of the app-domain handler. The mode must be set before any window is
            // created, which is why it precedes Application.Run.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Exceptions from other threads end up here. The handler can only log and report,
            // because the runtime still terminates the process after raising this event.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    Log.Fatal(ex, "Fatal unhandled exception");
                    ShowMessage($"A fatal error occurred: {ex.Message}", "Sage Connector Error", MessageBoxIcon.Error);
                }
            };

            Log.Information("Sage Connector Tray starting...");
            // Application.Run blocks until the context exits the message loop, so the mutex and
            // logger stay in use until then.
            Application.Run(new TrayApplicationContext());
        }
        catch (Exception ex)
        {
            // Failures while constructing the tray context or starting the loop land here. The
            // logger is already configured, so ShowMessage's non-interactive fallback still has
            // somewhere to write.
            Log.Fatal(ex, "Failed to start Sage Connector Tray");
            ShowMessage($"Failed to start: {ex.Message}", "Sage Connector Error", MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every exit from the try, including the already-running return, so buffered
            // log events reach the file.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Fix folder permissions - run with admin rights
    /// </summary>
    static void RunFixPermissions()
    {
        // Exit codes let scripts tell the outcomes apart. Status 1 means not elevated, 0 means
        // permissions were already writable or were repaired, and 2 means the repair failed.
        Console.WriteLine("Sage Connector - Fix Permissions");
        Console.WriteLine("================================");

        if (!ConnectorConfig.IsRunningAsAdmin())
        {
            Console.WriteLine("ERROR: Must run as Administrator to fix permissions.");
            Console.WriteLine("Right-click the application and select 'Run as administrator'.");
            Environment.Exit(1);
            return;
        }

        var appDataDir = ConnectorConfig.AppDataDirectory;
        Console.WriteLine($"Target folder: {appDataDir}");

        // Checking first avoids changing the folder's access rules when the current user can
        // already write there.
        if (ConnectorConfig.CanWriteToAppDataDirectory())
        {
            Console.WriteLine("Permissions are already correct. No fix needed.");
            Environment.Exit(0);
            return;
        }

        Console.WriteLine("Fixing permissions...");
        if (ConnectorConfig.EnsureFolderPermissions())
        {
            Console.WriteLine("SUCCESS: Folder permissions fixed.");
            Console.WriteLine("You can now run Sage Connector without administrator privileges.");
            Environment.Exit(0);
        }
        else
        {
            Console.WriteLine("ERROR: Failed to fix folder permissions.");
            Environment.Exit(2);
        }
    }

    /// <summary>
    /// Run diagnostics
    /// </summary>
    static void RunDiagnose()
    {
        // Prints a read-only report of elevation, folder writability, config and certificate
        // presence, and registered SDO engines. It always exits with status 0, whatever it finds.
        Console.WriteLine("Sage Connector - Diagnostics");
        Console.WriteLine("============================");
        Console.WriteLine();

        // Admin status
        Console.WriteLine($"Running as admin: {ConnectorConfig.IsRunningAsAdmin()}");

        // Directory info
        Console.WriteLine($"App data directory: {ConnectorConfig.AppDataDirectory}");
        Console.WriteLine($"Can write to app data: {ConnectorConfig.CanWriteToAppDataDirectory()}");

        // Config info
        Console.WriteLine($"Config path: {ConnectorConfig.DefaultConfigPath}");
        Console.WriteLine($"Config exists: {File.Exists(ConnectorConfig.DefaultConfigPath)}");

        // Certificate info
        var certPath = Path.Combine(ConnectorConfig.AppDataDirectory, "connector.pem");
        Console.WriteLine($"Certificate path: {certPath}");
        Console.WriteLine($"Certificate exists: {File.Exists(certPath)}");

        // Sage installation
        Console.WriteLine();
        Console.WriteLine("Sage Installation:");
        // Only this fixed 32-bit Program Files location is checked, so an installation elsewhere
        // reports false.
        var sageAccountsDir = @"C:\Program Files (x86)\Sage\Accounts";
        Console.WriteLine($"  Sage Accounts installed: {Directory.Exists(sageAccountsDir)}");

        // Check for any SDOEngine ProgID (v26-v40)
        Console.WriteLine("  SDO Engine check (scanning v26-v40):");
        string? foundProgId = null;
        // Versions are scanned from 40 down to 26 and every registered one is listed. foundProgId
        // keeps the first hit, which is the highest version: with 28 and 32 registered,
        // SDOEngine.32 is reported as active.
        for (int v = 40; v >= 26; v--)
        {
            var progId = $"SDOEngine.{v}";
            try
            {
                // An unregistered ProgID returns null instead of throwing.
                var testType = SageConnector.Common.Services.SageSdoService.EngineTypeFromProgId(progId);
                if (testType != null)
                {
                    Console.WriteLine($"    {progId}: Available");
                    if (foundProgId == null) foundProgId = progId;
                }
            }
            catch (Exception ex)
            {
                // An error on one ProgID is printed and the scan continues with the next version.
                Console.WriteLine($"    {progId}: Error - {ex.Message}");
            }
        }
        if (foundProgId == null)
        {
            Console.WriteLine("    No SDO Engine found - is Sage 50 installed?");
        }
        else
        {
            Console.WriteLine($"  Active SDO Engine: {foundProgId}");
        }

        // Permission check
        Console.WriteLine();
        // The closing status depends only on folder writability, not on whether an SDO engine or
        // the config was found.
        if (!ConnectorConfig.CanWriteToAppDataDirectory())
        {
            Console.WriteLine("ACTION NEEDED: Run with --fix-permissions as Administrator");
        }
        else
        {
            Console.WriteLine("Status: OK - No action needed");
        }

        Environment.Exit(0);
    }

    /// <summary>
    /// Test SDO connection
    /// </summary>
    static void RunTestSdo(string? customConfigPath = null)
    {
        // Talks to the SDO COM engine directly through late binding rather than through
        // SageSdoService, so it can show each ProgID and data path it tries.
        Console.WriteLine("Sage Connector - SDO Test");
        Console.WriteLine("=========================");
        Console.WriteLine();

        if (customConfigPath != null)
        {
            Console.WriteLine($"Using config: {customConfigPath}");
        }

        // customConfigPath is null when no --config was given. A config that fails to load ends
        // the test with status 1 and prints the load error.
        var config = ConnectorConfig.Load(customConfigPath);
        if (!config.IsLoaded)
        {
            Console.WriteLine($"ERROR: {config.LoadError}");
            Environment.Exit(1);
            return;
        }

        Console.WriteLine($"Sage Data Path: {config.SageDataPath}");
        Console.WriteLine($"Sage Username: {config.SageUsername}");
        Console.WriteLine();

        Console.WriteLine("Attempting SDO connection...");

        try
        {
            // Try to create SDO Engine
            dynamic? engine = null;
            // Two ProgID forms are queued per version, highest version first and the SDOEngine
            // form before the SageDataObject form, e.g. SDOEngine.40 then
            // SageDataObject400.SDOEngine. That gives 30 names for versions 40 to 26, and Distinct
            // keeps their first-seen order.
            var progIdsToTry = new List<string>();

            // Add versioned ProgIDs (v26-v40)
            for (int v = 40; v >= 26; v--)
            {
                progIdsToTry.Add($"SDOEngine.{v}");
                progIdsToTry.Add($"SageDataObject{v}0.SDOEngine");
            }

            // The first ProgID that resolves to a type and instantiates wins and stops the loop.
            // One that resolves to null is skipped silently, and one that throws is printed before
            // moving on.
            foreach (var progId in progIdsToTry.Distinct())
            {
                try
                {
                    Console.WriteLine($"  Trying: {progId}");
                    var type = SageConnector.Common.Services.SageSdoService.EngineTypeFromProgId(progId);
                    if (type != null)
                    {
                        engine = Activator.CreateInstance(type);
                        Console.WriteLine($"  SUCCESS: Created SDO Engine using {progId}");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"    Error: {ex.Message}");
                }
            }

            // engine stays null only when every candidate threw or resolved to nothing.
            if (engine is null)
            {
                Console.WriteLine("ERROR: Could not create any SDO Engine. Is Sage 50 installed?");
                Console.WriteLine("Registered ProgIDs can be checked with: reg query HKCR /f SDOEngine /k");
                Environment.Exit(1);
                return;
            }

            // Sage 50 has ACCDATA subfolder - common path patterns:
            // Companies\Demo_123456\ACCDATA\ (standard)
            // Companies\Sage_LimitedX\Demo_123456\ACCDATA\ (nested company folder)
            var basePath = config.SageDataPath;
            // The configured path is always tried first, and up to two derived paths follow it.
            var pathsToTry = new List<string> { basePath };

            // Add variations if path ends with ACCDATA or not
            if (basePath.EndsWith(@"\ACCDATA", StringComparison.OrdinalIgnoreCase))
            {
                // Removing the last 8 characters drops exactly the "\ACCDATA" suffix, which
                // EndsWith matched case-insensitively. For example, C:\Sage\Company.000\ACCDATA
                // becomes C:\Sage\Company.000.
                var pathWithoutAccdata = basePath.Substring(0, basePath.Length - 8);
                pathsToTry.Add(pathWithoutAccdata);
            }
            else if (basePath.EndsWith(@"\Accdata", StringComparison.OrdinalIgnoreCase))
            {
                var pathWithoutAccdata = basePath.Substring(0, basePath.Length - 8);
                pathsToTry.Add(pathWithoutAccdata);
            }

            // Check if there's a parent directory that might be the "real" company folder
            var secondPath = pathsToTry.Count > 1 ? pathsToTry[1] : basePath;
            // The stripped path is examined when one exists, else the configured path. If it
            // contains "Company." its parent is added, so C:\Sage\Company.000\ACCDATA yields a
            // third candidate, C:\Sage.
            if (secondPath.Contains("Company."))
            {
                var parentDir = Path.GetDirectoryName(secondPath);
                if (!string.IsNullOrEmpty(parentDir))
                {
                    pathsToTry.Add(parentDir);
                }
            }

            // Username is passed in upper case.
            var username = config.SageUsername?.ToUpperInvariant() ?? "MANAGER";
            // A missing username defaults to MANAGER and a missing password to an empty string.
            // The console below shows only whether a password is set, never its text.
            var password = config.SagePassword ?? "";

            Console.WriteLine("Will try these paths:");
            foreach (var p in pathsToTry)
                Console.WriteLine($"  - {p}");
            Console.WriteLine($"Username: {username}");
            Console.WriteLine($"Password: {(string.IsNullOrEmpty(password) ? "(empty)" : "(set)")}");
            Console.WriteLine();

            var workspaces = engine.Workspaces;
            var connected = false;
            string? workingPath = null;
            dynamic? workspace = null;

            // Paths are tried in list order. Each attempt adds a fresh workspace named Test1,
            // Test2 and so on, and the first successful Connect records its path and stops the
            // loop.
            for (int attempt = 0; attempt < pathsToTry.Count; attempt++)
            {
                var pathToTry = pathsToTry[attempt];
                Console.WriteLine($"--- Trying path: {pathToTry} ---");

                try
                {
                    workspace = workspaces.Add($"Test{attempt + 1}");
                    workspace.Connect(pathToTry, username, password, "");
                    connected = true;
                    workingPath = pathToTry;
                    Console.WriteLine($"  SUCCESS!");
                    break;
                }
                catch (Exception ex)
                {
                    // A failed attempt disconnects its workspace and ignores any error from that,
                    // so one bad path does not block the next try.
                    Console.WriteLine($"  FAILED: {ex.Message}");
                    // Try to cleanup failed workspace
                    try { workspace?.Disconnect(); } catch { }
                }
            }

            // Reaching here means every candidate path failed, so the test exits with status 1.
            if (!connected)
            {
                Console.WriteLine();
                Console.WriteLine("ERROR: Failed to connect with any path format.");
                Console.WriteLine("Check that:");
                Console.WriteLine("  1. Sage 50 is installed and licensed");
                Console.WriteLine("  2. The data path points to valid Sage company data");
                Console.WriteLine("  3. Username/password are correct");
                Console.WriteLine("  4. Sage is not open with exclusive lock on data files");
                Environment.Exit(1);
                return;
            }

            Console.WriteLine();
            Console.WriteLine($"=================================");
            Console.WriteLine($"SUCCESS: Connected to Sage via SDO!");
            Console.WriteLine($"Working path: {workingPath}");
            Console.WriteLine($"=================================");
            Console.WriteLine();

            // Companies on the machine come from Sage's own company register.
            try
            {
                // The company list comes from Sage's register, not the open workspace. An empty
                // list or a failure to read it is reported but does not change the exit status.
                var registered = SageConnector.Common.Config.SageCompanyRegistry.Enumerate();
                if (registered.Count == 0)
                {
                    Console.WriteLine("Companies: none found in Sage's COMPANY register.");
                }
                else
                {
                    Console.WriteLine($"Companies registered on this machine: {registered.Count}");
                    foreach (var c in registered)
                        Console.WriteLine($"  - {c.AccdataPath}{(c.Exists ? "" : "   (ACCDATA MISSING)")}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Note: Could not enumerate companies: {ex.Message}");
            }

            // workspace holds the connected one here, since the loop breaks right after a
            // successful Connect.
            workspace.Disconnect();
            Console.WriteLine("Disconnected.");
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Catches anything outside the per-attempt handlers, including late-bound calls such
            // as engine.Workspaces, and exits with status 1.
            Console.WriteLine($"ERROR: {ex.Message}");
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Test ODBC connection
    /// </summary>
    static void RunTestOdbc(string? customConfigPath = null)
    {
        // Checks the configured ODBC DSN by connecting with up to three connection strings, then
        // counting rows in three Sage tables.
        Console.WriteLine("Sage Connector - ODBC Test");
        Console.WriteLine("==========================");
        Console.WriteLine();

        if (customConfigPath != null)
        {
            Console.WriteLine($"Using config: {customConfigPath}");
        }

        var config = ConnectorConfig.Load(customConfigPath);
        if (!config.IsLoaded)
        {
            Console.WriteLine($"ERROR: {config.LoadError}");
            Environment.Exit(1);
            return;
        }

        // A DSN is required; without one the test stops with status 1 before any connection is
        // tried.
        var dsn = config.SageOdbcDsn;
        if (string.IsNullOrEmpty(dsn))
        {
            Console.WriteLine("ERROR: No ODBC DSN configured. Set OdbcDsn in config.ini");
            Environment.Exit(1);
            return;
        }

        Console.WriteLine($"ODBC DSN: {dsn}");
        Console.WriteLine($"Sage Username: {config.SageUsername}");
        Console.WriteLine();

        try
        {
            // Sage opens whichever DataPath the connecting DSN declares, else its default.
            var dirPath = (config.SageDataPath ?? "").TrimEnd('\\');
            // Trailing backslashes are trimmed before DIR is appended, so C:\Sage\ACCDATA\ becomes
            // ;DIR=C:\Sage\ACCDATA. An unset data path adds nothing.
            var dirSuffix = string.IsNullOrEmpty(dirPath) ? "" : $";DIR={dirPath}";
            Console.WriteLine($"Sage DataPath (DIR): {(string.IsNullOrEmpty(dirPath) ? "(not set — the DSN default will be used)" : dirPath)}");

            // Attempts run in order: username plus password, DSN alone, then username without
            // password. Each carries the same DIR suffix, and a missing username becomes MANAGER.
            var attempts = new List<string>
            {
                $"DSN={dsn};UID={config.SageUsername ?? "MANAGER"};PWD={config.SagePassword ?? ""}{dirSuffix}",
                $"DSN={dsn}{dirSuffix}" // DSN-only
            };

            // UserName-based connection (UID only, without PWD)
            attempts.Add($"DSN={dsn};UID={config.SageUsername ?? "MANAGER"}{dirSuffix}");

            System.Data.Odbc.OdbcConnection? connection = null;
            foreach (var connString in attempts)
            {
                var masked = connString;
                // For display only, every occurrence of the password text is replaced with ****.
                // The unmasked string is the one actually opened.
                if (!string.IsNullOrEmpty(config.SagePassword))
                {
                    masked = connString.Replace(config.SagePassword, "****");
                }
                Console.WriteLine($"Trying: {masked}");
                try
                {
                    connection = new System.Data.Odbc.OdbcConnection(connString);
                    connection.Open();
                    Console.WriteLine("SUCCESS: Connected!");
                    break;
                }
                catch (Exception attemptEx)
                {
                    // Only the first line of a multi-line driver message is printed. The failed
                    // connection is disposed and cleared, so a null after the loop means every
                    // attempt failed.
                    Console.WriteLine($"  Failed: {attemptEx.Message.Split('\n')[0]}");
                    connection?.Dispose();
                    connection = null;
                }
            }

            if (connection == null)
            {
                Console.WriteLine("ERROR: Failed to connect with any credential combination");
                Environment.Exit(1);
                return;
            }

            // The using block disposes the open connection once the queries finish or throw.
            using (connection)
            {
                Console.WriteLine();

                // Test basic queries
                Console.WriteLine("Querying STOCK table...");
                // One command object is reused, with its text swapped between the three COUNT
                // queries. ExecuteScalar returns the first column of the first row.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) as cnt FROM STOCK";
                    var count = cmd.ExecuteScalar();
                    Console.WriteLine($"  Stock records: {count}");

                    Console.WriteLine();
                    Console.WriteLine("Querying SALES_LEDGER table...");
                    cmd.CommandText = "SELECT COUNT(*) as cnt FROM SALES_LEDGER";
                    count = cmd.ExecuteScalar();
                    Console.WriteLine($"  Customer records: {count}");

                    Console.WriteLine();
                    Console.WriteLine("Querying PURCHASE_LEDGER table...");
                    cmd.CommandText = "SELECT COUNT(*) as cnt FROM PURCHASE_LEDGER";
                    count = cmd.ExecuteScalar();
                    Console.WriteLine($"  Supplier records: {count}");

                    Console.WriteLine();
                    Console.WriteLine("ODBC test completed successfully!");
                }
            }

            // Status 0 is reached only after all three counts succeed; a failing query jumps to
            // the handlers below.
            Environment.Exit(0);
        }
        catch (System.Data.Odbc.OdbcException ex)
        {
            Console.WriteLine($"ODBC ERROR: {ex.Message}");
            // An OdbcException can carry several driver errors, and each is printed with its
            // SQLSTATE code.
            foreach (System.Data.Odbc.OdbcError err in ex.Errors)
            {
                Console.WriteLine($"  [{err.SQLState}] {err.Message}");
            }
            Environment.Exit(1);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR: {ex.Message}");
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Test SDO read operations
    /// </summary>
    static void RunTestSdoRead(string? customConfigPath = null)
    {
        // Exercises SageSdoService's read path. It connects, reads products, customers and
        // suppliers, prints each count and the first record, then disconnects.
        Console.WriteLine("Sage Connector - SDO Read Test");
        Console.WriteLine("==============================");
        Console.WriteLine();

        if (customConfigPath != null)
        {
            Console.WriteLine($"Using config: {customConfigPath}");
        }

        var config = ConnectorConfig.Load(customConfigPath);
        if (!config.IsLoaded)
        {
            Console.WriteLine($"ERROR: {config.LoadError}");
            Environment.Exit(1);
            return;
        }

        Console.WriteLine($"Sage Data Path: {config.SageDataPath}");
        Console.WriteLine($"Sage Username: {config.SageUsername}");
        Console.WriteLine();

        try
        {
            var service = new SageConnector.Common.Services.SageSdoService(config);

            Console.WriteLine("Connecting to Sage...");
            // Connect reports failure through its return value and LastError rather than an
            // exception, so both are checked here.
            if (!service.Connect())
            {
                Console.WriteLine($"ERROR: Failed to connect - {service.LastError}");
                Environment.Exit(1);
                return;
            }

            Console.WriteLine($"Connected! Company: {service.CompanyName ?? "Unknown"}");
            Console.WriteLine();

            // Test reading products
            Console.WriteLine("Reading products...");
            var products = service.GetProducts();
            Console.WriteLine($"  Products: {products.Count}");
            if (products.Count > 0)
            {
                var sample = products[0];
                // The :C format shows prices in the current culture's currency.
                Console.WriteLine($"  Sample: [{sample.SageStockCode}] {sample.Description} - Sale: {sample.SalePrice:C}, Cost: {sample.CostPrice:C}");
            }
            Console.WriteLine();

            // Test reading customers
            Console.WriteLine("Reading customers...");
            var customers = service.GetCustomers();
            Console.WriteLine($"  Customers: {customers.Count}");
            if (customers.Count > 0)
            {
                var sample = customers[0];
                Console.WriteLine($"  Sample: [{sample.SageAccountRef}] {sample.Name}");
            }
            Console.WriteLine();

            // Test reading suppliers
            Console.WriteLine("Reading suppliers...");
            var suppliers = service.GetSuppliers();
            Console.WriteLine($"  Suppliers: {suppliers.Count}");
            if (suppliers.Count > 0)
            {
                var sample = suppliers[0];
                Console.WriteLine($"  Sample: [{sample.SageAccountRef}] {sample.Name}");
            }
            Console.WriteLine();

            service.Disconnect();
            Console.WriteLine("SDO Read Test completed successfully!");
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR: {ex.Message}");
            // Any exception is printed with its stack trace and ends the test with status 1.
            Console.WriteLine($"Stack: {ex.StackTrace}");
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Test SDO write operations (CAREFUL - modifies data)
    /// </summary>
    static void RunTestSdoWrite(string? customConfigPath = null)
    {
        // Writes a real change to one product's reorder level through SageSdoService, reads it
        // back to confirm, then writes the original value back. The stock adjustment and order
        // tests only print notices.
        Console.WriteLine("Sage Connector - SDO Write Test");
        Console.WriteLine("===============================");
        Console.WriteLine();

        if (customConfigPath != null)
        {
            Console.WriteLine($"Using config: {customConfigPath}");
        }

        var config = ConnectorConfig.Load(customConfigPath);
        if (!config.IsLoaded)
        {
            Console.WriteLine($"ERROR: {config.LoadError}");
            Environment.Exit(1);
            return;
        }

        Console.WriteLine($"Sage Data Path: {config.SageDataPath}");
        Console.WriteLine($"Sage Username: {config.SageUsername}");
        Console.WriteLine();

        try
        {
            var service = new SageConnector.Common.Services.SageSdoService(config);

            Console.WriteLine("Connecting to Sage...");
            if (!service.Connect())
            {
                Console.WriteLine($"ERROR: Failed to connect - {service.LastError}");
                Environment.Exit(1);
                return;
            }

            Console.WriteLine($"Connected! Company: {service.CompanyName ?? "Unknown"}");
            Console.WriteLine();

            // Test 1: Find and update a product
            Console.WriteLine("=== Test 1: Update Product ===");
            Console.WriteLine("Reading products to find one to test...");
            var products = service.GetProducts();
            if (products.Count == 0)
            {
                Console.WriteLine("ERROR: No products found to test with");
                Environment.Exit(1);
                return;
            }

            // Find a test product or use first one
            var testProduct = products.FirstOrDefault(p => p.SageStockCode.Contains("TEST")) ?? products.First();
            // The product chosen is the first whose stock code contains upper-case TEST, since
            // Contains compares ordinally; otherwise it is the first product read.
            Console.WriteLine($"Selected product: [{testProduct.SageStockCode}] {testProduct.Description}");
            Console.WriteLine($"  Current cost price: {testProduct.CostPrice:C}");
            Console.WriteLine($"  Current sale price: {testProduct.SalePrice:C}");

            // Store original value
            var originalReorderLevel = testProduct.ReorderLevel;
            // The test value always differs from the original, so the read-back can tell whether
            // the write took effect. A level of 5 becomes 10, and any other level, such as 7,
            // becomes 5.
            var testReorderLevel = originalReorderLevel == 5 ? 10 : 5;  // Toggle between 5 and 10
            Console.WriteLine($"  Current reorder level: {originalReorderLevel}");
            Console.WriteLine($"  Setting reorder level to: {testReorderLevel}");

            // The change is made only on the object in memory; nothing reaches Sage until
            // UpdateProduct is called.
            testProduct.ReorderLevel = testReorderLevel;

            if (service.UpdateProduct(testProduct))
            {
                Console.WriteLine($"  SUCCESS: Product updated!");

                // Verify the update
                products = service.GetProducts();  // Refresh
                // Verification re-reads the full product list and matches by stock code instead of
                // trusting the in-memory object.
                var updated = products.FirstOrDefault(p => p.SageStockCode == testProduct.SageStockCode);
                if (updated != null)
                {
                    Console.WriteLine($"  Verified reorder level: {updated.ReorderLevel}");
                    // The original value is written back only in this confirmed branch. When the
                    // read-back differs or the product is not found, the product keeps the value
                    // the update left.
                    if (updated.ReorderLevel == testReorderLevel)
                    {
                        Console.WriteLine($"  CONFIRMED: Change was saved correctly!");

                        // Restore original value
                        testProduct.ReorderLevel = originalReorderLevel;
                        if (service.UpdateProduct(testProduct))
                        {
                            Console.WriteLine($"  Restored reorder level to: {originalReorderLevel}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"  WARNING: Reorder level doesn't match expected value");
                    }
                }
            }
            else
            {
                // A failed update is printed, but the test still disconnects and exits with status
                // 0.
                Console.WriteLine($"  FAILED: {service.LastError}");
            }

            Console.WriteLine();

            // Test 2: Stock adjustment (skipped for safety)
            Console.WriteLine("=== Test 2: Stock Adjustment (skipped for safety) ===");
            Console.WriteLine("To test stock adjustment, modify this code to uncomment the test.");
            Console.WriteLine();

            // Test 3: Create sales order (skipped for safety)
            Console.WriteLine("=== Test 3: Create Sales Order (skipped for safety) ===");
            Console.WriteLine("To test order creation, modify this code to uncomment the test.");
            Console.WriteLine();

            service.Disconnect();
            Console.WriteLine();
            Console.WriteLine("SDO Write Test completed!");
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"ERROR: {ex.Message}");
            Console.WriteLine($"Stack: {ex.StackTrace}");
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Shows a dialog only in an interactive session; otherwise the message becomes a log entry.
    /// The log level follows the icon: Error, Warning, or Information for anything else. Every
    /// caller runs after Log.Logger is configured, so the fallback has a file to write to.
    /// </summary>
    static void ShowMessage(string text, string caption, MessageBoxIcon icon)
    {
        if (Environment.UserInteractive)
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
        }
        else
        {
            // Running as service, log instead of showing dialog
            if (icon == MessageBoxIcon.Error)
                Log.Error("{Caption}: {Text}", caption, text);
            else if (icon == MessageBoxIcon.Warning)
                Log.Warning("{Caption}: {Text}", caption, text);
            else
                Log.Information("{Caption}: {Text}", caption, text);
        }
    }
}
