namespace ZaldaLor.Updater;

/// <summary>
/// Every on-disk path the updater touches, derived from the install root and the game id. No path is
/// accepted from a manifest — the file paths inside a release are only ever appended to one of these roots, and the
/// leaves' integrity decides whether they are written at all.
/// </summary>
public sealed class GameInstallLayout
{
    public GameInstallLayout(string installRoot, string gameId)
    {
        GameId = gameId;
        // gameId is combined here without SafeName, unlike version ids.
        GameRoot = Path.Combine(installRoot, "games", gameId);
    }

    public string GameId { get; }
    public string GameRoot { get; }

    public string VersionsDirectory => Path.Combine(GameRoot, "versions");
    public string DownloadsDirectory => Path.Combine(GameRoot, "downloads");
    public string StagingDirectory => Path.Combine(GameRoot, "staging");
    public string CurrentStatePath => Path.Combine(GameRoot, "current.json");
    public string PendingStatePath => Path.Combine(GameRoot, "pending.json");
    public string HealthFilePath => Path.Combine(GameRoot, "health", "health.json");

    /// <summary>
    /// The version id is constrained to a safe set of characters because it names the one
    /// directory the updater is willing to delete recursively — it must never be able to address anything above
    /// <see cref="VersionsDirectory"/>.
    /// </summary>
    public string VersionDirectory(string version) => Path.Combine(VersionsDirectory, SafeName(version));

    public string ReleaseInfoPath(string version) => Path.Combine(VersionDirectory(version), ".zaldalor", "release.json");
    public string ManifestCopyPath(string version) => Path.Combine(VersionDirectory(version), ".zaldalor", "manifest.json");

    /// <summary>Downloaded leaves, kept under a per-release directory and verified by hash before anything becomes current.</summary>
    public string ObjectsDirectory(string version) => Path.Combine(DownloadsDirectory, SafeName(version));
    /// <summary>
    /// The object is named by its hash, so the same content in one release is stored once.
    /// </summary>
    public string ObjectPath(string version, string sha256) => Path.Combine(ObjectsDirectory(version), sha256);
    /// <summary>
    /// The ".partial" suffix keeps an unverified download apart from the verified object path.
    /// </summary>
    public string PartialObjectPath(string version, string sha256) => ObjectPath(version, sha256) + ".partial";

    public void EnsureCreated()
    {
        Directory.CreateDirectory(VersionsDirectory);
        Directory.CreateDirectory(DownloadsDirectory);
        Directory.CreateDirectory(StagingDirectory);
    }

    internal static string SafeName(string value)
    {
        // "." and ".." pass the character check below, so they are refused here to keep
        // Path.Combine from leaving VersionsDirectory.
        if (string.IsNullOrWhiteSpace(value) || value is "." or "..")
            throw new UpdateException(UpdateErrorCode.ManifestInvalid, $"Illegal identifier '{value}'.");
        // Only ASCII letters, digits and . - _ + are allowed; separators, colons and spaces are
        // refused, so the name stays one path segment.
        if (value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '-' or '_' or '+')))
            throw new UpdateException(UpdateErrorCode.ManifestInvalid, $"Illegal identifier '{value}'.");
        // Accepted values are returned unchanged, never rewritten, so two different ids cannot map
        // to the same directory.
        return value;
    }
}
