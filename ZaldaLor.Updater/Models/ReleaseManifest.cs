using System.Text.Json.Serialization;

namespace ZaldaLor.Updater.Models;

/// <summary>
/// A release manifest: version, launch entrypoint, and file list with size + SHA-256. Serialized as UTF-8 JSON.
/// </summary>
public sealed record ReleaseManifest
{
    /// <summary>Schema version; readers must reject unknown major versions.</summary>
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Should agree with the pointer's GameId; the manifest is only trusted after its SHA-256
    /// matches the signed pointer.
    /// </summary>
    public required string GameId { get; init; }

    /// <summary>
    /// Platform this file list targets; paths and Mode bits are platform-specific.
    /// </summary>
    public required string Platform { get; init; }

    /// <summary>
    /// Expected to equal the pointer's Version; a mismatch means the pointer and manifest disagree
    /// about the release.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>App-relative path of the launcher executable.</summary>
    public required string Entrypoint { get; init; }

    /// <summary>Minimum launcher version required to apply this release.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MinimumLauncherVersion { get; init; }

    /// <summary>Relative path in the release's public directory (<c>releases/&lt;version&gt;/release-notes.md</c>) of the release notes.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReleaseNotesUrl { get; init; }

    /// <summary>Every file belonging to the release (relative paths).</summary>
    public required IReadOnlyList<ManifestFile> Files { get; init; }

    /// <summary>Symbolic links inside the app bundle (relative path of the link, plus the relative target). Empty ⇒ no symlinks.</summary>
    public IReadOnlyList<ManifestSymlink> Symlinks { get; init; } = [];

    /// <summary>Empty relative directories inside the app bundle, listed explicitly because the per-file list cannot carry an empty directory.</summary>
    public IReadOnlyList<string> Directories { get; init; } = [];

    /// <summary>Producer signature over the canonical manifest bytes. Omitted while unsigned.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManifestSignature? Signature { get; init; }

    /// <summary>Total expected size of the files listed in the manifest (bytes), for UI display. Not serialized.</summary>
    [JsonIgnore]
    public long InstalledSizeBytes => Files.Sum(static f => f.Size);
}

/// <summary>A file entry inside a release manifest.</summary>
/// <param name="Path">App-relative path, forward-slash separated (e.g. <c>Game.app/Contents/…</c>).</param>
/// <param name="Size">Expected file size in bytes.</param>
/// <param name="Sha256">Expected SHA-256 (lowercase hex).</param>
/// <param name="Mode">Unix permission bits (e.g. <c>0o755</c>); omitted when absent.</param>
public sealed record ManifestFile(
    string Path,
    long Size,
    string Sha256,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Mode = null);
