/*
 * Runs GameUpdateService directly against a TestFeed, with the real PackageVerifier and a
 * DownloadService whose retry backoff is cut to 10 ms. It covers reuse of unchanged files,
 * rollback, retry of a cut-off download, recovery after a restart, and refusal of untrusted feeds.
 * The assembly attribute turns off parallel runs across all test classes, since these tests share
 * process-wide environment variables and PATH.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZaldaLor.Launcher.Services;
using ZaldaLor.Updater;
using ZaldaLor.Updater.Models;
using ZaldaLor.Updater.Verification;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaLor.Tests;

public sealed class UpdaterTests : IDisposable
{
    private readonly TestFeed _feed = new();
    private readonly HttpClient _http = new();

    private static readonly Dictionary<string, string> V1 = new()
    {
        ["game.sh"] = "#!/bin/sh\necho one\n",
        ["data/assets.bin"] = new string('a', 50_000),
    };

    /// <summary>
    /// The trusted key defaults to id "dev" mapped to the feed's current key, so call this only
    /// after a publish; before one, PublicKey is empty.
    /// </summary>
    private GameUpdateService Service(Uri? feed = null, IReadOnlyDictionary<string, string>? keys = null) =>
        new("zaldalor",
            new UpdaterOptions(_feed.InstallRoot, feed ?? _feed.Uri, "stable", _feed.Platform,
                keys ?? new Dictionary<string, string> { ["dev"] = _feed.PublicKey }),
            _http, new PackageVerifier(), NullLoggerFactory.Instance,
            new DownloadService(_http, NullLogger<DownloadService>.Instance) { InitialBackoff = TimeSpan.FromMilliseconds(10) });

    /// <summary>
    /// Check, download and install must run in this order on the same release. Without a list,
    /// reports go to a throwaway one.
    /// </summary>
    private static async Task InstallLatestAsync(GameUpdateService service, List<DownloadProgress>? reports = null)
    {
        var release = await service.CheckAsync(CancellationToken.None);
        Assert.NotNull(release);
        await service.DownloadAsync(release, new SyncProgress(reports ?? []), CancellationToken.None);
        await service.InstallAsync(release, CancellationToken.None);
    }

    [Fact]
    public async Task Update_reuses_unchanged_files_and_rollback_restores_the_previous_version()
    {
        await _feed.PublishAsync("zaldalor", "stable", "1.0.0", V1);
        var service = Service();
        await InstallLatestAsync(service);

        // new(V1) copies the dictionary, so only game.sh changes in 1.0.1.
        await _feed.PublishAsync("zaldalor", "stable", "1.0.1", new(V1) { ["game.sh"] = "#!/bin/sh\necho two\n" });
        // Cleared so only the update's requests are checked below.
        _feed.Requests.Clear();
        var reports = new List<DownloadProgress>();
        var release = await service.CheckAsync(CancellationToken.None);
        // "#!/bin/sh\necho two\n" is 19 ASCII bytes, so DownloadBytes counts only the changed
        // file, not the 50,000-byte asset.
        Assert.Equal("#!/bin/sh\necho two\n".Length, release!.DownloadBytes);
        await service.DownloadAsync(release, new SyncProgress(reports), CancellationToken.None);
        await service.InstallAsync(release, CancellationToken.None);

        Assert.DoesNotContain(_feed.Requests, r => r.EndsWith("assets.bin"));
        Assert.Contains(reports, r => r.Stage == DownloadStage.ReusingLocalFiles);
        var state = await service.GetStateAsync(CancellationToken.None);
        Assert.Equal(("1.0.1", "1.0.0"), (state.ActiveVersion, state.PreviousGoodVersion));
        Assert.Equal("#!/bin/sh\necho two\n",
            await File.ReadAllTextAsync(Path.Combine(service.Layout.VersionDirectory("1.0.1"), "game.sh")));

        await service.RollbackAsync(CancellationToken.None);
        Assert.Equal("1.0.0", (await service.GetInstalledAsync(CancellationToken.None))?.Version);
    }

    [Fact]
    public async Task A_cut_off_download_is_retried_and_progress_never_passes_the_total()
    {
        await _feed.PublishAsync("zaldalor", "stable", "1.0.0", V1);
        _feed.TruncateOnce = "assets.bin";
        var reports = new List<DownloadProgress>();

        await InstallLatestAsync(Service(), reports);

        // Two requests: the halved response and its retry.
        Assert.Equal(2, _feed.Requests.Count(r => r.EndsWith("assets.bin")));
        // Bytes from the aborted attempt must not push BytesDone past the total.
        Assert.All(reports, r => Assert.InRange(r.BytesDone, 0, r.BytesTotal));
        Assert.Equal(reports[^1].BytesTotal, reports[^1].BytesDone);
    }

    [Fact]
    public async Task Recovery_keeps_an_interrupted_download_and_clears_strays()
    {
        await _feed.PublishAsync("zaldalor", "stable", "1.0.0", V1);
        var first = Service();
        var release = (await first.CheckAsync(CancellationToken.None))!;
        // Downloaded but not installed, which leaves a pending download on disk.
        await first.DownloadAsync(release, null, CancellationToken.None);
        // A downloads folder for a version that has no pending entry.
        var stray = Path.Combine(first.Layout.DownloadsDirectory, "0.9.0");
        Directory.CreateDirectory(stray);

        // A new service on the same install root stands for a launcher restart.
        var next = Service();
        await next.RecoverAsync(CancellationToken.None);

        Assert.False(Directory.Exists(stray));
        Assert.Equal(PendingStage.Downloaded, (await next.GetPendingAsync(CancellationToken.None))?.Stage);
        // 19 bytes of game.sh plus 50,000 of assets make 50,019, so every file counts as already
        // present.
        Assert.Equal(V1.Values.Sum(v => v.Length), await next.GetResumableBytesAsync(release, CancellationToken.None));
        _feed.Requests.Clear();
        await InstallLatestAsync(next);
        // Only pointer and manifest JSON may be fetched, since every release file is reused.
        Assert.DoesNotContain(_feed.Requests, r => !r.EndsWith(".json"));
        Assert.Null(await next.GetPendingAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Untrusted_feeds_are_refused()
    {
        await _feed.PublishAsync("zaldalor", "stable", "1.0.0", V1);
        var pointer = _feed.PointerPath("zaldalor", "stable");
        var signed = await File.ReadAllTextAsync(pointer);

        async Task<UpdateErrorCode> RefusalAsync(GameUpdateService service) =>
            (await Assert.ThrowsAnyAsync<UpdateException>(() => service.CheckAsync(CancellationToken.None))).Code;

        // Plain http is accepted for the loopback feed but refused for this other host.
        Assert.Equal(UpdateErrorCode.UntrustedTransport, await RefusalAsync(Service(new Uri("http://updates.example/"))));
        Assert.Equal(UpdateErrorCode.SignatureInvalid, await RefusalAsync(Service(keys: new Dictionary<string, string>())));
        // Same key id "dev" but a different key, so verification fails rather than a lookup.
        Assert.Equal(UpdateErrorCode.SignatureInvalid, await RefusalAsync(Service(keys: ReleaseKeysOfAnotherMaker())));

        // Changing the version in the signed payload invalidates the signature.
        await File.WriteAllTextAsync(pointer, signed.Replace("\"1.0.0\"", "\"1.0.1\""));
        Assert.Equal(UpdateErrorCode.SignatureInvalid, await RefusalAsync(Service()));

        // Keeps the text before the signature property and closes the object, which gives valid
        // JSON only if signature is the last property written.
        var unsigned = signed[..signed.IndexOf(",\n  \"signature\"", StringComparison.Ordinal)] + "\n}";
        await File.WriteAllTextAsync(pointer, unsigned);
        Assert.Equal(UpdateErrorCode.SignatureInvalid, await RefusalAsync(Service()));

        await File.WriteAllTextAsync(pointer, signed);
        var manifest = Path.Combine(_feed.FeedRoot, "zaldalor", _feed.Platform, "1.0.0.json");
        // One extra space changes the manifest's SHA-256, which no longer matches the
        // ManifestSha256 that the signed pointer carries.
        await File.AppendAllTextAsync(manifest, " ");
        Assert.Equal(UpdateErrorCode.HashMismatch, await RefusalAsync(Service()));
    }

    /// <summary>The dev key id, but another key behind it.</summary>
    private static Dictionary<string, string> ReleaseKeysOfAnotherMaker() =>
        new() { ["dev"] = "6gDC1TutxgMXd0b4uoP1ZW1zHY1VLJpbCiVMdK7QYJc=" };

    public void Dispose()
    {
        _http.Dispose();
        _feed.Dispose();
    }
}

/// <summary>Records reports as they are made, unlike Progress&lt;T&gt;, which posts them later.</summary>
internal sealed class SyncProgress(List<DownloadProgress> reports) : IProgress<DownloadProgress>
{
    /// <summary>
    /// The lock makes concurrent Report calls add to the shared list one at a time.
    /// </summary>
    public void Report(DownloadProgress value)
    {
        lock (reports) reports.Add(value);
    }
}
