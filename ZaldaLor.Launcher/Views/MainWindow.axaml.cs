/*
 * Loads the window's markup and, on macOS only, extends content under a 44-pixel title bar.
 */
using Avalonia.Controls;

namespace ZaldaLor.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        if (OperatingSystem.IsMacOS())
        {
            // Extend the client area under the titlebar so its background spans the
            // whole content (sidebar + toolbar); a spacer below reserves room for
            // the traffic lights.
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = 44;
            // Kept equal to the title bar height hint, replacing the markup's 16-pixel default
            // spacer.
            TitleBarSpacer.Height = ExtendClientAreaTitleBarHeightHint;
        }
    }
}
