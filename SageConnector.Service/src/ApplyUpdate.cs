using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Serilog;
using SageConnector.Common.Services;
using SageConnector.Common.Update;
using ServiceController = System.ServiceProcess.ServiceController;

namespace SageConnector.Service;

/// <summary>
/// The updater. It stops the service, backs up the installed version, copies
/// the new release over it, starts the service and checks that every company
/// comes back healthy. If anything goes wrong it puts the old version back from
/// its backup and says why; if the machine goes down in the middle, a boot-time
/// task finishes or undoes the update.
///
/// Invoked: --apply-update [--job &lt;path&gt;] [--recover]
/// </summary>
public static class ApplyUpdate
{
    // Every company gets to finish the Sage call it is in and log out before
    // its service stops.
    private static readonly TimeSpan StopTimeout = TimeSpan.FromMinutes(3);

    // A Stop can run on after the service reports its state. Such a process
    // never lets go of the exe, and the copy then fails in the middle. So wait
    // longer for the process to be gone, then make sure it is.
    private static readonly TimeSpan ProcessExitGrace = TimeSpan.FromSeconds(90);

    // Then every company must be back: reporting the new version, connected to
    // its app and logged in to Sage. "Reporting" alone is not enough.
    private static readonly TimeSpan HealthLimit = TimeSpan.FromMinutes(4);

    // Never overwrite what belongs to the installation: the configs, keys and
    // certificates, the gate and status state, and the logs. If the release
    // carries one of these it is skipped.
    private static readonly string[] ProtectedPatterns =
    {
        "config.ini", "*.pem", "*.pfx",
        "sentinel_state*.json", "status*.json",
        "dta_gate_state*.json", "*.log"
    };

    /// <summary>Directories the update never touches, whatever is in them.</summary>
    private static readonly string[] ProtectedDirs = { "companies", "logs" };

    /// <summary>
    /// Matched on the file name alone, ignoring case.
    /// </summary>
    public static bool IsProtected(string fileName) =>
        ProtectedPatterns.Any(p => GlobMatch(fileName, p));

