using System.Text.Json.Serialization;

namespace ZaldaLor.Updater.Models;

/// <summary>
/// The <c>release.json</c> written (last) next to the launcher after a release is staged: the identity of what is installed,
/// kept for diagnostics / leftover-staging cleanup / "current version". The installed launcher compares this against the
/// channel pointer + live manifest.
/// </summary>
public sealed record InstalledReleaseInfo
{
    /// <summary>
    /// Identity of the installed release; together with ManifestSha256 it is what the launcher
    /// compares against the channel pointer and live manifest.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>Entrypoint path as of this release (the manifest is the runtime source of truth; this is informational).</summary>
    public required string Entrypoint { get; init; }

    /// <summary>
    /// Lowercase hex SHA-256 of the installed manifest, matching the pointer's ManifestSha256
    /// format so a plain string compare works.
    /// </summary>
    public required string ManifestSha256 { get; init; }

    /// <summary>
    /// Informational only; defaults to DateTimeOffset.MinValue when absent from the JSON.
    /// </summary>
    public DateTimeOffset InstalledAt { get; init; }
}
