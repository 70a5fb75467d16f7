namespace ZaldaLor.Updater;

public enum UpdateErrorCode
{
    FeedNotConfigured,
    UntrustedTransport,
    SignatureInvalid,
    ManifestInvalid,
    HashMismatch,
    Network,
    Timeout,
    RateLimited,
    FileMissing,
    FileInvalid,
    DownloadIncomplete,
    InsufficientDiskSpace,
    InvalidPackage,
    GameRunning,
    NotInstalled,
    NoRollbackTarget,
}

/// <summary>An update step that failed for a reason the launcher can show; <see cref="Code"/> says which.</summary>
public class UpdateException(UpdateErrorCode code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public UpdateErrorCode Code { get; } = code;
}
