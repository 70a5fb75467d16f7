/*
 * Everything the launcher shares for one run: the install root and its instance lock, the settings, the trusted
 * keys, one HttpClient, the file logger and one updater service per catalogue game plus one for the launcher.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using ZaldaLor.Updater;
using ZaldaLor.Updater.Verification;

namespace ZaldaLor.Launcher.Services;

public sealed class LauncherContext : IDisposable
{
    public const string InstallRootVariable = "ZALDALOR_INSTALL_ROOT";
    public const string FeedUrlVariable = "ZALDALOR_FEED_URL";

    private LauncherContext(string installRoot, UpdaterOptions options)
    {
        InstallRoot = installRoot;
        InstanceLock = InstanceLock.TryAcquire(installRoot);
        Settings = LauncherSettings.Load(installRoot);
        LogsDirectory = Path.Combine(installRoot, "logs");
        // A second launcher writes to its own file, so it never touches the running one's log.
        var logFile = InstanceLock is null ? "launcher-second.log" : "launcher.log";
        Loggers = LoggerFactory.Create(b => b.AddFile(Path.Combine(LogsDirectory, logFile)));
        Games = GameCatalog.Games.ToDictionary(g => g.Id, g => (IGameUpdateService)new GameUpdateService(
            g.Id, options with { Channel = Settings.GetChannel(g.Id, g.DefaultChannel) }, Http, Verifier, Loggers));
        Launcher = new GameUpdateService(GameCatalog.LauncherId, options with { Channel = GameCatalog.LauncherChannel },
            Http, Verifier, Loggers);
    }

    public string InstallRoot { get; }
    public string LogsDirectory { get; }

    /// <summary>Null when another launcher holds this install root.</summary>
    public InstanceLock? InstanceLock { get; }

    public LauncherSettings Settings { get; }
    public HttpClient Http { get; } = new();
    public ILoggerFactory Loggers { get; }
    public IPackageVerifier Verifier { get; } = new PackageVerifier();

    /// <summary>The updater service of each catalogue game, by game id.</summary>
    public IReadOnlyDictionary<string, IGameUpdateService> Games { get; }

    /// <summary>The launcher's own releases.</summary>
    public IGameUpdateService Launcher { get; }

    public static LauncherContext Create()
    {
        var root = Environment.GetEnvironmentVariable(InstallRootVariable) is { Length: > 0 } r
            ? r
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldaLor");
        var feed = Environment.GetEnvironmentVariable(FeedUrlVariable) is { Length: > 0 } f ? new Uri(f) : null;

        var keys = new Dictionary<string, string>(ReleaseKeys.Load());
        if (Environment.GetEnvironmentVariable(ReleaseKeys.DevKeyVariable) is { Length: > 0 } dev)
            keys["dev"] = dev;

        return new LauncherContext(root, new UpdaterOptions(root, feed, GameCatalog.LauncherChannel, CurrentPlatform(), keys));
    }

    /// <summary>The feed's platform id, such as <c>linux-x64</c>.</summary>
    public static string CurrentPlatform()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        return $"{os}-{RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}";
    }

    public void Dispose()
    {
        Loggers.Dispose();
        Http.Dispose();
        InstanceLock?.Dispose();
    }
}
