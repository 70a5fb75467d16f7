/*
 * Keeps one game's install in step with its feed. A pending-operation file on disk tracks a staged
 * release through the Downloading, Downloaded and Installing stages. CheckAsync compares the
 * channel pointer with the active version and builds a GameRelease. DownloadAsync fills a
 * per-version objects directory with files named by sha, taking them from installed versions or
 * the network, and checks every hash before a file takes its final name. InstallAsync hands the
 * staged release to InstallationManager, and RecoverAsync reconciles the pending file with the
 * active version after a crash. Every method that changes files or state takes _gate, so those
 * calls run one after another.
 */
using Microsoft.Extensions.Logging;
using ZaldaLor.Updater.Manifests;
using ZaldaLor.Updater.Models;
using ZaldaLor.Updater.Storage;
using ZaldaLor.Updater.Verification;

namespace ZaldaLor.Updater;

/// <summary>
/// Manages a single game's installation: channels and versions,
/// staged downloads, atomic switching and rollback.
/// A new instance picks up where an interrupted one left off.
/// </summary>
public sealed class GameUpdateService : IGameUpdateService
{
    /// <summary>
    /// Least time between two Downloading reports from parallel workers, so the progress handler is
    /// not called for every chunk.
    /// </summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    private readonly GameInstallLayout _layout;
    private readonly VersionRepository _versions;
    private readonly InstallationManager _installer;
    private readonly ManifestClient _manifests;
    private readonly DownloadService _downloads;
    private readonly IPackageVerifier _verifier;
    private readonly ILogger _logger;

    // One mutation at a time: a different Update cannot start while this one runs.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Not readonly because the Channel setter replaces the whole options record; each method reads
    /// whichever record is current when it runs.
    /// </summary>
    private UpdaterOptions _options;

    public GameUpdateService(
        string gameId,
        UpdaterOptions options,
        HttpClient http,
        IPackageVerifier verifier,
        ILoggerFactory loggers,
        DownloadService? downloads = null)
    {
        // GameId holds the SafeName form, which feed requests and log lines use; the layout below
        // is built from gameId as it was passed in.
        GameId = GameInstallLayout.SafeName(gameId);
        _options = options;
        _layout = new GameInstallLayout(options.InstallRoot, gameId);
        _versions = new VersionRepository(_layout);
        _installer = new InstallationManager(_layout, _versions, loggers.CreateLogger<InstallationManager>());
        _manifests = new ManifestClient(http, loggers.CreateLogger<ManifestClient>());
        // A DownloadService can be passed in; without one, a new service is built on the shared
        // HttpClient.
        _downloads = downloads ?? new DownloadService(http, loggers.CreateLogger<DownloadService>());
        _verifier = verifier;
        _logger = loggers.CreateLogger<GameUpdateService>();
        Health = new LaunchHealth(_layout);
    }

    public string GameId { get; }

    /// <summary>The release channel; changes are picked up by the next check.</summary>
    public string Channel
    {
        get => _options.Channel;
        // Options is a record, so this makes a copy with the new channel instead of changing the
        // shared instance.
        set => _options = _options with { Channel = value };
    }

    public GameInstallLayout Layout => _layout;

    public LaunchHealth Health { get; }

    /// <summary>The active installed version, or null when nothing is installed.</summary>
    public Task<InstalledGame?> GetInstalledAsync(CancellationToken ct) => _versions.GetActiveAsync(ct);

    public Task<LocalGameState> GetStateAsync(CancellationToken ct) => _versions.LoadAsync(ct);

    public Task<PendingOperation?> GetPendingAsync(CancellationToken ct) =>
        AtomicFile.ReadJsonAsync<PendingOperation>(_layout.PendingStatePath, ct);

    // ---- startup ---------------------------------------------------------------------

    /// <summary>
    /// Continues or cleans up an interrupted run. The active version is never
    /// touched before the pending operation has reached the commit stage.
    /// </summary>
    public async Task RecoverAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var pending = await GetPendingAsync(ct);

            // The active version must be read to decide whether an Installing record had already
            // been committed before the interruption.
            var state = await _versions.LoadAsync(ct);

