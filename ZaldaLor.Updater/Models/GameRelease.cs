namespace ZaldaLor.Updater.Models;

/// <summary>A verified release of the channel: its manifest, the exact manifest bytes and what is left to download.</summary>
public sealed record GameRelease(
    string GameId,
    string Version,
    string Platform,
    string ManifestSha256,
    ReleaseManifest Manifest,
    byte[] ManifestBytes,
    long DownloadBytes)
{
    public string Entrypoint => Manifest.Entrypoint;
}

public enum DownloadStage
{
    ReusingLocalFiles,
    Downloading,
}

public sealed record DownloadProgress(long BytesDone, long BytesTotal, DownloadStage Stage);

public enum PendingStage
{
    Downloading,
    Downloaded,
    Installing,
}

public enum LaunchOutcome
{
    Healthy,
    Crashed,
    TimedOut,
}

/// <summary>The active version on disk and its entrypoint, relative to <paramref name="VersionDirectory"/>.</summary>
public sealed record InstalledGame(string Version, string VersionDirectory, string Entrypoint);

/// <summary>The <c>current.json</c> of a game: the active version and the rollback anchor.</summary>
public sealed record LocalGameState
{
    public string? ActiveVersion { get; init; }
    public string? PreviousGoodVersion { get; init; }
    public bool LastLaunchSuccessful { get; init; }
}

/// <summary>An Ed25519 signature (base64) and the id of the key that made it.</summary>
public sealed record ManifestSignature(string KeyId, string Value);

public sealed record ManifestSymlink(string Path, string Target);
