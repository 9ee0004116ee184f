/*
 * Starts the Avalonia desktop app once localization is initialized, switching Win32 to software
 * rendering when needed, and defines the markup extension views use to turn keys into localized
 * text via Localizer.T.
 */
using Avalonia;
using Avalonia.Markup.Xaml;

namespace AutoStack.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any view is built, because views resolve their text through Localizer.T
        // while they load.
        Localizer.Init();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Rendering software su Windows precedenti a 8, oppure se AUTOSTACK_SOFTWARE=1.
    public static AppBuilder BuildAvaloniaApp()
    {
        var b = AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
        var os = Environment.OSVersion;
        if ((os.Platform == PlatformID.Win32NT && os.Version < new Version(6, 2)) ||
            Environment.GetEnvironmentVariable("AUTOSTACK_SOFTWARE") == "1")
            b = b.With(new Win32PlatformOptions { RenderingMode = [Win32RenderingMode.Software] });
        return b;
    }
}

/// Testo localizzato nelle view: {local:T Chiave}.
public sealed class TExtension : MarkupExtension
{
    public TExtension() { }
    public TExtension(string text) => Text = text;
    public string? Text { get; set; }
    /// <summary>
    /// The key in {local:T Key} reaches Text through the string constructor, and each evaluation
    /// returns Localizer.T's result for it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Localizer.T(Text!);
}
