/*
 * Drives one game's copy on disk through a fixed sequence. The launcher calls RecoverAsync before
 * anything else, then CheckAsync, GetResumableBytesAsync, DownloadAsync and InstallAsync, in that
 * order. It sends launch outcomes back through Health and RecordLaunchAsync. Channel is settable,
 * so a page can retarget later checks.
 */
namespace ZaldaLor.Updater;

/// <summary>One game's installation: check, download, install, rollback, recovery and launch health.</summary>
public interface IGameUpdateService
{
    string GameId { get; }
    string Channel { get; set; }
    GameInstallLayout Layout { get; }
    LaunchHealth Health { get; }

    Task<InstalledGame?> GetInstalledAsync(CancellationToken ct);
    Task<LocalGameState> GetStateAsync(CancellationToken ct);
    Task<PendingOperation?> GetPendingAsync(CancellationToken ct);
    Task RecoverAsync(CancellationToken ct);
    Task<GameRelease?> CheckAsync(CancellationToken ct);
    Task<long> GetResumableBytesAsync(GameRelease release, CancellationToken ct);
    Task DownloadAsync(GameRelease release, IProgress<DownloadProgress>? progress, CancellationToken ct);
    Task InstallAsync(GameRelease release, CancellationToken ct);
    Task VerifyInstalledAsync(CancellationToken ct);
    Task RollbackAsync(CancellationToken ct);
    Task RecordLaunchAsync(string version, LaunchOutcome outcome, CancellationToken ct);
}
