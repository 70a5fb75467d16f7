namespace ZaldaLor.Updater;

/// <summary>Where a game is installed from and to.</summary>
/// <param name="FeedBaseUri">The feed root; null when no feed is configured, which every check reports.</param>
/// <param name="TrustedKeys">Base64 Ed25519 public keys by key id.</param>
public sealed record UpdaterOptions(
    string InstallRoot,
    Uri? FeedBaseUri,
    string Channel,
    string Platform,
    IReadOnlyDictionary<string, string> TrustedKeys,
    int MaxParallelDownloads = 4,
    long DiskSafetyMarginBytes = 256L * 1024 * 1024);
