using System.Diagnostics;
using System.Security.Cryptography;
using SageConnector.Common.Config;
using SageConnector.Common.Services;
using SageConnector.Common.Update;

namespace SageConnector.Service;

/// <summary>
/// Keeps this connector up to date, quietly.
///
/// Every so often the feed (see <see cref="FeedUrl"/>) is asked for its release list, and when
/// there's something newer it is downloaded, checked, unpacked to disk and handed to the updater
/// (<see cref="ApplyUpdate"/>).
///
/// What is deliberately NOT automatic here:
///  * The companies payload. A "companies" folder inside a release zip is removed before staging.
///
/// It never stops a running connector's work - the hand-over is held until no company has been
/// busy for <see cref="QuietFor"/>, the clock is inside the update window, and gives up after
/// <see cref="MaxQuietWait"/>.
///
/// Trust is two-step: the release list is checked against a key burned into this binary, then every
/// zip is checked against a size and SHA-256 that release list names.
/// </summary>
public sealed class UpdateFeedService : BackgroundService
{
    private readonly UpdateFeedOptions _options;
    private readonly ILogger<UpdateFeedService> _logger;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Random _random = new();
    private DateTime _lastUpToDateLog = DateTime.MinValue;

    /// <summary>How long every company must have been quiet before the update is applied.</summary>
    private static readonly TimeSpan QuietFor = TimeSpan.FromMinutes(2);
    /// <summary>How long a staged update waits for a quiet moment before leaving it to a later check.</summary>
    private static readonly TimeSpan MaxQuietWait = TimeSpan.FromHours(6);