            if (pending is not null)
            {
                var objects = _layout.ObjectsDirectory(pending.Version);
                // Installing with the target already active means the switch completed and only
                // the cleanup of the record was lost, so the record is simply removed.
                if (pending.Stage == PendingStage.Installing && state.ActiveVersion == pending.Version)
                {
                    _logger.LogInformation("Recovery: {Version} was committed before the interruption", pending.Version);
                    await ClearPendingAsync();
                }
                else if (pending.Stage == PendingStage.Installing)
                {
                    _logger.LogInformation("Recovery: {Version} install was interrupted before commit", pending.Version);
                    // The switch never happened, so the record drops back to Downloading; a later
                    // DownloadAsync checks the staged objects again before InstallAsync will
                    // accept the release.
                    await SavePendingAsync(pending with { Stage = PendingStage.Downloading }, ct);
                }
                else if (!Directory.Exists(objects))
                {
                    _logger.LogInformation("Recovery: nothing left of pending {Version}", pending.Version);
                    await ClearPendingAsync();
                }
                else
                {
                    _logger.LogInformation("Recovery: {Version} download can continue", pending.Version);
                }
            }

            // Pruning runs while the gate is held, so no download or install can change versions
            // at the same time.
            await _installer.PruneAsync(ct);

            // Read again because the branches above may have deleted or rewritten the record;
            // CleanStrayDownloads must keep exactly the objects directory still in use.
            pending = await GetPendingAsync(ct);
            CleanStrayDownloads(pending);
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---- check -----------------------------------------------------------------------

    /// <summary>
    /// Fetches the channel pointer and release manifest. Nothing is downloaded
    /// or changed. Returns null when the active version already matches the
    /// channel.
    /// </summary>
    public async Task<GameRelease?> CheckAsync(CancellationToken ct)
    {
        var pointer = await _manifests.FetchPointerAsync(_options, GameId, ct);
        var installed = await GetInstalledAsync(ct);
        // The installed manifest sha is looked up so that a manifest republished under the same
        // version number still counts as a change.
        var installedSha = installed is null
            ? null
            : (await _versions.LoadReleaseInfoAsync(installed.Version, ct))?.ManifestSha256;

        _logger.LogInformation(
            "{Game}: installed {Installed}, channel {Channel} has {Remote}",
            GameId, installed?.Version ?? "none", _options.Channel, pointer.Version);

        // Both version and manifest sha have to match; with nothing installed, installed?.Version
        // is null and never equals the pointer, so a release is always returned.
        if (installed?.Version == pointer.Version && installedSha == pointer.ManifestSha256)
        {
            return null;
        }

        var (manifest, bytes) = await _manifests.FetchReleaseAsync(_options, pointer, ct);

        var reusable = await ReusableShasAsync(ct);
        // Estimated download size: empty files are skipped, each sha counts once, and shas already
        // held by installed versions are free. Example: A (sha x, 100 bytes), B (sha x, 100), C
        // (sha y, 50) with y reusable gives 100.
        var downloadBytes = manifest.Files
            .Where(f => f.Size > 0 && !reusable.Contains(f.Sha256))
            .DistinctBy(f => f.Sha256)
            .Sum(f => f.Size);

        return new GameRelease(GameId, manifest.Version, manifest.Platform, pointer.ManifestSha256, manifest, bytes, downloadBytes);
    }

    // ---- download --------------------------------------------------------------------

    /// <summary>Bytes already held for an operation that matches these exact bytes.</summary>
    public async Task<long> GetResumableBytesAsync(GameRelease release, CancellationToken ct)
    {
        var pending = await GetPendingAsync(ct);
        // Staged bytes only count when the pending record belongs to this exact release; any other
        // record means the download starts from nothing.
        if (pending is null || !pending.IsFor(release))
        {
            return 0;
        }

        var objects = _layout.ObjectsDirectory(release.Version);
        return Directory.Exists(objects)
            ? Directory.GetFiles(objects).Sum(f => new FileInfo(f).Length)
            : 0;
    }

