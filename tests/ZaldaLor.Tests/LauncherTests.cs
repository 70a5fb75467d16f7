/*
 * Drives the launcher's view models against a TestFeed on loopback, one fresh feed and install
 * root per test, and asserts on the Chinese UI texts: 未安装 (not installed), 安装 (install), 开始游戏
 * (start game), 继续下载 (continue download), 更新 (update). StartAsync sets the process environment,
 * creates a LauncherContext and initializes the main view model. InstalledAsync publishes a
 * release first and runs the primary action once to install it. Every context created is kept in
 * _contexts, so Dispose can release it and its lock before the feed's temp folder is deleted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ZaldaLor.Launcher.Services;
using ZaldaLor.Launcher.ViewModels;
using ZaldaLor.Launcher.Views;
using ZaldaLor.Updater;

[assembly: AvaloniaTestApplication(typeof(ZaldaLor.Tests.LauncherTests))]

namespace ZaldaLor.Tests;

/// <summary>The launcher's jobs through its view models, joined as App.cs joins them, on a loopback feed.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// A new feed per test instance gives each test its own temp root, port and dev key.
    /// </summary>
    private readonly TestFeed _feed = new();
    /// <summary>
    /// Holds every context a test creates so Dispose releases all of them, including ones a test
    /// disposed itself.
    /// </summary>
    private readonly List<LauncherContext> _contexts = [];

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Launcher.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// PublishAsync writes each key as a forward-slash relative path under the release and marks it
    /// executable. game.sh is copied from the test output folder and serves as the default
    /// entrypoint.
    /// </summary>
    private static readonly Dictionary<string, string> Game = new()
    {
        ["game.sh"] = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "zaldalor.sh")),
        ["data/assets.txt"] = new string('z', 200_000),
    };

    private async Task<MainWindowViewModel> StartAsync()
    {
        // Environment variables are process-wide, so each start overwrites whatever an earlier
        // start or test left behind.
        Environment.SetEnvironmentVariable(LauncherContext.InstallRootVariable, _feed.InstallRoot);
        Environment.SetEnvironmentVariable(LauncherContext.FeedUrlVariable, _feed.Uri.ToString());
        Environment.SetEnvironmentVariable("ZALDALOR_DEV_PUBLIC_KEY", _feed.PublicKey);
        var context = LauncherContext.Create();
        _contexts.Add(context);
        var main = new MainWindowViewModel(context);
        await main.InitializeAsync();
        return main;
    }

    private async Task<GameViewModel> InstalledAsync(string version = "1.0.0")
    {
        await _feed.PublishAsync("zaldalor", "stable", version, Game);
        var game = (await StartAsync()).SelectedGame!;
        // With no install, the primary action is the install action, as the first test asserts.
        await game.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(version, game.InstalledVersionText);
        return game;
    }

    [AvaloniaFact]
    public async Task Start_shows_the_game_list_its_page_and_the_launcher_version()
    {
        var main = await StartAsync();
        var window = new MainWindow { DataContext = main };
        window.Show();

        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("ZaldaLor", texts);
        Assert.Contains("未安装", texts);
        Assert.Contains($"启动器 {MainWindowViewModel.LauncherVersion.ToString(3)}", texts);
        Assert.Equal("安装", main.SelectedGame!.PrimaryActionText);
    }

    [AvaloniaFact]
    public async Task A_second_launcher_on_the_same_root_gets_no_lock()
    {
        await StartAsync();
        var second = LauncherContext.Create();
        _contexts.Add(second);
        Assert.Null(second.InstanceLock);
    }

    [AvaloniaFact]
    public async Task Install_downloads_verifies_and_activates_the_channel_release()
    {
        var game = await InstalledAsync();
        Assert.Equal("开始游戏", game.PrimaryActionText);
        Assert.False(game.HasError);
        Assert.True(File.Exists(Path.Combine(game.InstallPath!, "data", "assets.txt")));
    }

    [AvaloniaFact]
    public async Task A_cancelled_download_continues_after_a_restart()
    {
        await _feed.PublishAsync("zaldalor", "stable", "1.0.0", Game);
        // TestFeed delays only non-JSON paths, so the check and the manifest return at once while
        // each release file waits 400 ms, leaving time to catch the download stage.
        _feed.FileDelay = TimeSpan.FromMilliseconds(400);
        var game = (await StartAsync()).SelectedGame!;
        var install = game.PrimaryActionCommand.ExecuteAsync(null);
        // Polls every 20 ms until the game can be cancelled and its status begins with 正在下载
        // (downloading), so the cancel lands mid-download.
        while (!game.CanCancel || game.StatusMessage?.StartsWith("正在下载") != true)
            await Task.Delay(20);
        game.CancelCommand.Execute(null);
        await install;
        Assert.Equal("继续下载", game.PrimaryActionText);

        // Disposing the first context stands for the launcher exiting, so the restarted one starts
        // from the install root's state on disk alone.
        _contexts[0].Dispose();
        _feed.FileDelay = TimeSpan.Zero;
        var restarted = (await StartAsync()).SelectedGame!;
        Assert.Equal("继续下载", restarted.PrimaryActionText);
        await restarted.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal("1.0.0", restarted.InstalledVersionText);
    }

    [AvaloniaFact]
    public async Task Check_shows_the_latest_version_and_the_update_then_restore_goes_back()
    {
        var game = await InstalledAsync();
        await _feed.PublishAsync("zaldalor", "stable", "1.0.1", Game);

        await game.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("1.0.1", game.LatestVersion);
        Assert.Equal("更新", game.PrimaryActionText);

        await game.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(("1.0.1", "1.0.0"), (game.InstalledVersionText, game.PreviousVersion));

        await game.RestorePreviousCommand.ExecuteAsync(null);
        Assert.Equal("1.0.0", game.InstalledVersionText);
        Assert.False(game.HasPreviousVersion);
    }

    [AvaloniaFact]
    public async Task A_failed_check_ends_in_an_error_status()
    {
        // Nothing was published, so TestFeed answers the channel pointer with 404 and the check
        // has to fail.
        var game = (await StartAsync()).SelectedGame!;
        await game.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.True(game.HasError);
        Assert.False(game.IsBusy);
    }

    [AvaloniaFact]
    public async Task Changing_the_channel_is_remembered_and_checked()
    {
        // Both channels are signed by the same dev key, which the publisher keeps beside the feed
        // folder and reuses.
        await _feed.PublishAsync("zaldalor", "beta", "1.1.0-beta", Game);
        await _feed.PublishAsync("zaldalor", "stable", "1.0.0", Game);
        var game = (await StartAsync()).SelectedGame!;

        game.SelectedChannel = game.Channels.Single(c => c.DisplayName == "测试版");
        // Only ExecutionTask is awaited here, so choosing the channel must already have started
        // the check command.
        await game.CheckForUpdatesCommand.ExecutionTask!;

        Assert.Equal("1.1.0-beta", game.LatestVersion);
        // Reading the settings back from the install root shows the choice was saved to disk, not
        // only held by the view model.
        Assert.Equal("beta", LauncherSettings.Load(_feed.InstallRoot).GetChannel("zaldalor", "stable"));
    }

    [AvaloniaFact]
    public async Task Play_waits_for_the_health_marker_and_a_crash_is_an_error()
    {
        Environment.SetEnvironmentVariable("ZALDALOR_SAMPLE_SECONDS", "1");
        var game = await InstalledAsync();

        await game.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal("游戏已启动。", game.StatusMessage);
        // Waits 1.5 s, longer than the 1 second set above, before the second play.
        await Task.Delay(1500);

        Environment.SetEnvironmentVariable("ZALDALOR_SAMPLE_CRASH", "1");
        try
        {
            await game.PrimaryActionCommand.ExecuteAsync(null);
        }
        finally
        {
            // Cleared in finally so the crash flag cannot reach later tests even if the command
            // throws.
            Environment.SetEnvironmentVariable("ZALDALOR_SAMPLE_CRASH", null);
        }
        Assert.True(game.HasError);
    }

    [AvaloniaFact]
    public async Task Install_location_and_logs_open_in_the_system_file_manager()
    {
        var game = await InstalledAsync();
        var opened = Path.Combine(_feed.Root, "opened.txt");
        var bin = Directory.CreateDirectory(Path.Combine(_feed.Root, "bin")).FullName;
        // A fake xdg-open that appends its first argument to opened.txt. Mode 0b111_101_101 is
        // 0755, and its folder goes first on PATH.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            game.InstallPathActionCommand.Execute(null);
            new MainWindowViewModel(_contexts[0]).OpenLogsCommand.Execute(null);
            // Polls up to 100 × 20 ms = 2 s until both opens have written their lines.
            for (var i = 0; i < 100 && (!File.Exists(opened) || File.ReadLines(opened).Count() < 2); i++) await Task.Delay(20);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        var logs = Path.Combine(_feed.InstallRoot, "logs");
        // Both lists are sorted because the two opens may finish in either order.
        Assert.Equal(new[] { game.InstallPath!, logs }.Order(), File.ReadAllLines(opened).Order());
        Assert.NotEmpty(Directory.GetFiles(logs, "*.log"));
    }

    [AvaloniaFact]
    public async Task A_newer_launcher_release_shows_the_card_and_restarts_into_it()
    {
        var started = Path.Combine(_feed.Root, "new-launcher-started");
        // The launcher release's entrypoint only touches a marker file, so the marker shows the
        // restart ran it.
        await _feed.PublishAsync("launcher", "stable", "9.0.0",
            new() { ["launcher.sh"] = $"#!/bin/sh\ntouch '{started}'\n" }, "launcher.sh");

        var main = await StartAsync();
        Assert.True(main.IsLauncherUpdateAvailable);
        Assert.Equal("9.0.0", main.LauncherUpdateVersion);

        await main.RestartToUpdateCommand.ExecuteAsync(null);
        for (var i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(20);
        Assert.True(File.Exists(started));
        // The script takes no lock, so this succeeds only if the running context gave up its lock
        // while restarting.
        using var lockOfTheNewLauncher = InstanceLock.TryAcquire(_feed.InstallRoot);
        Assert.NotNull(lockOfTheNewLauncher);
    }

    public void Dispose()
    {
        foreach (var context in _contexts) context.Dispose();
        _feed.Dispose();
    }
}
