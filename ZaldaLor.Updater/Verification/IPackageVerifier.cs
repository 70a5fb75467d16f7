namespace ZaldaLor.Updater.Verification;

/// <summary>Platform checks on an installed or assembled package; the launcher creates the one it uses.</summary>
public interface IPackageVerifier
{
    /// <summary>Throws <see cref="UpdateException"/> when the package in <paramref name="directory"/> cannot be started.</summary>
    Task VerifyPlatformPackageAsync(string directory, string entrypoint, CancellationToken ct);

    Task<bool> IsGameRunningAsync(string directory, string entrypoint, CancellationToken ct);
}
