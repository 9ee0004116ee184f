using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AutoStack.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoStack.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<AutoStack.App.App>()
        .UseSkia()
        .WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>The language choice goes to a settings folder of the tests' own, never the user's.</summary>
    [ModuleInitializer]
    internal static void IsolateSettings() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Synthetic.TempDir());
}
