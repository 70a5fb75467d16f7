using System.Text.Json.Serialization;

namespace ZaldaLor.Updater.Models;

/// <summary>
/// The signed per-channel pointer the manager downloads from its static host (<c>&lt;channel&gt;.json</c>, such as
/// <c>stable.json</c>). It names the version the manager must materialize plus the SHA-256 of that version's <c>manifest.json</c>,
/// and carries its own Ed25519 over {game, platform, channel, version, manifestSha256}.
/// </summary>
public sealed record ChannelPointer
{
    /// <summary>Schema version; readers must reject unknown major versions.</summary>
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Signed field: the pointer is rejected unless this matches the game the manager serves, so a
    /// pointer for another game cannot be substituted.
    /// </summary>
    public required string GameId { get; init; }

    /// <summary>
    /// Signed with the rest of the tuple, so a pointer for one platform cannot be replayed to
    /// another.
    /// </summary>
    public required string Platform { get; init; }

    /// <summary>Channel this pointer describes (<c>stable</c>, …).</summary>
    public required string Channel { get; init; }

    /// <summary>Version the manager must materialize.</summary>
    public required string Version { get; init; }

    /// <summary>
    /// SHA-256 (lowercase hex) of that version's <c>manifest.json</c> — the sole integrity root: the manager
    /// downloads that manifest, recomputes its SHA-256, and compares before trusting it or going looking for files.
    /// </summary>
    public required string ManifestSha256 { get; init; }

    /// <summary>Producer signature over {game, platform, channel, version, manifestSha256}. Omitted while unsigned.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManifestSignature? Signature { get; init; }
}
