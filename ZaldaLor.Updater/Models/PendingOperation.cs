using System.Text.Json.Serialization;

namespace ZaldaLor.Updater.Models;

/// <summary>
/// The <c>pending.json</c> WAL in the data-root operation directory — the durable pointer to the in-flight
/// operation (new launcher continuing an update, <c>--repair</c>, normal-start recovery) across the file writes and the
/// activation step. It carries only the operation's identity (version + manifest sha256) — the operation's <c>manifest.json</c> /
/// <c>pointer.json</c> files own their own signatures, and the operation directory is scoped by game so the record doesn't need to
/// re-name what it lives under.
/// </summary>
public sealed record PendingOperation
{
    /// <summary>Schema version of this WAL; allows rejecting incompatible leftovers.</summary>
    public int SchemaVersion { get; init; } = 2;

    /// <summary>Version being installed/staged.</summary>
    public required string Version { get; init; }

    /// <summary>
    /// The verified manifest's signed SHA-256 (lowercase hex) — the resume key: if the new launcher's freshly downloaded,
    /// verified pointer refers to a *different* manifest sha, the update channel changed mid-update and the resumed
    /// staging must be discarded (the new launcher then starts the fresh update).
    /// </summary>
    public required string ManifestSha256 { get; init; }

    /// <summary>Last completed stage.</summary>
    public PendingStage Stage { get; init; }

    /// <summary>
    /// Time of the last stage change; not part of IsFor, so a rewritten record with a newer
    /// timestamp still matches the same release.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>Whether this operation belongs to the given release (same version and manifest sha).</summary>
    public bool IsFor(GameRelease release) =>
        Version == release.Version && ManifestSha256 == release.ManifestSha256;
}
