/*
 * Creates one LauncherContext at desktop startup; without an instance lock it is disposed at once
 * and a notice window replaces the main one, otherwise the main view model owns it until shutdown
 * disposes it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZaldaLor.Launcher.Services;
using ZaldaLor.Launcher.ViewModels;
using ZaldaLor.Launcher.Views;

namespace ZaldaLor.Launcher;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var context = LauncherContext.Create();
            if (context.InstanceLock is null)
            {
                // Disposed here because no shutdown handler is attached on this path.
                context.Dispose();
                desktop.MainWindow = new AlreadyRunningWindow();
                base.OnFrameworkInitializationCompleted();
                return;
            }

            var viewModel = new MainWindowViewModel(context);
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel,
            };
            desktop.ShutdownRequested += (_, _) => context.Dispose();
            // Not awaited, so the window can appear while loading continues.
            _ = viewModel.InitializeAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
