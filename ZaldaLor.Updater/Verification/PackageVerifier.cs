using System.Diagnostics;

namespace ZaldaLor.Updater.Verification;

/// <summary>
/// The entrypoint must exist and, off Windows, be executable. A game counts as running while another process's
/// command line (Linux: /proc/&lt;pid&gt;/cmdline) or executable names the entrypoint's full path.
/// </summary>
public sealed class PackageVerifier : IPackageVerifier
{
    public Task VerifyPlatformPackageAsync(string directory, string entrypoint, CancellationToken ct)
    {
        var path = Path.Combine(directory, entrypoint);
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new UpdateException(UpdateErrorCode.InvalidPackage, $"Entrypoint '{entrypoint}' is missing.");
        if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) == 0)
            throw new UpdateException(UpdateErrorCode.InvalidPackage, $"Entrypoint '{entrypoint}' is not executable.");
        return Task.CompletedTask;
    }

    public Task<bool> IsGameRunningAsync(string directory, string entrypoint, CancellationToken ct)
    {
        var path = Path.GetFullPath(Path.Combine(directory, entrypoint));
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // The launcher itself may run from an installed version while it updates that install.
                if (process.Id != Environment.ProcessId && CommandLine(process).Contains(path, StringComparison.Ordinal))
                    return Task.FromResult(true);
            }
        }
        return Task.FromResult(false);
    }

    private static string CommandLine(Process process)
    {
        try
        {
            return OperatingSystem.IsLinux()
                ? File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ')
                : process.MainModule?.FileName ?? "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        {
            return "";
        }
    }
}