    /// <summary>
    /// Stages the release: reuses what is already there, downloads and verifies
    /// the rest. Does not switch the active version. Idempotent.
    /// </summary>
    public async Task DownloadAsync(GameRelease release, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _layout.EnsureCreated();

            var pending = await GetPendingAsync(ct);
            // Only one release is staged at a time. A record for a different version or manifest
            // sha has its objects deleted before the new record is written.
            if (pending is not null && !pending.IsFor(release))
            {
                _logger.LogInformation("Abandoning pending {Old} in favour of {New}", pending.Version, release.Version);
                DeleteDirectory(_layout.ObjectsDirectory(pending.Version));
                pending = null;
            }

            // A matching record is kept as it is, so objects already verified for it are found
            // again below.
            pending ??= new PendingOperation
            {
                Version = release.Version,
                ManifestSha256 = release.ManifestSha256,
            };
            // Written before any file is touched, so a crash from here on leaves a Downloading
            // record that RecoverAsync can match to the objects directory.
            await SavePendingAsync(pending with { Stage = PendingStage.Downloading }, ct);

            Directory.CreateDirectory(_layout.ObjectsDirectory(release.Version));

            // Duplicate shas collapse into one object. Objects already at their final path with
            // the right length are skipped, because a file only reaches that path after its hash
            // has been checked.
            var files = release.Manifest.Files
                .Where(f => f.Size > 0)
                .DistinctBy(f => f.Sha256)
                .Where(f => !IsVerifiedObject(release.Version, f))
                .ToList();

            // Space is checked for everything still missing, reused copies included. With 300 MB
            // missing and a 500 MB margin, for example, 800 MB must be free.
            EnsureDiskSpace(files.Sum(f => f.Size));

            // Local copies are taken first, and only what they cannot supply goes to the network.
            var remaining = await ReuseLocalFilesAsync(release.Version, files, progress, ct);
            await FetchAsync(release, remaining, progress, ct);

            // Downloaded is the only stage InstallAsync accepts.
            await SavePendingAsync(pending with { Stage = PendingStage.Downloaded }, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Copies files that installed versions already hold; returns the ones still to download.</summary>
    private async Task<List<ManifestFile>> ReuseLocalFilesAsync(
        string version,
        List<ManifestFile> needed,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        // Files whose sha has no local source go straight onto the list returned for download; the
        // damaged copies found below are added to it.
        var sources = await LocalSourcesAsync(ct);
        var candidates = needed.Where(f => sources.ContainsKey(f.Sha256)).ToList();
        var total = candidates.Sum(f => f.Size);
        long done = 0;
        var remaining = needed.Where(f => !sources.ContainsKey(f.Sha256)).ToList();

        foreach (var file in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // The copy is written under a temporary name, so a file whose hash has not been
            // checked never sits at the object path.
            var tmp = _layout.ObjectPath(version, file.Sha256) + ".copy";
            File.Copy(sources[file.Sha256], tmp, overwrite: true);

            // Copies are hashed again because LocalSourcesAsync only compared sizes.
            if (await FileHasher.ComputeSha256Async(tmp, ct) == file.Sha256)
            {
                File.Move(tmp, _layout.ObjectPath(version, file.Sha256), overwrite: true);
            }
            else
            {
                _logger.LogWarning("Local copy of {Path} is damaged; downloading it instead", file.Path);
                File.Delete(tmp);
                remaining.Add(file);
            }

            // Progress counts every candidate, including copies that failed and will be downloaded
            // again.
            done += file.Size;
            progress?.Report(new DownloadProgress(done, total, DownloadStage.ReusingLocalFiles));
        }

        if (candidates.Count > 0)
        {
            _logger.LogInformation("Reused {Count} unchanged files ({Bytes} bytes) from installed versions", candidates.Count, total);
        }

        return remaining;
    }

    private async Task FetchAsync(GameRelease release, List<ManifestFile> files, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var total = files.Sum(f => f.Size);
        // Partial files are rewritten from zero, so only verified objects (already left out of
        // files) count as done.
        long done = 0;
        // Ticks of the last report, shared by all workers and read and written only through
        // Interlocked.
        var lastReportTicks = 0L;
        var clock = System.Diagnostics.Stopwatch.StartNew();

        _logger.LogInformation("Downloading {Count} files ({Bytes} bytes) for {Game} {Version}",
            files.Count, total, GameId, release.Version);
        progress?.Report(new DownloadProgress(done, total, DownloadStage.Downloading));

        // Largest files are started first, so one big file is less likely to be left running alone
        // at the end.
        await Parallel.ForEachAsync(files.OrderByDescending(f => f.Size), new ParallelOptions
        {
            MaxDegreeOfParallelism = _options.MaxParallelDownloads,
            CancellationToken = ct,
        }, async (file, token) =>
        {
            await FetchOneAsync(release, file, delta =>
            {
                var value = Interlocked.Add(ref done, delta);
                var last = Interlocked.Read(ref lastReportTicks);
                // Only the worker whose CompareExchange succeeds reports in each interval; the
                // others go on without reporting.
                if (clock.Elapsed.Ticks - last >= ProgressInterval.Ticks &&
                    Interlocked.CompareExchange(ref lastReportTicks, clock.Elapsed.Ticks, last) == last)
                {
                    progress?.Report(new DownloadProgress(value, total, DownloadStage.Downloading));
                }
            }, token);
        });

        // A last report is always sent, so the final total reaches the handler even when it fell
        // inside the throttle window.
        progress?.Report(new DownloadProgress(Interlocked.Read(ref done), total, DownloadStage.Downloading));
    }

    private async Task FetchOneAsync(GameRelease release, ManifestFile file, Action<long> onBytes, CancellationToken ct)
    {
        var uri = FeedLayout.FileUri(_options.FeedBaseUri!, GameId, release.Platform, release.Version, file.Path);
        var partial = _layout.PartialObjectPath(release.Version, file.Sha256);

        // A file gets at most two attempts: after a first hash mismatch it is downloaded again,
        // and after a second UpdateException(HashMismatch) is thrown.
        for (var attempt = 1; ; attempt++)
        {
            // The partial file is rewritten from zero on every attempt.
            await _downloads.DownloadAsync(uri, partial, file.Size, onBytes, ct);

            var actual = await FileHasher.ComputeSha256Async(partial, ct);
            if (actual == file.Sha256)
            {
                File.Move(partial, _layout.ObjectPath(release.Version, file.Sha256), overwrite: true);
                return;
            }

            // The failed attempt's bytes are taken back out of the shared total before the retry
            // counts the file again.
            onBytes(-file.Size);
            File.Delete(partial);

            if (attempt == 2)
            {
                throw new UpdateException(UpdateErrorCode.HashMismatch,
                    $"'{file.Path}' does not match the manifest (expected {file.Sha256}, got {actual}).");
            }

            _logger.LogWarning("Hash mismatch for {Path}; downloading it again from scratch", file.Path);
        }
    }

    private bool IsVerifiedObject(string version, ManifestFile file)
    {
        var path = _layout.ObjectPath(version, file.Sha256);
        // Checks only existence and length, which is enough because both ReuseLocalFilesAsync and
        // FetchOneAsync move a file to this path only after its hash has matched.
        return File.Exists(path) && new FileInfo(path).Length == file.Size;
    }

    // ---- install ---------------------------------------------------------------------

    /// <summary>
    /// Switches to a downloaded release. A running game is never replaced.
    /// </summary>
    public async Task InstallAsync(GameRelease release, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var pending = await GetPendingAsync(ct);
            // The release must have been staged fully by DownloadAsync for this exact version and
            // manifest sha.
            if (pending is null || pending.Stage != PendingStage.Downloaded || !pending.IsFor(release))
            {
                throw new UpdateException(UpdateErrorCode.DownloadIncomplete, "Release has not been downloaded.");
            }

            // Checked before the Installing stage is written, so a refusal leaves the record at
            // Downloaded and the install can simply be retried.
            await EnsureNotRunningAsync(ct);

            // From this point RecoverAsync can tell a completed switch (the target is active) from
            // an interrupted one.
            await SavePendingAsync(pending with { Stage = PendingStage.Installing }, ct);

            try
            {
                await _installer.InstallAsync(release, _verifier.VerifyPlatformPackageAsync, ct);
            }
            catch (Exception)
            {
                // The pending record stops a half-switched install from looking complete.
                // Only roll back if the version never became active.
                if ((await _versions.LoadAsync(CancellationToken.None)).ActiveVersion != release.Version)
                {
                    // CancellationToken.None stops a cancellation from skipping this write and
                    // leaving a stale Installing record behind. If the version did become active,
                    // the Installing record stays, and RecoverAsync clears it later.
                    await SavePendingAsync(pending with { Stage = PendingStage.Downloading }, CancellationToken.None);
                }
                throw;
            }

            // The record is removed only after InstallationManager returns, so a crash before this
            // point is handled by the Installing branch in RecoverAsync.
            await ClearPendingAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Verifies the installed platform package, for support and diagnostics.</summary>
    public async Task VerifyInstalledAsync(CancellationToken ct)
    {
        var installed = await GetInstalledAsync(ct)
            ?? throw new UpdateException(UpdateErrorCode.NotInstalled, $"{GameId} is not installed.");
        // Not gated, so it reads whatever version is active at the moment it runs.
        await _verifier.VerifyPlatformPackageAsync(installed.VersionDirectory, installed.Entrypoint, ct);
    }

    public async Task RollbackAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Rollback would replace files of the running game, so it is refused while that game
            // runs.
            await EnsureNotRunningAsync(ct);
            await _installer.RollbackAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records whether a launch started and stayed up, so a broken update can
    /// be rolled back.
    /// </summary>
    public async Task RecordLaunchAsync(string version, LaunchOutcome outcome, CancellationToken ct)
    {
        // Taken so an install or rollback committing meanwhile is not overwritten with stale state.
        await _gate.WaitAsync(ct);
        try
        {
            var state = await _versions.LoadAsync(ct);
            // A report for any version other than the active one is ignored, such as a launch that
            // began before an install or rollback changed the active version.
            if (state.ActiveVersion != version)
            {
                return;
            }

            // A timeout proves nothing either way, so the earlier value is kept; every outcome
            // besides Healthy and TimedOut marks the version as unhealthy.
            var healthy = outcome switch
            {
                LaunchOutcome.Healthy => true,
                LaunchOutcome.TimedOut => state.LastLaunchSuccessful,
                _ => false,
            };

            // State is written only when the flag actually changes.
            if (healthy != state.LastLaunchSuccessful)
            {
                await _versions.SaveAsync(state with { LastLaunchSuccessful = healthy }, ct);
            }
        }
        finally
        {
            _gate.Release();
        }

        // Logged after the gate is released, and also for outcomes that were ignored.
        _logger.LogInformation("{Game} {Version} launch outcome {Outcome}", GameId, version, outcome);
    }

    // ---- reuse -----------------------------------------------------------------------

    /// <summary>Every sha in the installed repository and which files hold it.</summary>
    private async Task<Dictionary<string, string>> LocalSourcesAsync(CancellationToken ct)
    {
        var state = await _versions.LoadAsync(ct);
        var sources = new Dictionary<string, string>();

        // The active version is searched first, so for a sha held by both versions its copy is the
        // one used.
        foreach (var version in new[] { state.ActiveVersion, state.PreviousGoodVersion })
        {
            if (version is null) continue;
            var manifest = await _versions.LoadManifestAsync(version, ct);
            if (manifest is null) continue;

            var directory = _layout.VersionDirectory(version);
            foreach (var file in manifest.Files.Where(f => f.Size > 0))
            {
                // The first file found for a sha wins; later duplicates are skipped.
                if (sources.ContainsKey(file.Sha256)) continue;
                var local = Path.Combine(directory, file.Path);
                // Only the size is compared here; the caller hashes the copy before using it.
                if (File.Exists(local) && new FileInfo(local).Length == file.Size)
                {
                    sources[file.Sha256] = local;
                }
            }
        }

        return sources;
    }

    private async Task<HashSet<string>> ReusableShasAsync(CancellationToken ct)
    {
        var sources = await LocalSourcesAsync(ct);
        // CheckAsync needs only the shas, not their paths, for its size estimate.
        return [.. sources.Keys];
    }

    // ---- guards ----------------------------------------------------------------------

    private async Task EnsureNotRunningAsync(CancellationToken ct)
    {
        var installed = await GetInstalledAsync(ct);
        // Only the active install is checked; with nothing installed, the check always passes.
        if (installed is not null && await _verifier.IsGameRunningAsync(installed.VersionDirectory, installed.Entrypoint, ct))
        {
            throw new UpdateException(UpdateErrorCode.GameRunning, "Close the game before updating.");
        }
    }

    private void EnsureDiskSpace(long bytesToStore)
    {
        var needed = bytesToStore + _options.DiskSafetyMarginBytes;
        // With no path root there is no drive to query, and the check is skipped.
        var root = Path.GetPathRoot(Path.GetFullPath(_layout.GameRoot));
        if (root is null) return;

        var available = new DriveInfo(root).AvailableFreeSpace;
        if (available < needed)
        {
            // The message uses whole megabytes, rounded down by integer division.
            throw new UpdateException(UpdateErrorCode.InsufficientDiskSpace,
                $"Need {needed / (1024 * 1024)} MB free, only {available / (1024 * 1024)} MB available.");
        }
    }

    // ---- persistence -----------------------------------------------------------------

    private Task SavePendingAsync(PendingOperation pending, CancellationToken ct) =>
        AtomicFile.WriteJsonAsync(_layout.PendingStatePath, pending with { UpdatedAt = DateTimeOffset.UtcNow }, ct);

    private Task ClearPendingAsync()
    {
        // File.Delete does not throw when the file is absent, so clearing twice is harmless.
        File.Delete(_layout.PendingStatePath);
        return Task.CompletedTask;
    }

    private static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private void CleanStrayDownloads(PendingOperation? pending)
    {
        if (!Directory.Exists(_layout.DownloadsDirectory))
        {
            return;
        }

        // With no pending record, nothing is kept and the whole downloads directory is emptied.
        var keep = pending is null ? null : _layout.ObjectsDirectory(pending.Version);

        foreach (var entry in Directory.EnumerateFileSystemEntries(_layout.DownloadsDirectory).ToList())
        {
            // The match is an exact string comparison, so the kept path has to be spelled the same
            // way the enumeration returns it.
            if (entry == keep) continue;

            _logger.LogInformation("Removing stray download {Entry}", entry);
            if (Directory.Exists(entry))
            {
                Directory.Delete(entry, recursive: true);
            }
            else
            {
                File.Delete(entry);
            }
        }
    }
}
