using Microsoft.Extensions.Logging;
using ZaldaLor.Updater.Models;

namespace ZaldaLor.Updater;

/// <summary>
/// Turns cached object data into a runnable game directory and flips the active pointer.
///
/// All assembly happens in a staging directory outside <c>versions/</c>. The directory
/// only becomes visible at that path through a single <c>Move</c>, and only after the
/// package has been verified. A crash mid-install therefore leaves at worst a staging
/// leftover, which <see cref="PruneAsync"/> deletes. It never leaves a half-written version.
/// </summary>
public sealed class InstallationManager(
    GameInstallLayout layout,
    VersionRepository versions,
    ILogger<InstallationManager> logger)
{
    /// <summary>Mode applied to files whose manifest entry carries none (rw-r--r--).</summary>
    private const int DefaultFileMode = 0b110_100_100;

    /// <param name="verifyPackage">
    /// Runs the package smoke test against the assembled directory (tamper response).
    /// </param>
    public async Task InstallAsync(
        GameRelease release,
        Func<string, string, CancellationToken, Task> verifyPackage,
        CancellationToken ct)
    {
        layout.EnsureCreated();

        // Each install gets its own staging folder, so a crashed earlier attempt cannot collide
        // with this one; the finally block removes it if the move never happens.
        var staging = Path.Combine(layout.StagingDirectory, Guid.NewGuid().ToString("N"));
        try
        {
            logger.LogInformation("Assembling {Game} {Version} in {Staging}",
                layout.GameId, release.Version, staging);

            Assemble(
                release.Manifest,
                layout.ObjectsDirectory(release.Version),
                staging,
                ct);

            // Verify the assembled copy before anything can see it at versions/<v>.
            await verifyPackage(staging, release.Entrypoint, ct);

            // Metadata is written only after verification, so the package smoke test runs against
            // exactly the files the manifest describes.
            var meta = Path.Combine(staging, ".zaldalor");
            Directory.CreateDirectory(meta);
            await File.WriteAllBytesAsync(Path.Combine(meta, "manifest.json"), release.ManifestBytes, ct);

            await AtomicFile.WriteJsonAsync(
                Path.Combine(meta, "release.json"),
                new InstalledReleaseInfo
                {
                    Version = release.Version,
                    Entrypoint = release.Entrypoint,
                    ManifestSha256 = release.ManifestSha256,
                    InstalledAt = DateTimeOffset.UtcNow,
                }, ct);

            // State is loaded after assembly and verification, just before the active pointer
            // changes.
            var state = await versions.LoadAsync(ct);

            var destination = layout.VersionDirectory(release.Version);
            // An existing directory that is active must not be deleted while it may be running.
            // Any other one is replaced, because Move fails when the destination exists.
            if (Directory.Exists(destination))
            {
                if (state.ActiveVersion == release.Version)
                    throw new UpdateException(UpdateErrorCode.InvalidPackage,
                        $"Version {release.Version} is already active.");
                // Left over from an interrupted run, and not current -> safe to clear.
                logger.LogWarning("Replacing stale version directory {Dir}", destination);
                Directory.Delete(destination, recursive: true);
            }

            // This is the single step that makes the version visible. Everything before it touches
            // staging only.
            Directory.Move(staging, destination);

            var previous = state.ActiveVersion;
            // Keep the older guard if the current version never proved healthy. Otherwise
            // a bad update would overwrite the rollback target with itself. Before any
            // version has been confirmed healthy, the only anchor is the version itself.
            var previousGood = previous is not null && (state.LastLaunchSuccessful || state.PreviousGoodVersion is null)
                ? previous
                : state.PreviousGoodVersion;

            // A new version starts unproven. It counts as a good rollback anchor only after a
            // launch reports success.
            await versions.SaveAsync(state with
            {
                ActiveVersion = release.Version,
                PreviousGoodVersion = previousGood,
                LastLaunchSuccessful = false,
            }, ct);

            logger.LogInformation("Activated {Game} {Version} (previous {Previous})",
                layout.GameId, release.Version, previous);

            // The version directory is the source of truth now; its objects are redundant.
            TryDeleteDirectory(layout.ObjectsDirectory(release.Version));

            // Pruning reloads the state just saved, so it keeps the new active version and the
            // chosen rollback anchor.
            await PruneAsync(ct);
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this only clears
            // failed or cancelled runs.
            if (Directory.Exists(staging)) TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Builds <paramref name="staging"/> from manifest + verified objects. Static so it
    /// can be exercised without the launcher.
    /// </summary>
    internal static void Assemble(
        ReleaseManifest manifest, string objects, string staging, CancellationToken ct)
    {
        Directory.CreateDirectory(staging);

        foreach (var directory in manifest.Directories)
            Directory.CreateDirectory(ManifestPaths.Under(staging, directory));

        // One object may back several files, so count its destinations before moving
        // anything. The object has to survive until its last destination.
        var sinksRemaining = manifest.Files
            .Where(f => f.Size > 0)
            .GroupBy(f => f.Sha256)
            .ToDictionary(g => g.Key, g => g.Count());

        // Files are processed in manifest order, and the count for each hash drops on every copy.
        // For three files sharing one hash, the first two copy and the third moves.
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();

            var destination = ManifestPaths.Under(staging, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // Empty files have no object to look up and are excluded from the sink counts, so they
            // never touch the objects folder.
            if (file.Size == 0)
            {
                File.WriteAllBytes(destination, []);
            }
            else
            {
                var source = Path.Combine(objects, file.Sha256); // validated, lower-case hex
                // Checking the size catches a truncated or missing object before it is placed. The
                // content itself is not re-hashed here.
                if (!File.Exists(source) || new FileInfo(source).Length != file.Size)
                    throw new UpdateException(UpdateErrorCode.DownloadIncomplete,
                        $"Missing verified data for '{file.Path}'.");

                // Only the last sink of a shared object may take ownership of it. The
                // first `Move` would otherwise yank the source out from under the rest.
                if (sinksRemaining[file.Sha256] == 1)
                    File.Move(source, destination);
                else
                {
                    sinksRemaining[file.Sha256]--;
                    File.Copy(source, destination);
                }
            }

            // A manifest mode of null falls back to rw-r--r--. Windows has no Unix mode to set.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(destination, (UnixFileMode)(file.Mode ?? DefaultFileMode));
        }

        // Symlinks after files: the target may be a file we just laid down.
        foreach (var link in manifest.Symlinks)
        {
            var path = ManifestPaths.Under(staging, link.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // On Windows any symlink fails the whole assembly instead of being skipped silently.
            if (OperatingSystem.IsWindows())
                throw new UpdateException(UpdateErrorCode.InvalidPackage,
                    $"Symlink '{link.Path}' is not supported on Windows.");

            File.CreateSymbolicLink(path, link.Target);
        }

        // The entrypoint may be a file or a directory. It is checked after symlinks, so a linked
        // entrypoint counts.
        var entrypoint = Path.Combine(staging, manifest.Entrypoint);
        if (!File.Exists(entrypoint) && !Directory.Exists(entrypoint))
            throw new UpdateException(UpdateErrorCode.InvalidPackage,
                $"Entrypoint '{manifest.Entrypoint}' missing after assembly.");
    }

    /// <summary>
    /// Returns to the previous good version without downloading anything — the binaries
    /// are still on disk, which is the whole point of keeping them.
    /// </summary>
    public async Task RollbackAsync(CancellationToken ct)
    {
        var state = await versions.LoadAsync(ct);

        var target = state.PreviousGoodVersion;
        // If the release info cannot be read, the target is treated as absent, so rollback never
        // activates a directory lacking its metadata.
        if (target is null || target == state.ActiveVersion ||
            await versions.LoadReleaseInfoAsync(target, ct) is not { } release)
        {
            throw new UpdateException(
                UpdateErrorCode.NoRollbackTarget, "No previous version is available.");
        }

        // This is a pointer swap only. The target's files are already on disk, and PruneAsync
        // keeps them while it stays active.
        await versions.SaveAsync(state with
        {
            ActiveVersion = target,
            // Can't roll back below the floor; if the target also turns out bad there is
            // nothing older to retreat to.
            PreviousGoodVersion = null,
            LastLaunchSuccessful = true,
        }, ct);

        logger.LogInformation("Rolled back {Game} from {From} to {To}",
            layout.GameId, state.ActiveVersion, target);
    }

    /// <summary>
    /// Removes stale version and staging directories, keeping current and previous.
    /// </summary>
    public async Task PruneAsync(CancellationToken ct)
    {
        var state = await versions.LoadAsync(ct);
        // A null in the set is harmless. Directory names are never null, so a missing version just
        // keeps nothing extra.
        var keep = new HashSet<string?>([state.ActiveVersion, state.PreviousGoodVersion]);

        if (Directory.Exists(layout.VersionsDirectory))
        {
            foreach (var dir in Directory.GetDirectories(layout.VersionsDirectory))
            {
                if (keep.Contains(Path.GetFileName(dir))) continue;
                TryDeleteDirectory(dir);
            }
        }

        if (Directory.Exists(layout.StagingDirectory))
        {
            // Every staging subfolder is deleted, including one an install running right now may
            // be using. The instance lock is what prevents that.
            foreach (var dir in Directory.GetDirectories(layout.StagingDirectory))
                TryDeleteDirectory(dir);
        }
    }

    private void TryDeleteDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (DirectoryNotFoundException)
        {
            // Concurrent cleanup, nothing to do.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best-effort: a locked staging directory must not fail an update
            // that already switched versions successfully.
            logger.LogWarning(ex, "Could not delete {Path}", path);
        }
    }
}
