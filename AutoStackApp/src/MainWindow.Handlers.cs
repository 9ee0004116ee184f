/*
 * Wires the main window's UI events to the rest of the partial class. Button, slider, combo and
 * toggle handlers mostly forward to methods such as RunStack, Render or SaveTiff, and some first
 * check shared fields. Those fields include cts and analysisCts (cancellation sources for a
 * stacking run and a background analysis), result, videoPath and analysis. A non-null cts also
 * blocks re-analysis when the captured range changes. Closing the window cancels both sources and
 * then disposes the movie.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AutoStack.Processing;
using OpenCvSharp;
using System.Text.Json;
using Window = Avalonia.Controls.Window;

namespace AutoStack.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Italian titles for twelve view kinds, covering previews, stack variants, a comparison and
    /// per-channel views.
    /// </summary>
    static readonly Dictionary<ViewKind, string> ViewNames = new()
    {
        [ViewKind.Preview] = "Filmato originale (fotogrammi)",
        [ViewKind.Quality] = "Qualità dei fotogrammi (grafico)",
        [ViewKind.DewarpSharp] = "Stack dewarp + sharpening",
        [ViewKind.Dewarp] = "Stack dewarp (lineare)",
        [ViewKind.ClassicSharp] = "Stack classico + sharpening",
        [ViewKind.BestSharp] = "Stack dei migliori + sharpening",
        [ViewKind.BestFrame] = "Miglior fotogramma",
        [ViewKind.Compare] = "Confronto: classico | dewarp",
        [ViewKind.ChannelL] = "Canale L (stack allineato)",
        [ViewKind.ChannelR] = "Canale R (stack allineato)",
        [ViewKind.ChannelG] = "Canale G (stack allineato)",
        [ViewKind.ChannelB] = "Canale B (stack allineato)",
    };

    /// <summary>
    /// The methods are async void because event handlers must return void; awaiting keeps the
    /// picker or stacking work off the handler's synchronous path.
    /// </summary>
    async void OnOpenClick(object? s, RoutedEventArgs e) => await PickVideo();
    async void OnRunClick(object? s, RoutedEventArgs e) => await RunStack();
    /// <summary>
    /// Only signals cancellation; the null-conditional makes the click do nothing when no source
    /// exists.
    /// </summary>
    void OnCancelClick(object? s, RoutedEventArgs e) => cts?.Cancel();
    void OnResetSharpenClick(object? s, RoutedEventArgs e) => ResetSharpen();
    async void OnSaveTiffClick(object? s, RoutedEventArgs e) => await SaveTiff();
    async void OnSavePngClick(object? s, RoutedEventArgs e) => await SavePng();
    void OnSaveParamsClick(object? s, RoutedEventArgs e) => SaveParams();
    async void OnLoadParamsClick(object? s, RoutedEventArgs e) => await PickParams();
    void OnViewSelectionChanged(object? s, SelectionChangedEventArgs e)
    {
        // An index of -1 means no selection, so there is no view to show.
        if (ViewCombo.SelectedIndex < 0) return;
        UpdateFrameBar();
        Render();
    }
    void OnFrameSliderValueChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        // This handler receives every property change of the slider, so only Value changes request
        // a frame. The cast truncates, so 12.7 requests frame 12.
        if (e.Property == RangeBase.ValueProperty) RequestFrame((int)FrameSlider.Value);
    }
    /// <summary>
    /// The full-frame and RGB-alignment options affect only the preview, so other views are not
    /// re-rendered.
    /// </summary>
    void OnFullFrameToggled(object? s, RoutedEventArgs e) { if (CurrentView == ViewKind.Preview) Render(); }
    void OnAlignRgbToggled(object? s, RoutedEventArgs e) { if (CurrentView == ViewKind.Preview) Render(); }
    /// <summary>
    /// There is nothing to re-render before a stack result exists.
    /// </summary>
    void OnRenderToggled(object? s, RoutedEventArgs e) { if (result != null) Render(); }
    void OnFitClick(object? s, RoutedEventArgs e) => Fit();
    void OnOneClick(object? s, RoutedEventArgs e) => ZoomSlider.Value = 1.0;
    void OnZoomValueChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == RangeBase.ValueProperty) ApplyZoom();
    }
    /// <summary>
    /// When checked, interpolation is turned off so pixels show unsmoothed; unchecked or
    /// indeterminate restores high-quality filtering.
    /// </summary>
    void OnPixelCheckToggled(object? s, RoutedEventArgs e)
        => RenderOptions.SetBitmapInterpolationMode(View, PixelCheck.IsChecked == true
            ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality);
    void OnLabelSliderValueChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == RangeBase.ValueProperty) UpdateLabels();
    }
    // changing the captured range invalidates the analysis and the suggestion: analyse again in the background
    void OnSourceSelectionChanged(object? s, SelectionChangedEventArgs e)
    {
        // Skipped when no video is loaded, during a stacking run, or while a video is still being
        // opened.
        if (videoPath == null || cts != null || openingVideo) return;
        // Cancels any analysis still running for the old range before its results are discarded.
        analysisCts?.Cancel();
        analysis = null;
        rangeRank = null;
        SuggestText.Text = Localizer.T("Analisi della qualità in corso…");
        UseSuggestButton.IsEnabled = false;
        AnalyzeVideo(videoPath);
        if (CurrentView == ViewKind.Preview) Render();
    }
    void OnUseSuggestClick(object? s, RoutedEventArgs e)
    {
        // suggestedKeep is scaled by 100 and rounded. For example, 0.237 becomes 24, while 0.004
        // rounds to 0 and is then raised to the minimum of 1.
        if (suggestedKeep > 0) KeepSlider.Value = Math.Max(1, Math.Round(suggestedKeep * 100));
    }
    // sharpening affects every non-baseline view: re-render only when one is shown
    void OnSharpenedViewToggled(object? s, RoutedEventArgs e)
    {
        if (result != null && IsSharpenedView(CurrentView)) Render();
    }
    void OnSharpenedViewChanged(object? s, RoutedEventArgs e)
    {
        if (result != null && IsSharpenedView(CurrentView)) Render();
    }

    // ------------------------------------------------------------- Drag and drop + closing

    async void OnFilesDropped(object? sender, DragEventArgs e)
    {
        // Files that have no local path are filtered out. If every file is non-local, an empty
        // list still reaches OpenFiles.
        var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p != null).Cast<string>().ToList();
        if (paths != null) await OpenFiles(paths);
    }

    void OnWindowClosing(object? s, WindowClosingEventArgs e)
    {
        // Both cancellations are signalled before the movie is disposed.
        cts?.Cancel();
        analysisCts?.Cancel();
        movie?.Dispose();
    }

    // ------------------------------------------------------------- Language

    void OnLanguageSelectionChanged(object? s, SelectionChangedEventArgs e)
        => SwitchLanguage(LangCombo.SelectedIndex == 1);  // 0 = Italiano, 1 = English

    /// <summary>
    /// Converts m to float and appends its 0.5th and 99.99th percentiles over all values to the
    /// lows and highs lists; the float copy is disposed on return.
    /// </summary>
    internal static void AddPercentiles(Mat m, ref IntensityBounds a)
    {
        using var f = MatUtil.ToFloat(m);
        a.lows.Add(MatUtil.PercentileAll(f, 0.5));
        a.highs.Add(MatUtil.PercentileAll(f, 99.99));
    }

}
