/*
 * The main window: the catalogue's games, the selected game's page, the logs button and the launcher's own
 * update card, which downloads a newer launcher release and restarts into it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZaldaLor.Launcher.Services;
using ZaldaLor.Updater.Models;

namespace ZaldaLor.Launcher.ViewModels;

public partial class MainWindowViewModel(LauncherContext context) : ObservableObject
{
    private readonly ILogger _logger = context.Loggers.CreateLogger<MainWindowViewModel>();
    /// <summary>
    /// Set only once a newer launcher release has been downloaded; RestartToUpdateAsync installs
    /// exactly this release.
    /// </summary>
    private GameRelease? _launcherRelease;

    public ObservableCollection<GameViewModel> Games { get; } = [];

    [ObservableProperty]
    private GameViewModel? _selectedGame;

    [ObservableProperty]
    private bool _isLauncherUpdateAvailable;

    [ObservableProperty]
    private string? _launcherUpdateVersion;

    [ObservableProperty]
    private string? _launcherUpdateMessage;

    /// <summary>
    /// The running assembly's version, or 0.0 when it has none. IsNewer compares feed versions
    /// against it.
    /// </summary>
    public static Version LauncherVersion => typeof(MainWindowViewModel).Assembly.GetName().Version ?? new Version(0, 0);

    public string LauncherVersionText => $"启动器 {LauncherVersion.ToString(3)}";

    public async Task InitializeAsync()
    {
        foreach (var game in GameCatalog.Games)
        {
            // Each page gets the updater service built for its game id from the same catalogue,
            // plus the shared settings and verifier.
            Games.Add(new GameViewModel(game, context.Games[game.Id], context.Settings, context.Verifier,
                context.Loggers.CreateLogger<GameViewModel>()));
        }
        SelectedGame = Games.FirstOrDefault();

        // Pages load one after another, each recovering and refreshing before the next, and the
        // launcher's own check runs last.
        foreach (var game in Games)
            await game.LoadAsync();

        await CheckLauncherUpdateAsync();
    }

    [RelayCommand]
    private void OpenLogs()
    {
        try
        {
            ShellOpener.Open(context.LogsDirectory);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open {Folder}", context.LogsDirectory);
        }
    }

    /// <summary>Downloads a newer launcher release, if the feed has one, and shows the card.</summary>
    private async Task CheckLauncherUpdateAsync()
    {
        try
        {
            // Recovery comes before the check, as it does for each game page.
            await context.Launcher.RecoverAsync(CancellationToken.None);
            var release = await context.Launcher.CheckAsync(CancellationToken.None);
            // A feed release no newer than the running assembly is ignored. For example, feed
            // 1.2.0-beta while running 1.2.0 counts as not newer.
            if (release is null || !IsNewer(release.Version, LauncherVersion))
            {
                _logger.LogInformation("No newer launcher release than {Version} (feed has {Remote})",
                    LauncherVersion, release?.Version ?? "the installed one");
                return;
            }

            // Downloaded now, without progress reporting, so the restart only has to install.
            await context.Launcher.DownloadAsync(release, null, CancellationToken.None);
            _launcherRelease = release;
            LauncherUpdateVersion = release.Version;
            LauncherUpdateMessage = "新版本已下载，重启启动器即可完成更新。";
            IsLauncherUpdateAvailable = true;
        }
        catch (Exception ex)
        {
            // A failure only logs a warning, and the card stays hidden.
            _logger.LogWarning(ex, "Launcher update check failed: {Message}", ex.Message);
        }
    }

    [RelayCommand]
    private async Task RestartToUpdateAsync()
    {
        // Does nothing unless a downloaded release was recorded by the check.
        if (_launcherRelease is not { } release) return;
        try
        {
            await context.Launcher.InstallAsync(release, CancellationToken.None);
            // Reads back the active install to find the new version directory and entrypoint to
            // start.
            var installed = await context.Launcher.GetInstalledAsync(CancellationToken.None)
                ?? throw new InvalidOperationException("The launcher release did not become active.");

            // The lock goes first, so the new launcher can take the install root.
            context.InstanceLock?.Dispose();
            // The new launcher starts from its own version directory, and this one then shuts its
            // desktop lifetime down.
            using var _ = Process.Start(new ProcessStartInfo(Path.Combine(installed.VersionDirectory, installed.Entrypoint))
            {
                WorkingDirectory = installed.VersionDirectory,
                UseShellExecute = false,
            });
            _logger.LogInformation("Restarting into launcher {Version}", installed.Version);
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Launcher update failed");
            // The card stays up and shows the failure message in place of the restart prompt.
            LauncherUpdateMessage = ex.Message;
        }
    }

    /// <summary>Compares the numeric part; a pre-release (<c>1.1.0-beta</c>) is no newer than its release.</summary>
    private static bool IsNewer(string candidate, Version current) =>
        Version.TryParse(candidate.Split('-', 2)[0], out var version) && Normal(version) > Normal(current);

    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