    /// <summary>
    /// Exit codes: 0 applied or nothing to recover, 1 failed or rolled back, 2 no job, 3 refused.
    /// </summary>
    public static int Run(string[] args)
    {
        // Everything this pass learns goes to C:\ProgramData\SageConnector\logs\
        // updater-*.log (daily, 1 GB per file, 30 files kept) and to the console.
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SageConnector", "logs");

        // Any logger already set is flushed and closed before it is replaced.
        Log.CloseAndFlush();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(logDir, "updater-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824,
                retainedFileCountLimit: 30)
            .WriteTo.Sink(new ReportOutboxSink("updater", true))
            .CreateLogger();

        var recover = args.Contains("--recover");
        var jobIndex = Array.IndexOf(args, "--job");
        // A trailing --job with no path falls back to the default job path.
        var jobPath = jobIndex >= 0 && jobIndex + 1 < args.Length
            ? args[jobIndex + 1] : UpdatePaths.JobPath;

        var job = UpdatePaths.Load<UpdateJob>(jobPath);

        // Checked before the job: a boot with no interrupted update succeeds and removes the task,
        // even when no job file exists.
        if (recover && !File.Exists(UpdatePaths.JournalPath))
        {
            // Recovery runs at every boot; with no journal there is nothing to finish.
            Log.Information("Recover: no update was interrupted - nothing to do");
            DeleteRecoverTask();
            return 0;
        }

        if (job is null)
        {
            Log.Error("No update job at {Path} - nothing done", jobPath);
            return 2;
        }

        // One swap at a time - a hand swap takes the same mutex, so the two can
        // never run together.
        using var swapMutex = new Mutex(false, @"Global\SageConnectorSwap");
        // Tracked so finally releases the mutex only when this run owns it.
        var held = false;
        try
        {
            try
            {
                held = swapMutex.WaitOne(TimeSpan.FromMinutes(2));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the swap goes ahead.
                held = true; // the previous swap was killed mid-way - fine
            }

            if (!held)
            {
                Log.Warning("Another connector swap is running (it holds {Mutex}) - update {To} not applied",
                    @"Global\SageConnectorSwap", job.To);
                WriteResult(job, "refused", "a hand swap was running at the same time", running: job.From);
                return 3;
            }

            Log.Information("{Mode} update {From} -> {To}", recover ? "Recovering an interrupted" : "Applying", job.From, job.To);
            return Execute(job, recover);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "The updater failed");
            // running is null because it is not known where the update stopped.
            WriteResult(job, "failed", "the updater failed: " + ex.Message, running: null);
            return 1;
        }
        finally
        {
            if (held)
            {
                try { swapMutex.ReleaseMutex(); } catch { /* not ours to release */ }
            }

            // In finally so every exit path, the fatal one included, is written out.
            Log.CloseAndFlush();
        }
    }

    private static int Execute(UpdateJob job, bool recover)
    {
        var serviceName = FindServiceName(job.ServiceExe);
        if (serviceName is null)
        {
            Log.Error("No Windows service runs {Exe} - update not applied", job.ServiceExe);
            WriteResult(job, "failed", "no Windows service runs " + job.ServiceExe, running: job.From);
            return 1;
        }

        Log.Information("Service is '{Service}' ({Exe})", serviceName, job.ServiceExe);

        var journal = UpdatePaths.Load<UpdateJournal>(UpdatePaths.JournalPath);
        // A recovery run keeps the interrupted run's journal, so its BackupDir and
        // HadRecoveryActions survive. Reading the recovery actions again now could find them
        // already switched off by that run, and they would never be turned back on.
        if (journal is null || !recover)
        {
            journal = new UpdateJournal
            {
                From = job.From,
                To = job.To,
                Service = serviceName,
                HadRecoveryActions = HasRecoveryActions(serviceName),
            };
        }

        Step(journal, "started");
        // Created before the stop, so a reboot from here on reruns this updater with --recover. A
        // recovery run repeats every step from the stop, whatever Step was recorded.
        CreateRecoverTask();

        // The service restarts itself if it dies; during the copy that would
        // fight us for the directory.
        SetRecoveryActions(serviceName, enable: false);

        using var sc = new ServiceController(serviceName);

        StopService(sc);
        Step(journal, "stopped");

        // On recovery the earlier backup is reused. Backing up again would capture the half-copied
        // release as the old version.
        if (journal.BackupDir is null || !Directory.Exists(journal.BackupDir))
        {
            try
            {
                journal.BackupDir = Backup(job.InstallDir, job.From);
            }
            catch (Exception ex)
            {
                // The release is copied only after a backup, so the old version is still in place:
                // it is started again as it was, and the update is over.
                Log.Error("Backing up {Install} failed: {Message} - starting {From} again", job.InstallDir, ex.Message, job.From);
                var started = StartService(sc);
                Finish(journal);
                WriteResult(job, started ? "rolled_back" : "failed", "backing up the installed version failed: " + ex.Message,
                    running: started ? job.From : null);
                return 1;
            }
            Step(journal, "backed_up");
        }

        if (!Directory.Exists(job.StagingDir))
        {
            // The download was gone - there is nothing to put in but the old files.
            Log.Error("The new files are gone ({Dir}) - putting {From} back", job.StagingDir, job.From);
            return RollBack(job, journal, sc, "the downloaded files were missing");
        }

        Step(journal, "copying");
        var copyError = CopyRelease(job.StagingDir, job.InstallDir);
        if (copyError is not null)
            return RollBack(job, journal, sc, copyError);
        Step(journal, "copied");

        // Sanity-check what came to rest before starting anything
        var exe = Path.Combine(job.InstallDir, "SageConnector.Service.exe");
        // Reads the version from the exe at a fixed name in the install directory.
        var found = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion;
        if (!ReleaseFeed.SameVersion(found, job.To))
            return RollBack(job, journal, sc, $"after the copy the exe reads {found}, not {job.To}");

        Step(journal, "starting");
        // Taken before the start. CheckHealth only counts status files updated after this moment,
        // so files left by the previous version cannot pass for the new one reporting.
        var startedAt = DateTime.UtcNow;
        if (!StartService(sc))
            return RollBack(job, journal, sc, job.To + " would not start");

        Step(journal, "checking");
        var (healthy, withWarnings, detail) = CheckHealth(sc, job, job.To, startedAt);
        if (!healthy)
            return RollBack(job, journal, sc, detail);

        // The journal is cleared before pruning. Pruning failures only log warnings and never
        // change the outcome.
        Finish(journal);
        PruneBackups(keep: 3);
        PruneDownloads(current: job.To);
        PruneSwapLeftovers(job.InstallDir, keep: 2);

        WriteResult(job, withWarnings ? "applied_with_warnings" : "applied", detail, running: job.To);
        Log.Information("Update {From} -> {To} applied{Warn}: {Detail}",
            job.From, job.To, withWarnings ? " with warnings" : "", detail);
        return 0;
    }

    // --- Rollback ------------------------------------------------------------

    private static int RollBack(UpdateJob job, UpdateJournal journal, ServiceController sc, string why)
    {
        Log.Error("Update {To} failed: {Why} - rolling back to {From}", job.To, why, job.From);
        // Written first so a result exists even if the rollback itself dies; it is overwritten
        // below with the final outcome.
        WriteResult(job, "rolled_back", why, running: job.From);
        Step(journal, "rolling_back");

        // Stopped again because the new version may be running or half-started. This also waits
        // out and kills a lingering process.
        StopService(sc);

        if (journal.BackupDir is null || !Directory.Exists(journal.BackupDir))
        {
            Log.Fatal("No backup to restore - the service is left stopped. Swap it back by hand with swap-connector.ps1.");
            WriteResult(job, "failed", why + "; and there was no backup to restore, so the service is stopped", running: null);
            // The journal is cleared even here, so the boot task does not keep retrying a rollback
            // with nothing to restore.
            Finish(journal);
            return 1;
        }

        // The staging tree tells Restore which files the release added.
        var restoreError = Restore(journal.BackupDir, job.InstallDir, job.StagingDir);
        var restoredAt = DateTime.UtcNow;
        // StartService is only tried when the restore succeeded.
        var started = restoreError is null && StartService(sc);

        bool ok;
        string detail;
        if (started)
        {
            (ok, _, detail) = CheckHealth(sc, job, job.From, restoredAt);
        }
        else
        {
            ok = false;
            detail = restoreError ?? "it would not start";
        }

        Finish(journal);

        if (ok)
        {
            WriteResult(job, "rolled_back", $"{why}. {job.From} is running again ({detail})", running: job.From);
            Log.Information("Rolled back: {From} is running again", job.From);
        }
        else
        {
            WriteResult(job, "failed", $"{why}. The rollback to {job.From} did not come up healthy either: {detail}", running: null);
            Log.Fatal("Rollback to {From} did not come up healthy: {Detail}", job.From, detail);
        }

        // Always 1, even when the old version is healthy again, so any rollback reads as a failed
        // update.
        return 1;
    }

    // --- Service control -----------------------------------------------------

    private static void StopService(ServiceController sc)
    {
        sc.Refresh();
        if (sc.Status != ServiceControllerStatus.Stopped)
        {
            Log.Information("Stopping the service (every company finishes the Sage call in hand and logs out)");
            try
            {
                // Stop is not sent a second time to a service that is already stopping.
                if (sc.Status != ServiceControllerStatus.StopPending)
                    sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                Log.Information("Service stopped");
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                Log.Warning("The service did not stop within {Min} min", StopTimeout.TotalMinutes);
                // Handled below: the process is waited for and killed if still there.
            }
            catch (InvalidOperationException ex)
            {
                Log.Warning("Stopping the service: {Message}", ex.Message);
            }
        }

        // A service can report stopped while its process is still finishing.
        // Wait for the process itself to be gone.
        var exitBy = DateTime.UtcNow + ProcessExitGrace;
        // Matches every process with this name on the machine, not only the one this service
        // started. Polls every 2 s for up to 90 s.
        while (DateTime.UtcNow < exitBy && Process.GetProcessesByName("SageConnector.Service").Length > 0)
            Thread.Sleep(TimeSpan.FromSeconds(2));

        foreach (var process in Process.GetProcessesByName("SageConnector.Service"))
        {
            try
            {
                Log.Warning("pid {Pid} still running {Sec}s after the stop - killing it. Its Sage login may be left behind; the connector clears a stranded login itself.",
                    process.Id, ProcessExitGrace.TotalSeconds);
                // Takes the whole tree, so child processes holding files in the install directory
                // go too.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(15000);
            }
            catch (Exception ex)
            {
                Log.Warning("Could not kill pid {Pid}: {Message}", process.Id, ex.Message);
            }
        }

        // The tray is not a service and is not stopped by one, but it keeps
        // files in the install directory open - so it has to be shut first.
        foreach (var tray in Process.GetProcessesByName("SageConnector.Tray"))
        {
            // The tray gets no grace period, and a failed kill is ignored.
            try { tray.Kill(); tray.WaitForExit(5000); Log.Information("Closed the tray (pid {Pid})", tray.Id); }
            catch { /* not worth failing an update over */ }
        }
    }

    private static bool StartService(ServiceController sc)
    {
        try
        {
            sc.Refresh();
            if (sc.Status != ServiceControllerStatus.Running)
                sc.Start();
            // The start gets two minutes; a timeout or any other error returns false.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
            Log.Information("Service started");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("The service did not start: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Every company must be back: a status file written by the new version, a
    /// connection to its app, and an active login to Sage. Connected and
    /// reporting but logged in to nothing is not healthy.
    /// </summary>
    private static (bool healthy, bool withWarnings, string detail) CheckHealth(
        ServiceController sc, UpdateJob job, string version, DateTime since)
    {
        var deadline = DateTime.UtcNow + HealthLimit;
        var last = "";

        while (true)
        {
            sc.Refresh();
            // A service that stops on its own fails at once instead of waiting out the limit.
            if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
                return (false, false, $"{version} stopped by itself after starting");

            var parts = new List<string>();
            int connected = 0, loggedIn = 0, refused = 0;

            foreach (var path in job.StatusFiles)
            {
                var company = Path.GetFileNameWithoutExtension(path);
                var status = ConnectionStatus.LoadFrom(path);

                // A status file counts only when it was written after since and names the expected
                // version. An older file is treated as not reporting, even when it has the right
                // version.
                var reported = status is not null
                               && status.UpdatedAt.ToUniversalTime() > since
                               && ReleaseFeed.SameVersion(status.Version, version);

                if (!reported)
                {
                    parts.Add(company + ": not reporting from " + version + " yet");
                    continue;
                }

                if (!status!.IsConnected)
                {
                    parts.Add(company + ": not connected to its app");
                    continue;
                }

                connected++;
                if (status.IsSageConnected)
                {
                    loggedIn++;
                    parts.Add(company + ": connected, logged in to Sage");
                    continue;
                }

                // Sage in exclusive mode or the login in use elsewhere is an
                // outside cause, not a failure of this release.
                if (status.SageErrorKind is "exclusive_mode" or "login_in_use")
                {
                    refused++;
                    parts.Add(company + ": connected; Sage refuses the login (" + status.SageErrorKind +
                              ") - an outside cause, not this release");
                }
                else
                {
                    parts.Add(company + ": connected, not logged in to Sage yet");
                }
            }

            last = string.Join("; ", parts);

            // Green needs a login to Sage; a company that is refused for an
            // outside cause counts as "warnings" so the update is not torn up
            // over a condition this release did not cause.
            var total = job.StatusFiles.Count;
            // An empty StatusFiles list never turns green here; with connected at 0 it fails at the
            // deadline. Example: 3 companies, 2 logged in and 1 refused with "exclusive_mode"
            // gives healthy with warnings.
            if (total > 0 && loggedIn + refused == total)
                return (true, refused > 0, last);

            // At the deadline, one company that reached its app is enough. With 3 companies, one
            // connected but not logged in and two not reporting yet, the update still counts as
            // applied with warnings. With none connected it is rolled back.
            if (DateTime.UtcNow >= deadline)
                return connected > 0
                    ? (true, withWarnings: true, last)
                    : (false, false, $"no company reached its app within {HealthLimit.TotalMinutes:0} min ({last})");

            // Polled every 5 s until every company is logged in or the 4-minute limit, counted
            // from the start of this call, runs out.
            Thread.Sleep(5000);
        }
    }

    // --- Filesystem ----------------------------------------------------------

    private static string Backup(string installDir, string version)
    {
        // Keyed by the version being replaced, so a second update from the same version replaces
        // the earlier backup.
        var dir = Path.Combine(UpdatePaths.Backups, version);
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);

        // Protected files are included, so the backup holds the configs too. Logs and leftover exe
        // copies are left out.
        CopyTree(installDir, dir, skipProtected: false, skipSwapLeftovers: true);
        Log.Information("Backed up {Install} to {Backup}", installDir, dir);
        return dir;
    }

    /// <summary>Copies the release into the install directory. Returns an error, or null.</summary>
    private static string? CopyRelease(string staging, string installDir)
    {
        foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(staging, file);

            if (IsProtectedPath(rel))
                continue;

            var destination = Path.Combine(installDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            var copied = false;
            // Five attempts, 3 s apart, so a locked file gets about 12 s to free up. Only
            // IOException is retried; any other error, or a fifth IOException, fails the copy at
            // once. Files already copied stay for the rollback to undo.
            for (var attempt = 1; attempt <= 5 && !copied; attempt++)
            {
                try
                {
                    File.Copy(file, destination, overwrite: true);
                    copied = true;
                }
                catch (IOException ex) when (attempt < 5)
                {
                    Log.Warning("{File} is locked ({Message}) - retrying", rel, ex.Message);
                    Thread.Sleep(3000);
                }
                catch (Exception ex)
                {
                    return "could not copy " + rel + ": " + ex.Message;
                }
            }

            if (!copied)
                return "could not copy " + rel + ": still locked";
        }

        Log.Information("New files copied into {Install}", installDir);
        return null;
    }

    /// <summary>
    /// Puts the old version back: removes whatever the new release added that the
    /// old one did not have, then copies the backup back over.
    /// </summary>
    private static string? Restore(string backupDir, string installDir, string staging)
    {
        try
        {
            // If the download is gone, the files the release added cannot be identified and stay
            // in place. The backup is still copied back over.
            if (Directory.Exists(staging))
            {
                foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(staging, file);
                    if (IsProtectedPath(rel))
                        continue;

                    var backup = Path.Combine(backupDir, rel);
                    var installed = Path.Combine(installDir, rel);
                    if (!File.Exists(backup) && File.Exists(installed))
                        File.Delete(installed);
                }
            }

            // Protected files are skipped, so configs, keys and state written since the backup are
            // kept, not reverted.
            CopyTree(backupDir, installDir, skipProtected: true);
            Log.Information("Restored {Install} from {Backup}", installDir, backupDir);
            return null;
        }
        catch (Exception ex)
        {
            return "restoring the backup failed: " + ex.Message;
        }
    }

    private static void CopyTree(string from, string to, bool skipProtected, bool skipSwapLeftovers = false)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, file);

            // The top-level logs directory is never copied, in either direction.
            if (rel.StartsWith("logs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            if (skipProtected && IsProtectedPath(rel))
                continue;
            if (skipSwapLeftovers && IsSwapLeftover(Path.GetFileName(rel)))
                continue;

            var destination = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    private static bool IsProtectedPath(string rel)
    {
        // A protected directory counts only as the first segment of a longer path. "logs\a.txt" is
        // protected, but a file named "logs" at the top is judged by its name alone.
        var parts = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (parts.Length > 1 && ProtectedDirs.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
            return true;
        // The file name is matched at any depth, so "sub\config.ini" is protected too.
        return IsProtected(parts[^1]);
    }

    // --- Pruning -------------------------------------------------------------

    // A swap can leave the exe it replaced next to the new one as a .bak or .old
    // copy; keep the few newest and remove the rest.
    private static void PruneSwapLeftovers(string installDir, int keep)
    {
        try
        {
            // Only files at the top of the install directory are looked at, newest last write
            // first.
            var copies = new DirectoryInfo(installDir).GetFiles()
                .Where(f => IsSwapLeftover(f.Name))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(keep)
                .ToList();

            if (copies.Count == 0)
                return;

            long freed = 0;
            foreach (var copy in copies)
            {
                try { var len = copy.Length; copy.Delete(); freed += len; }
                catch (Exception ex) { Log.Warning("Could not delete the old copy {File}: {Message}", copy.Name, ex.Message); }
            }
            Log.Information("Removed {Count} old exe copies left by earlier swaps from {Install} ({MB:F0} MB); kept the newest {Keep}",
                copies.Count, installDir, freed / 1048576.0, keep);
        }
        catch (Exception ex)
        {
            Log.Warning("Could not tidy the old exe copies in {Install}: {Message}", installDir, ex.Message);
        }
    }

    /// <summary>A backup copy of an exe left behind by a swap.</summary>
    public static bool IsSwapLeftover(string fileName) =>
        fileName.Contains(".exe.", StringComparison.OrdinalIgnoreCase)
        && (fileName.Contains(".bak", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".old", StringComparison.OrdinalIgnoreCase));

    private static void PruneBackups(int keep)
    {
        try
        {
            // Ordered by creation time, keeping three; that count includes the backup just made. A
            // missing backups directory only logs a warning.
            var dirs = new DirectoryInfo(UpdatePaths.Backups)
                .GetDirectories()
                .OrderByDescending(d => d.CreationTimeUtc)
                .Skip(keep);
            foreach (var dir in dirs)
                dir.Delete(recursive: true);
        }
        catch (Exception ex)
        {
            Log.Warning("Could not prune old backups: {Message}", ex.Message);
        }
    }

    private static void PruneDownloads(string current)
    {
        try
        {
            if (!Directory.Exists(UpdatePaths.Downloads))
                return;
            foreach (var dir in Directory.GetDirectories(UpdatePaths.Downloads))
            {
                // Only the directory named exactly as the current version is kept, ignoring case.
                if (!string.Equals(Path.GetFileName(dir), current, StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(dir, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Could not prune old downloads: {Message}", ex.Message);
        }
    }

    // --- Machine -------------------------------------------------------------

    /// <summary>Finds the service that runs this exe, so the updater works for any install path.</summary>
    private static string? FindServiceName(string exePath)
    {
        var wanted = Path.GetFullPath(exePath);
        using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (root is null)
            return null;

        foreach (var name in root.GetSubKeyNames())
        {
            try
            {
                using var key = root.OpenSubKey(name);
                if (key?.GetValue("ImagePath") is not string image)
                    continue;
                // ImagePath can hold variables such as %SystemRoot%, which must be expanded before
                // paths are compared.
                var path = ExePathOf(Environment.ExpandEnvironmentVariables(image));
                // Case-insensitive, as Windows paths are; the first matching service wins.
                if (path is not null && string.Equals(Path.GetFullPath(path), wanted, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
            catch
            {
                // A service we cannot read is not ours.
            }
        }
        return null;
    }

    /// <summary>
    /// Quoted paths are taken from between the quotes, unquoted ones up to the first ".exe".
    /// Example: C:\Program Files\X\svc.exe -run gives C:\Program Files\X\svc.exe.
    /// </summary>
    private static string? ExePathOf(string image)
    {
        image = image.Trim();
        if (image.StartsWith('"'))
        {
            var end = image.IndexOf('"', 1);
            return end > 1 ? image[1..end] : null;
        }
        var exe = image.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? image[..(exe + 4)] : null;
    }

    private static bool HasRecoveryActions(string service)
    {
        var (_, output) = RunTool("sc.exe", "qfailure", service);
        // Only whether any restart action exists is recorded, taken from the text sc.exe prints.
        return output.Contains("RESTART", StringComparison.OrdinalIgnoreCase);
    }

    private static void SetRecoveryActions(string service, bool enable)
    {
        // Turned back on as a fixed set, not as it was read: restart after 60 s, again after 60 s,
        // then after 5 min, with the failure count reset after 86400 s (one day). Off means reset
        // 0 and no actions.
        var (exit, output) = enable
            ? RunTool("sc.exe", "failure", service, "reset=", "86400", "actions=",
                "restart/60000/restart/60000/restart/300000")
            : RunTool("sc.exe", "failure", service, "reset=", "0", "actions=", "");
        if (exit != 0)
            Log.Warning("sc failure ({State}) returned {Code}: {Output}",
                enable ? "on" : "off", exit, output.Trim());
    }

    private static void CreateRecoverTask()
    {
        // The task names the updater exe and the job by their paths, each quoted so that a path
        // with spaces reaches the task whole.
        var command = $"\"{UpdatePaths.UpdaterExe}\" --apply-update --job \"{UpdatePaths.JobPath}\" --recover";
        // /F replaces a task of the same name left by an earlier run. The task runs at boot as
        // SYSTEM.
        var (exit, output) = RunTool("schtasks.exe",
            "/Create", "/F", "/TN", "SageConnector Update Recover",
            "/SC", "ONSTART", "/RU", "SYSTEM", "/RL", "HIGHEST", "/TR", command);
        if (exit != 0)
            Log.Warning("Could not create the boot-time recover task ({Code}): {Output}", exit, output.Trim());
    }

    private static void DeleteRecoverTask() =>
        RunTool("schtasks.exe", "/Delete", "/F", "/TN", "SageConnector Update Recover");

    private static (int exit, string output) RunTool(string file, params string[] args)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(file)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each argument on its own, so the empty actions value still
            // reaches sc.exe as an argument.
            foreach (var a in args)
                info.ArgumentList.Add(a);

            using var process = System.Diagnostics.Process.Start(info)!;
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit(30000);
            return (process.ExitCode, output);
        }
        catch (Exception ex)
        {
            // -1 stands for a tool that could not be run; the message takes the place of its
            // output.
            return (-1, ex.Message);
        }
    }

    // --- Journal & result ----------------------------------------------------

    private static void Step(UpdateJournal journal, string step)
    {
        journal.Step = step;
        journal.UpdatedAt = DateTime.UtcNow;
        // Saved on every step, so a recovery run finds the journal and the backup directory
        // recorded before the interruption.
        UpdatePaths.Save(UpdatePaths.JournalPath, journal);
    }

    /// <summary>The update is over one way or another: restore the recovery actions and clear the journal.</summary>
    private static void Finish(UpdateJournal journal)
    {
        // Turned back on only when the service had restart actions before the update started.
        if (journal.HadRecoveryActions)
            SetRecoveryActions(journal.Service, enable: true);
        DeleteRecoverTask();

        try { File.Delete(UpdatePaths.JournalPath); }
        catch { /* the next recover run finds nothing to do anyway */ }
    }

    private static void WriteResult(UpdateJob job, string outcome, string reason, string? running)
    {
        try
        {
            UpdatePaths.Save(UpdatePaths.ResultPath, new UpdateResult
            {
                Outcome = outcome,
                From = job.From,
                To = job.To,
                Reason = reason,
                Running = running,
                At = DateTime.UtcNow,
            });
        }
        catch (Exception ex)
        {
            Log.Warning("Could not write the update result: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Only * is a wildcard, and the whole name must match, ignoring case. "status*.json" matches
    /// "status.json" and "Status_A.json" but not "old_status.json".
    /// </summary>
    private static bool GlobMatch(string name, string pattern) =>
        Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$",
            RegexOptions.IgnoreCase);
}
