/*
 * One game's page: its installed, latest and previous versions, the channel, and the primary action that installs,
 * updates, continues a pending download or plays, all through the game's updater service.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZaldaLor.Launcher.Services;
using ZaldaLor.Updater;
using ZaldaLor.Updater.Models;
using ZaldaLor.Updater.Verification;

namespace ZaldaLor.Launcher.ViewModels;

public partial class GameViewModel : ObservableObject
{
    /// <summary>
    /// How long PlayAsync lets the health check wait for a started game, and the whole seconds
    /// quoted in the timeout message.
    /// </summary>
    private static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(60);

    private readonly GameDefinition _game;
    private readonly IGameUpdateService _service;
    private readonly LauncherSettings _settings;
    private readonly IPackageVerifier _verifier;
    private readonly ILogger _logger;
    /// <summary>
    /// Non-null only while InstallReleaseAsync runs; Cancel and CanCancel depend on it.
    /// </summary>
    private CancellationTokenSource? _download;
    /// <summary>
    /// The newer release the last check found, or null; cleared after an install and on a channel
    /// change.
    /// </summary>
    private GameRelease? _release;

    public GameViewModel(GameDefinition game, IGameUpdateService service, LauncherSettings settings,
        IPackageVerifier verifier, ILogger logger)
    {
        _game = game;
        _service = service;
        _settings = settings;
        _verifier = verifier;
        _logger = logger;
        Channels = new ObservableCollection<ChannelOption>(game.Channels);
        // Falls back to the first channel when the catalogue does not list the service's channel.
        // Assigning the field rather than the property keeps OnSelectedChannelChanged from firing
        // during construction.
        _selectedChannel = game.Channels.FirstOrDefault(c => c.Id == service.Channel) ?? game.Channels[0];
        IconBrush = new SolidColorBrush(Color.Parse(game.Color));
    }

    public string Name => _game.Name;
    public string Description => _game.Description;
    public string Initial => _game.Name[..1];
    public IBrush IconBrush { get; }
    public IImage? Icon => null;
    public bool HasIcon => Icon is not null;
    public ObservableCollection<ChannelOption> Channels { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle), nameof(InstalledVersionText), nameof(IsInstalled), nameof(PrimaryActionText))]
    private InstalledGame? _installed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryActionText))]
    private string? _latestVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreviousVersion))]
    private string? _previousVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryActionText))]
    private PendingOperation? _pending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStatusMessage))]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// One flag gates everything: both IsIdle commands re-query, and the status line hides while
    /// the busy card shows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStatusMessage), nameof(CanCheckForUpdates), nameof(CanChangeChannel), nameof(CanCancel))]
    [NotifyCanExecuteChangedFor(nameof(PrimaryActionCommand), nameof(RestorePreviousCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _isProgressIndeterminate;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    private ChannelOption _selectedChannel;

    public string Subtitle => Installed is null ? "未安装" : $"版本 {Installed.Version}";
    public string InstalledVersionText => Installed?.Version ?? "未安装";
    public bool IsInstalled => Installed is not null;
    public bool HasPreviousVersion => PreviousVersion is not null;
    public string? InstallPath => Installed?.VersionDirectory;
    public string InstallPathActionText => "在文件管理器中显示";
    public bool ShowStatusMessage => !IsBusy && !string.IsNullOrEmpty(StatusMessage);
    public bool CanCheckForUpdates => !IsBusy;
    public bool CanChangeChannel => !IsBusy;
    /// <summary>
    /// _download is not observable, so InstallReleaseAsync raises this by hand when it sets and
    /// clears the field.
    /// </summary>
    public bool CanCancel => IsBusy && _download is not null;
    private bool IsIdle => !IsBusy;

    /// <summary>
    /// Same decision as PrimaryActionAsync, in the same order. A pending download wins, then a
    /// missing install, then a known latest that differs from the installed one. For example,
    /// installed 1.2.0 with latest 1.3.0 reads 更新, and with latest null reads 开始游戏.
    /// </summary>
    public string PrimaryActionText =>
        Pending is not null ? "继续下载"
        : Installed is null ? "安装"
        : LatestVersion is not null && LatestVersion != Installed.Version ? "更新"
        : "开始游戏";

    /// <summary>Settles an interrupted operation, then shows what is on disk.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // A recovery failure is shown but does not stop the refresh, so the page still
            // reflects the disk.
            await _service.RecoverAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        await RefreshAsync();
        // Checked after the refresh, so it reports the pending state recovery left behind.
        if (Pending is not null)
            Show($"{Pending.Version} 的下载尚未完成，可以继续。");
    }

    /// <summary>
    /// Plays only when nothing is pending, a version is installed and no different latest is known.
    /// Every other case installs, and that path checks the feed again itself.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task PrimaryActionAsync() =>
        Pending is null && Installed is not null && (LatestVersion is null || LatestVersion == Installed.Version)
            ? PlayAsync()
            : InstallReleaseAsync();

    /// <summary>
    /// The resulting OperationCanceledException is turned by RunAsync into the paused status rather
    /// than an error.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _download?.Cancel();

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        await RunAsync("正在检查更新…", async () =>
        {
            await CheckAsync();
            // After CheckAsync, _release is null when nothing newer exists; DownloadBytes is what
            // remains to fetch.
            Show(_release is null ? "已是最新版本。" : $"有新版本 {_release.Version}，需下载 {Megabytes(_release.DownloadBytes)}。");
        });
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task RestorePreviousAsync()
    {
        await RunAsync("正在恢复上一版本…", async () =>
        {
            // The refresh afterwards makes Installed show the restored version in the message.
            await _service.RollbackAsync(CancellationToken.None);
            await RefreshAsync();
            Show($"已恢复到 {Installed?.Version}。");
        });
    }

    [RelayCommand]
    private void InstallPathAction()
    {
        try
        {
            // Falls back to the game root when nothing is installed.
            ShellOpener.Open(InstallPath ?? _service.Layout.GameRoot);
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    /// <summary>
    /// Persists the choice, points the service at the new channel and drops the old channel's
    /// release and latest version before checking again. The check command is started without being
    /// awaited.
    /// </summary>
    partial void OnSelectedChannelChanged(ChannelOption value)
    {
        _settings.SetChannel(_game.Id, value.Id);
        _service.Channel = value.Id;
        _release = null;
        LatestVersion = null;
        CheckForUpdatesCommand.Execute(null);
    }

    private async Task CheckAsync()
    {
        _release = await _service.CheckAsync(CancellationToken.None);
        // With no newer release, LatestVersion falls back to the installed version, so the primary
        // action reads as play rather than update.
        LatestVersion = _release?.Version ?? Installed?.Version;
    }

    private async Task InstallReleaseAsync()
    {
        // Assigns the field and a local at once. The local is disposed when the method returns,
        // and the field is cleared only after RunAsync completes.
        using var download = _download = new CancellationTokenSource();
        OnPropertyChanged(nameof(CanCancel));
        await RunAsync("正在检查更新…", async () =>
        {
            await CheckAsync();
            if (_release is not { } release)
            {
                Show("已是最新版本。");
                return;
            }

            // Bytes already on disk from an earlier attempt, so the text can say the download
            // continues instead of quoting the full size.
            var resumed = await _service.GetResumableBytesAsync(release, download.Token);
            StatusMessage = $"正在下载 {release.Version}";
            ProgressText = resumed > 0 ? $"继续下载，已有 {Megabytes(resumed)}" : $"共 {Megabytes(release.DownloadBytes)}";
            IsProgressIndeterminate = false;
            // Only this step and the resumable-bytes query take the cancel token.
            await _service.DownloadAsync(release, new Progress<DownloadProgress>(OnProgress), download.Token);

            StatusMessage = $"正在安装 {release.Version}";
            IsProgressIndeterminate = true;
            // Runs without the cancel token, so once the download has finished, cancelling no
            // longer interrupts anything.
            await _service.InstallAsync(release, CancellationToken.None);
            _release = null;
            await RefreshAsync();
            Show($"已安装 {release.Version}。");
        });
        _download = null;
        OnPropertyChanged(nameof(CanCancel));
    }

    private async Task PlayAsync()
    {
        await RunAsync("正在启动游戏…", async () =>
        {
            // Re-reads the active install from disk instead of trusting the Installed property.
            var game = await _service.GetInstalledAsync(CancellationToken.None)
                ?? throw new UpdateException(UpdateErrorCode.NotInstalled, "游戏尚未安装。");
            // Refuses to start a second copy when this version's entrypoint is already running.
            if (await _verifier.IsGameRunningAsync(game.VersionDirectory, game.Entrypoint, CancellationToken.None))
                throw new UpdateException(UpdateErrorCode.GameRunning, "游戏已在运行。");

            // The ticket supplies environment variables for the child process and the state that
            // WaitAsync later checks.
            var ticket = _service.Health.Prepare(game);
            var start = new ProcessStartInfo(Path.Combine(game.VersionDirectory, game.Entrypoint))
            {
                WorkingDirectory = game.VersionDirectory,
                UseShellExecute = false,
            };
            foreach (var (name, value) in ticket.Environment)
                start.Environment[name] = value;
            // The handle is disposed at once and the game keeps running. The outcome comes from
            // the ticket and the running-check callback, not from this handle.
            using var process = Process.Start(start);

            // Whether the game is expected to write the health marker comes from its catalogue
            // definition. The running check is handed over as a callback that receives its own
            // token.
            var outcome = await _service.Health.WaitAsync(ticket, _game.SupportsHealth,
                ct => _verifier.IsGameRunningAsync(game.VersionDirectory, game.Entrypoint, ct), LaunchTimeout, CancellationToken.None);
            // The outcome is stored with the launched version before any status is shown.
            await _service.RecordLaunchAsync(game.Version, outcome, CancellationToken.None);
            _logger.LogInformation("{Game} {Version} launched: {Outcome}", _game.Id, game.Version, outcome);
            switch (outcome)
            {
                case LaunchOutcome.Healthy:
                    Show("游戏已启动。");
                    break;
                case LaunchOutcome.Crashed:
                    Show($"游戏 {game.Version} 启动后意外退出。", error: true);
                    break;
                // Covers TimedOut.
                default:
                    Show($"游戏 {game.Version} 没有在 {LaunchTimeout.TotalSeconds:0} 秒内报告启动成功。", error: true);
                    break;
            }
        });
    }

    /// <summary>Runs one step with the busy card shown; failures end as an error status.</summary>
    private async Task RunAsync(string status, Func<Task> step)
    {
        // Clears any earlier error and progress, so each step starts from an indeterminate bar
        // under its own status text.
        IsBusy = true;
        HasError = false;
        StatusMessage = status;
        IsProgressIndeterminate = true;
        ProgressText = null;
        try
        {
            await step();
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends as a plain status with HasError false, not through Fail.
            Show("下载已暂停，可以稍后继续。");
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            // Cleared before the refresh, so ShowStatusMessage can reveal the final status. The
            // refresh then aligns versions and pending state with the disk, whether the step
            // succeeded or failed.
            IsBusy = false;
            await RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            Installed = await _service.GetInstalledAsync(CancellationToken.None);
            var state = await _service.GetStateAsync(CancellationToken.None);
            // A restore is offered only when the anchor differs from the active version. For
            // example, active 1.3.0 with anchor 1.3.0 hides the button.
            PreviousVersion = state.PreviousGoodVersion != state.ActiveVersion ? state.PreviousGoodVersion : null;
            Pending = await _service.GetPendingAsync(CancellationToken.None);
            // InstallPath is computed from Installed but not in its notify list, so it is raised
            // here.
            OnPropertyChanged(nameof(InstallPath));
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    private void OnProgress(DownloadProgress progress)
    {
        // Gives a percentage from 0 to 100; for example, 50 MB done of 200 MB gives 25. A zero
        // total counts as complete instead of dividing by zero.
        Progress = progress.BytesTotal > 0 ? 100.0 * progress.BytesDone / progress.BytesTotal : 100;
        ProgressText = $"{Megabytes(progress.BytesDone)} / {Megabytes(progress.BytesTotal)}"
            + (progress.Stage == DownloadStage.ReusingLocalFiles ? "（复用本地文件）" : "");
    }

    private void Show(string message, bool error = false)
    {
        StatusMessage = message;
        HasError = error;
    }

    private void Fail(Exception ex)
    {
        _logger.LogError(ex, "{Game}: {Message}", _game.Id, ex.Message);
        // The exception's message goes straight to the page as an error; the full exception only
        // goes to the log.
        Show(ex.Message, error: true);
    }

    /// <summary>
    /// Binary megabytes with one decimal, so 1,572,864 bytes shows as 1.5 MB.
    /// </summary>
    private static string Megabytes(long bytes) => $"{bytes / (1024.0 * 1024.0):0.0} MB";
}