    public UpdateFeedService(UpdateFeedOptions options, ILogger<UpdateFeedService> logger)
    {
        _options = options;
        _logger = logger;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"SageConnector/{ReleaseFeed.ParseVersion(ConnectorVersion.Current)}");
    }

    private ConnectorConfig Settings => _options.Settings;

    private string FeedUrl
    {
        get
        {
            var url = string.IsNullOrWhiteSpace(Settings.UpdateFeedUrl)
                ? "https://updates.example/download/"
                : Settings.UpdateFeedUrl.Trim();
            return url.EndsWith('/') ? url : url + "/";
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Report what happened last time, win or lose - after an update this line is the proof (or
        // the bad news) in the log, not just in a file nobody opens.
        ReportLastResult();

        // ReportLastResult has already run, so earlier outcomes are still logged when updates are
        // off.
        if (!Settings.AutoUpdate)
        {
            _logger.LogInformation("Automatic updates are off ([Update] AutoUpdate = False)");
            return;
        }

        _logger.LogInformation(
            "Update check: every {Minutes} min from {Feed} on the '{Channel}' channel{Window}; running {Version}",
            Settings.UpdateFeedCheckMinutes, FeedUrl, Settings.UpdateChannel,
            string.IsNullOrWhiteSpace(Settings.UpdateWindow) ? "" : ", applying only " + Settings.UpdateWindow,
            ConnectorVersion.Current);

        // Let the companies finish their own post-restart start-up first.
        if (!await Delay(TimeSpan.FromMinutes(2) + TimeSpan.FromSeconds(_random.Next(0, 120)), ct)) return;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var offered = await CheckOnceAsync(ct);
                // If we offered, the updater is expected to stop this service. Still running means the
                // updater did not stop it: log why, and check again.
                if (offered)
                {
                    // If this delay completes, the service was not stopped. A cancellation here
                    // means a normal shutdown, most likely by the updater.
                    if (!await Delay(TimeSpan.FromMinutes(15), ct)) return;
                    _logger.LogWarning("The updater did not stop the service - still on {Version}; see logs\\updater-*.log",
                        ConnectorVersion.Current);
                    ReportLastResult();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // The feed being down for a day is normal operation, not an incident - log it
                // quietly and check again next time.
                _logger.LogWarning("Update check failed: {Message} - carrying on with {Version}",
                    ex.Message, ConnectorVersion.Current);
            }

            // Spread the check over the interval so thousands of machines don't poll in lockstep.
            var wait = TimeSpan.FromMinutes(Math.Max(5, Settings.UpdateFeedCheckMinutes)) +
                       TimeSpan.FromSeconds(_random.Next(0, 300));
            // Math.Max floors the interval at 5 min, and up to 300 s of jitter is added. A setting
            // of 60 gives 60–65 min; a setting of 0 gives 5–10 min.
            if (!await Delay(wait, ct)) return;
        }
    }

    /// <summary>
    /// One pass: ask the feed, and if there is a newer release that suits this machine, download,
    /// verify and hand it to the updater. Returns true when we handed over.
    /// </summary>
    private async Task<bool> CheckOnceAsync(CancellationToken ct)
    {
        // Pick up a result the moment one exists - a rolled-back update must not wait to be remembered.
        ReportLastResult();

        // Cache-bust: a stale manifest is exactly the failure to avoid.
        var bust = DateTime.UtcNow.Ticks;
        var manifestBytes = await _http.GetByteArrayAsync($"{FeedUrl}{ReleaseFeed.ManifestName}?t={bust}", ct);
        var signature = await _http.GetStringAsync($"{FeedUrl}{ReleaseFeed.SignatureName}?t={bust}", ct);

        // The key is compiled into this binary, so pointing UpdateFeedUrl at another feed does not
        // change which signer is accepted.
        var publicKey = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEim/IBzE3UJpkNjiw2D8Qz9AbnUOc\nG9YbpxyZoNS4AYK6W7VHKwjU9WInBGNnFG1R70aS+tPn9OWzLCIFQKO/6g==\n-----END PUBLIC KEY-----";
        // The signature is checked over the raw bytes as downloaded, and only bytes that pass are
        // ever parsed.
        if (!ReleaseFeed.VerifySignature(manifestBytes, signature, publicKey))
        {
            // Fail closed.
            _logger.LogWarning(
                "Update refused: the release list at {Feed} is not signed with our key. Nothing changed.",
                FeedUrl);
            return false;
        }

        var manifest = ReleaseFeed.Parse(manifestBytes);

        var state = UpdatePaths.Load<UpdateState>(UpdatePaths.StatePath) ?? new UpdateState();

        // A release list that has gone backwards is a feed being rolled back to send us to an old
        // version. Remember the newest we've seen and refuse anything older.
        if (manifest.Serial < state.LastSerial)
        {
            _logger.LogWarning(
                "Update refused: the release list is older (serial {Serial}) than one already seen ({Seen}). Nothing changed.",
                manifest.Serial, state.LastSerial);
            return false;
        }
        // Saved only when the serial moves forward, and before a release is chosen, so the
        // rollback guard is on disk even if the download or hand-over fails later.
        if (manifest.Serial > state.LastSerial)
        {
            state.LastSerial = manifest.Serial;
            UpdatePaths.Save(UpdatePaths.StatePath, state);
        }

        var release = ReleaseFeed.Choose(
            manifest,
            ConnectorVersion.Current,
            Settings.UpdateChannel,
            _options.ConnectorIds,
            state.BadVersions
          );

        // What the feed is actually offering - the running version when there is nothing newer.
        // Always written, whether or not this machine applies it.
        try
        {
            // FeedOffers is null when neither a release exists nor the running version can be
            // parsed.
            state.FeedOffers = release?.Version ?? ReleaseFeed.ParseVersion(ConnectorVersion.Current)?.ToString();
            state.FeedCheckedAt = DateTime.UtcNow;
            UpdatePaths.Save(UpdatePaths.StatePath, state);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not note the feed's offer"); }

        if (release == null)
        {
            // _lastUpToDateLog starts at MinValue and lives only in memory, so the first check
            // after each start logs, then at most one line per 24 h.
            if (DateTime.UtcNow - _lastUpToDateLog > TimeSpan.FromHours(24))
            {
                _logger.LogInformation("Up to date: {Version} is the newest release on the '{Channel}' channel (release list {Serial})",
                    ReleaseFeed.ParseVersion(ConnectorVersion.Current), Settings.UpdateChannel, manifest.Serial);
                _lastUpToDateLog = DateTime.UtcNow;
            }
            return false;
        }

        _logger.LogInformation("Update available: {Current} -> {New} ({Channel}){Notes}",
            ReleaseFeed.ParseVersion(ConnectorVersion.Current), release.Version, Settings.UpdateChannel,
            string.IsNullOrWhiteSpace(release.Notes) ? "" : ": " + release.Notes);

        // The zip is staged before waiting for quiet, so the download happens while the companies
        // keep working and the wait covers only the hand-over.
        var staging = await DownloadAndStageAsync(release, state, ct);
        if (staging == null) return false;

        if (!await WaitForQuietMomentAsync(release.Version, ct)) return false;

        return HandOver(release, staging);
    }

    /// <summary>
    /// Download the zip, check it against what the release list says, and unpack it ready to swap in.
    /// Everything is staged here - nothing is applied. Returns the staging directory, or null if the
    /// release could not be taken (the reason is logged; a release whose zip doesn't carry the
    /// version it claims is remembered as bad so it isn't re-fetched every few minutes).
    /// </summary>
    private async Task<string?> DownloadAndStageAsync(Release release, UpdateState state, CancellationToken ct)
    {
        var dir = Path.Combine(UpdatePaths.Downloads, release.Version);
        Directory.CreateDirectory(dir);
        // Path.GetFileName drops any directory part of release.File, so the zip always lands
        // inside this version's folder.
        var zip = Path.Combine(dir, Path.GetFileName(release.File));

        // Reuse a zip already downloaded and verified by a previous attempt.
        if (!await HashMatchesAsync(zip, release))
        {
            // Writing to a ".part" file and moving it only after the check means the zip path
            // holds only a file that has passed the size and SHA-256 check here, which is what
            // makes reusing it on a later pass valid.
            var part = zip + ".part";
            // Size is shown in MiB: 15,728,640 bytes logs as 15.0 MB.
            _logger.LogInformation("Downloading {Version} ({MB:F1} MB) while {Current} keeps running",
                release.Version, release.Size / 1048576d, ReleaseFeed.ParseVersion(ConnectorVersion.Current));

            // ResponseHeadersRead streams the body to disk instead of buffering the whole zip in
            // memory.
            using (var response = await _http.GetAsync(FeedUrl + release.File, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(part);
                await body.CopyToAsync(file, ct);
            }

            if (!await HashMatchesAsync(part, release))
            {
                File.Delete(part);
                _logger.LogWarning("Update {Version} refused: the download does not match the signed release list (size or SHA-256). Nothing changed.",
                    release.Version);
                return null;
            }
            File.Move(part, zip, overwrite: true);
        }

        var unpacked = Path.Combine(dir, "staged");
        // ExtractToDirectory throws if a file it would write already exists, so leftovers from an
        // earlier attempt are removed first.
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, recursive: true);
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, unpacked);

        // Protected files are never taken from a zip - strip them here, so they never get as far as
        // being staged.
        foreach (var file in Directory.GetFiles(unpacked).Select(Path.GetFileName).OfType<string>())
            if (ApplyUpdate.IsProtected(file)) File.Delete(Path.Combine(unpacked, file));

        // Companies are never shipped by this path.
        var companies = Path.Combine(unpacked, "companies");
        if (Directory.Exists(companies)) Directory.Delete(companies, recursive: true);

        var exe = Path.Combine(unpacked, "SageConnector.Service.exe");
        // The version check runs after the protected files and companies folder are gone. A
        // missing exe gives null, which is logged as "no SageConnector.Service.exe".
        var built = File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).ProductVersion : null;
        if (!ReleaseFeed.SameVersion(built, release.Version))
        {
            _logger.LogError(
                "Update {Version} refused: the zip holds {Built}, not the version the release list names. Marked bad on this machine.",
                release.Version, built ?? "no SageConnector.Service.exe");
            // Choose is given BadVersions, so a version marked bad here is not offered again on
            // this machine.
            state.BadVersions.Add(release.Version);
            UpdatePaths.Save(UpdatePaths.StatePath, state);
            return null;
        }

        _logger.LogInformation("Update {Version} downloaded and checked (signature, SHA-256, exe version)", release.Version);
        return unpacked;
    }

    private static async Task<bool> HashMatchesAsync(string path, Release release)
    {
        var file = new FileInfo(path);
        // A missing file or a wrong length fails without hashing, and a missing file is what
        // starts the first download.
        if (!file.Exists || file.Length != release.Size) return false;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        // Convert.ToHexString returns uppercase, so the release list may give the hash in either
        // case.
        return string.Equals(Convert.ToHexString(hash), release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wait until every company has been quiet for <see cref="QuietFor"/> and the clock is inside the
    /// update window. Gives up after <see cref="MaxQuietWait"/>, leaving it to a later check.
    /// </summary>
    private async Task<bool> WaitForQuietMomentAsync(string version, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var lastLog = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            string? why = null;

            // The window is checked against local time of day, while every other timing here is
            // UTC.
            if (!ReleaseFeed.InWindow(Settings.UpdateWindow, DateTime.Now.TimeOfDay))
                why = $"outside the update window {Settings.UpdateWindow}";
            else
                why = WhyNotQuiet();

            if (why == null)
            {
                _logger.LogInformation("Every company has been quiet for {Minutes} min - updating to {Version} now",
                    QuietFor.TotalMinutes, version);
                return true;
            }

            // The give-up test comes after the quiet test, so a quiet moment found right at the
            // limit is still used. At 15 s per loop, 6 h is about 1,440 checks.
            if (DateTime.UtcNow - started > MaxQuietWait)
            {
                _logger.LogInformation("Update {Version} still waiting after {Hours} h ({Why}) - will try again at a later check",
                    version, MaxQuietWait.TotalHours, why);
                return false;
            }

            // lastLog starts at MinValue, so the first wait is logged at once, then at most every
            // 10 min.
            if (DateTime.UtcNow - lastLog > TimeSpan.FromMinutes(10))
            {
                _logger.LogInformation("Update {Version} is ready and waiting for a quiet moment: {Why}", version, why);
                lastLog = DateTime.UtcNow;
            }

            if (!await Delay(TimeSpan.FromSeconds(15), ct)) return false;
        }
        return false;
    }

    /// <summary>
    /// Why the companies AREN'T quiet right now, or null when they are. Read from the companies'
    /// status files; everything hangs off <see cref="ConnectionStatus.UpdatedAt"/>.
    /// </summary>
    private string? WhyNotQuiet()
    {
        var now = DateTime.UtcNow;
        foreach (var path in _options.StatusFiles)
        {
            var company = Path.GetFileNameWithoutExtension(path);
            var status = ConnectionStatus.LoadFrom(path);
            if (status == null) continue; // never started => nothing running => quiet

            // ToUniversalTime treats an Unspecified time as local, so status files written in
            // either form compare against UTC now.
            var age = now - status.UpdatedAt.ToUniversalTime();
            // Three bands: over 10 min old counts as not running, 60 s to 10 min blocks, and up to
            // 60 s is checked in detail. A file written 5 min ago blocks; one written 11 min ago
            // does not.
            if (age > TimeSpan.FromMinutes(10)) continue; // long stale => not running => quiet

            if (age > TimeSpan.FromSeconds(60))
                return $"{company} has not reported for {age.TotalSeconds:0} s";
            // A status file that is fresh but has no Version counts as not quiet.
            if (status.Version == null)
                return $"{company} does not report its work yet";
            if (status.Busy)
                return $"{company} is {status.BusyWhat ?? "busy"}";
            // QuietFor is 2 min: last busy 90 s ago keeps waiting, 130 s ago passes.
            if (status.LastBusyAt is { } last && now - last.ToUniversalTime() < QuietFor)
                return $"{company} was busy {(now - last.ToUniversalTime()).TotalSeconds:0} s ago";
        }
        // Reached only when every status file passed, including when there are no status files at
        // all.
        return null;
    }

    /// <summary>
    /// Hand the staged update to the updater and return, so this service can be stopped.
    /// The updater is a copy of this exe in its own directory, because applying replaces the very
    /// files this process is running from.
    /// Returns false - and leaves the staged update in place to be retried - when the updater can't be
    /// started.
    /// </summary>
    private bool HandOver(Release release, string staging)
    {
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self))
        {
            _logger.LogError("Update {Version} not applied: cannot tell where this exe is", release.Version);
            return false;
        }

        Directory.CreateDirectory(UpdatePaths.UpdaterDir);
        // The updater runs as its own copy of this exe. If that copy is locked, for example while
        // it is running, the copy fails with IOException.
        try { File.Copy(self, UpdatePaths.UpdaterExe, overwrite: true); }
        catch (IOException ex)
        {
            _logger.LogWarning("Update {Version} not applied: could not place the updater ({Message}); an update may already be running",
                release.Version, ex.Message);
            return false;
        }

        var job = new UpdateJob
        {
            From = ReleaseFeed.ParseVersion(ConnectorVersion.Current)?.ToString() ?? ConnectorVersion.Current,
            To = release.Version,
            StagingDir = staging,
            InstallDir = AppContext.BaseDirectory,
            ServiceExe = self,
            StatusFiles = _options.StatusFiles.ToList(),
            CreatedAt = DateTime.UtcNow,
            RequestedByPid = Environment.ProcessId,
        };
        // The job must be on disk before the process starts, because the updater reads it from
        // JobPath.
        UpdatePaths.Save(UpdatePaths.JobPath, job);

        var psi = new ProcessStartInfo
        {
            FileName = UpdatePaths.UpdaterExe,
            UseShellExecute = false,
            CreateNoWindow = true,
            // Run from the updater's own directory, not from the install directory being replaced.
            WorkingDirectory = UpdatePaths.UpdaterDir,
        };
        // ArgumentList passes each item as a single argument, so a job path containing spaces
        // stays intact.
        psi.ArgumentList.Add("--apply-update");
        psi.ArgumentList.Add("--job");
        psi.ArgumentList.Add(UpdatePaths.JobPath);

        var started = Process.Start(psi);
        if (started == null)
        {
            _logger.LogError("Update {Version} not applied: the updater did not start", release.Version);
            return false;
        }

        _logger.LogInformation(
            "Handed over to the updater (pid {Pid}): it stops this service the normal way, so every company logs out of Sage, then installs {Version}, checks it and rolls back if it doesn't come up. Its log: logs\\updater-*.log",
            started.Id, release.Version);
        // A true return makes ExecuteAsync wait 15 min for the updater to stop this service.
        return true;
    }

    /// <summary>
    /// Surface the updater's last outcome once per result, loudly on a rollback or failure. Also
    /// remembers a rolled-back or failed version as bad here, so this PC doesn't retry it.
    /// </summary>
    private void ReportLastResult()
    {
        try
        {
            var result = UpdatePaths.Load<UpdateResult>(UpdatePaths.ResultPath);
            if (result == null) return;
            var state = UpdatePaths.Load<UpdateState>(UpdatePaths.StatePath) ?? new UpdateState();
            // Each result is reported once, and because ReportedResultAt is kept in the state file
            // this holds across restarts too.
            if (state.ReportedResultAt is { } reported && reported >= result.At) return;

            if (result.Outcome is "rolled_back" or "failed")
            {
                _logger.LogWarning("Last update {From} -> {To}: {Outcome}. {Reason}. Running {Running}.",
                    result.From, result.To, result.Outcome, result.Reason, result.Running ?? ConnectorVersion.Current);
                // The Contains check keeps a result that is seen again from adding the same
                // version twice.
                if (!state.BadVersions.Contains(result.To)) state.BadVersions.Add(result.To);
            }
            else
            {
                _logger.LogInformation("Last update {From} -> {To}: {Outcome}{Reason}",
                    result.From, result.To, result.Outcome,
                    string.IsNullOrWhiteSpace(result.Reason) ? "" : " (" + result.Reason + ")");
            }

            // Recorded for successes as well, so a success is not logged again.
            state.ReportedResultAt = result.At;
            UpdatePaths.Save(UpdatePaths.StatePath, state);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not read the last update result"); }
    }

    // false => cancelled
    private static async Task<bool> Delay(TimeSpan d, CancellationToken ct)
    {
        // Returns false on cancellation instead of throwing, so callers simply return.
        try { await Task.Delay(d, ct); return true; }
        catch (OperationCanceledException) { return false; }
    }

    public override void Dispose()
    {
        // This service owns the HttpClient it created, so it is disposed here.
        _http.Dispose();
        base.Dispose();
    }
}
