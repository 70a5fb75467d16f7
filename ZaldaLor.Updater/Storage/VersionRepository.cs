namespace ZaldaLor.Updater.Storage;

/// <summary>The state of one game on disk: <c>current.json</c> and the metadata kept in each installed version.</summary>
public sealed class VersionRepository(GameInstallLayout layout)
{
    public async Task<LocalGameState> LoadAsync(CancellationToken ct) =>
        await AtomicFile.ReadJsonAsync<LocalGameState>(layout.CurrentStatePath, ct) ?? new LocalGameState();

    public Task SaveAsync(LocalGameState state, CancellationToken ct) =>
        AtomicFile.WriteJsonAsync(layout.CurrentStatePath, state, ct);

    /// <summary>The active version, or null when none is active or its release info is gone.</summary>
    public async Task<InstalledGame?> GetActiveAsync(CancellationToken ct)
    {
        var active = (await LoadAsync(ct)).ActiveVersion;
        return active is not null && await LoadReleaseInfoAsync(active, ct) is { } info
            ? new InstalledGame(info.Version, layout.VersionDirectory(active), info.Entrypoint)
            : null;
    }

    public Task<InstalledReleaseInfo?> LoadReleaseInfoAsync(string version, CancellationToken ct) =>
        AtomicFile.ReadJsonAsync<InstalledReleaseInfo>(layout.ReleaseInfoPath(version), ct);

    public Task<ReleaseManifest?> LoadManifestAsync(string version, CancellationToken ct) =>
        AtomicFile.ReadJsonAsync<ReleaseManifest>(layout.ManifestCopyPath(version), ct);
}
