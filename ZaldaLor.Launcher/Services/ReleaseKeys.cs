/*
 * Holds public keys by key id and hands out copies of them.
 */
namespace ZaldaLor.Launcher.Services;

/// <summary>
/// The ed25519 public keys the launcher trusts for manifests, keyed by key_id.
/// </summary>
internal static class ReleaseKeys
{
    public const string DevKeyVariable = "ZALDALOR_DEV_PUBLIC_KEY";

    private static readonly Dictionary<string, string> Production = new()
    {
        ["zaldalor-2026"] = "6gDC1TutxgMXd0b4uoP1ZW1zHY1VLJpbCiVMdK7QYJc="
    };

    /// <summary>
    /// Returns a fresh copy, so a caller's changes never reach Production.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Load() => new Dictionary<string, string>(Production);
}
