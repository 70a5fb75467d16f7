/*
 * Shown instead of the main window when another launcher holds the install root.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ZaldaLor.Launcher.Views;

public partial class AlreadyRunningWindow : Window
{
    public AlreadyRunningWindow()
    {
        InitializeComponent();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
