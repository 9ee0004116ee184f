/*
 * Loads the app's XAML and, only under a classic desktop lifetime, opens a MainWindow built from
 * the command-line arguments.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace AutoStack.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Null Args becomes an empty array, so MainWindow never receives null.
            desktop.MainWindow =
                new MainWindow(desktop.Args ?? System.Array.Empty<string>());
        }
        base.OnFrameworkInitializationCompleted();
    }
}
