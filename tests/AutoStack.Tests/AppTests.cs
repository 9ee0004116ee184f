/*
 * Headless Avalonia UI tests that open MainWindow on synthetic SER recordings, drive its controls
 * by name (sliders, combo boxes, buttons, check boxes, drag and drop, the mouse wheel) and check
 * the texts, views and files that result. The window does its analysis and stacking as jobs that
 * come back through the UI dispatcher, so after each action the tests pump it through WaitFor
 * until a label or image reaches the expected state. Most expected texts are the Italian ones,
 * which Localizer.T returns while Localizer.English is false. Every test ends with Close, which
 * waits until the analysis and any run are over so that no job is left for the next test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AutoStack.App;

namespace AutoStack.Tests;

public class AppTests
{
    /// <summary>Runs the UI's jobs until the condition holds; bounded so a broken job fails instead of hanging.</summary>
    static void WaitFor(Func<bool> condition)
    {
        // 60,000 rounds with a 5 ms sleep each bound the wait to about five minutes plus the jobs'
        // own time; the loop returns as soon as the condition holds after a round of jobs.
        for (int i = 0; i < 60_000; i++)
        {
            // RunJobs runs the work queued on the dispatcher on this thread, so results posted
            // back by background work land before the condition is checked.
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            Thread.Sleep(5);
        }
        Assert.Fail("the window never reached the expected state");
    }

    /// <summary>
    /// The null-forgiving lookup means that a wrong control name shows up as a
    /// NullReferenceException at its first use.
    /// </summary>
    static T Get<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;
    /// <summary>
    /// Raises the routed click event on the button directly, rather than simulating pointer input.
    /// </summary>
    static void Click(Window w, string name) => Get<Button>(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    static string Log(Window w) => Get<TextBox>(w, "LogBox").Text ?? "";
    /// <summary>
    /// A view counts as rendered only when the image has a source and the busy panel is hidden.
    /// </summary>
    static bool Rendered(Window w) => Get<Image>(w, "View").Source != null && !Get<StackPanel>(w, "BusyPanel").IsVisible;

    /// <summary>Closes the window once its analysis and any run are over, so no work of it is left to
    /// land in the next test's session.</summary>
    static void Close(Window w)
    {
        // A finished analysis makes SuggestText start with a count such as "20 fotogrammi validi",
        // while the pending "Analisi della qualità in corso" starts with a letter; an enabled
        // RunButton means no run is going on.
        WaitFor(() => char.IsDigit(Get<TextBlock>(w, "SuggestText").Text![0]) && Get<Button>(w, "RunButton").IsEnabled);
        w.Close();
    }

    /// <summary>
    /// Arguments go straight to the MainWindow constructor as on a command line: file paths, plus
    /// "--run" to stack at once.
    /// </summary>
    static MainWindow Open(params string[] args)
    {
        var w = new MainWindow(args);
        w.Show();
        return w;
    }

    [AvaloniaFact]
    public void RunsStackFromStartArgumentsAndShowsEveryView()
    {
        var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 30);
        var w = Open(path, "--run");
        WaitFor(() => Get<TextBlock>(w, "StageText").Text!.StartsWith("Fatto in"));
        // With the window's default settings, 20 of the 30 frames are used.
        Assert.Contains("fotogrammi  20 / 30", Get<TextBlock>(w, "ResultText").Text);
        Assert.Contains("SER 160x120", Get<TextBlock>(w, "SourceText").Text);
        Assert.True(Get<Button>(w, "SaveTiffButton").IsEnabled && Get<Button>(w, "RunButton").IsEnabled);

        var views = Get<ComboBox>(w, "ViewCombo");
        var names = views.ItemsSource!.Cast<string>().ToList();
        // After a run there are eight views; index 4 is the side-by-side comparison used below.
        Assert.Equal(new[] { "Stack dewarp + sharpening", "Stack dewarp (lineare)", "Stack classico + sharpening",
            "Stack dei migliori + sharpening", "Confronto: classico | dewarp", "Miglior fotogramma",
            "Qualità dei fotogrammi (grafico)", "Filmato originale (fotogrammi)" }, names);
        // Each view is selected and awaited in turn, so every render path runs at least once.
        for (int i = 0; i < names.Count; i++)
        {
            views.SelectedIndex = i;
            WaitFor(() => Rendered(w));
        }
        // The comparison shows two panels side by side.
        views.SelectedIndex = 4;
        // Width at least twice the height shows that two panels were joined horizontally.
        WaitFor(() => Rendered(w) && Get<Image>(w, "View").Source!.Size.Width >= 2 * Get<Image>(w, "View").Source!.Size.Height);

        // Live sharpening: a slider re-renders the sharpened view; the defaults button restores it.
        views.SelectedIndex = 0;
        WaitFor(() => Rendered(w));
        var before = Get<Image>(w, "View").Source;
        Get<Slider>(w, "Sharp1").Value = 15;
        // A re-render makes a new bitmap, so comparing references detects it.
        WaitFor(() => Rendered(w) && Get<Image>(w, "View").Source != before);
        Click(w, "ResetSharpButton");
        // The defaults put Sharp1 back to 4 and leave deconvolution off ("spenta").
        Assert.Equal(4, Get<Slider>(w, "Sharp1").Value);
        Assert.Equal("spenta", Get<TextBlock>(w, "DeconvText").Text);

        // Zoom: 1:1, Adatta, Ctrl+wheel.
        var zoom = Get<Slider>(w, "ZoomSlider");
        Click(w, "OneButton");
        Assert.Equal(1, zoom.Value);
        Assert.Equal("100%", Get<TextBlock>(w, "ZoomText").Text);
        // Ctrl+wheel up takes the zoom from 1 to 1.25; the plain wheel on the next line leaves it
        // unchanged.
        w.MouseWheel(new Point(700, 300), new Vector(0, 1), RawInputModifiers.Control);
        Assert.Equal(1.25, zoom.Value, 6);
        w.MouseWheel(new Point(700, 300), new Vector(0, 1));
        Assert.Equal(1.25, zoom.Value, 6);
        Click(w, "FitButton");
        Assert.True(zoom.Value > 2);   // a small stack fits well above 1:1
        Get<CheckBox>(w, "PixelCheck").IsChecked = true;
        // Pixel view turns bitmap interpolation off, so enlarged pixels stay sharp.
        Assert.Equal(Avalonia.Media.Imaging.BitmapInterpolationMode.None, Avalonia.Media.RenderOptions.GetBitmapInterpolationMode(Get<Image>(w, "View")));
        Close(w);
    }

    [AvaloniaFact]
    public void WholeFrameStackFindsAndMarksTheMoon()
    {
        var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 20);
        var w = Open(path);
        WaitFor(() => Get<TextBlock>(w, "SuggestText").Text!.StartsWith("20 fotogrammi validi"));
        Get<CheckBox>(w, "FullFrameCheck").IsChecked = true;
        // Moon marking stays disabled until a whole-frame run has taken place.
        Assert.False(Get<CheckBox>(w, "MoonCheck").IsEnabled);
        Click(w, "RunButton");
        WaitFor(() => Get<TextBlock>(w, "StageText").Text!.StartsWith("Fatto in"));
        Assert.Contains(" visti, 1 allineati", Get<TextBlock>(w, "ResultText").Text);
        Assert.True(Get<CheckBox>(w, "MoonCheck").IsEnabled);
        WaitFor(() => Rendered(w));
        var plain = Get<Image>(w, "View").Source;
        Get<CheckBox>(w, "MoonCheck").IsChecked = true;
        WaitFor(() => Rendered(w) && Get<Image>(w, "View").Source != plain);
        Close(w);
    }

    [AvaloniaFact]
    public void AnalysisSuggestionRangeAndTargetDriveTheSelection()
    {
        var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 30);
        var w = Open(path);
        var suggest = Get<TextBlock>(w, "SuggestText");
        WaitFor(() => suggest.Text!.StartsWith("30 fotogrammi validi"));
        // Before any run only the chart and the original frames can be viewed.
        Assert.Equal(new[] { "Qualità dei fotogrammi (grafico)", "Filmato originale (fotogrammi)" },
            Get<ComboBox>(w, "ViewCombo").ItemsSource!.Cast<string>());
        Get<ComboBox>(w, "ViewCombo").SelectedIndex = 0;
        // 900 is the width of the canvas drawn by QualityChart.Draw, so this waits for the chart
        // itself and not for any earlier image.
        WaitFor(() => Rendered(w) && Get<Image>(w, "View").Source!.Size.Width == 900);

        Assert.True(Get<Button>(w, "UseSuggestButton").IsEnabled);
        Click(w, "UseSuggestButton");
        var keep = Get<Slider>(w, "KeepSlider");
        // The chosen count is (int)(30 × keep / 100); for example, keep 40% gives 12.
        Assert.Contains($"scelto {(int)(30 * keep.Value / 100)}.", suggest.Text);
        Assert.Contains($"Suggerito: {keep.Value:0}%", suggest.Text);

        // Browsing frames, then narrowing the range re-ranks the frames.
        Get<ComboBox>(w, "ViewCombo").SelectedIndex = 1;
        Get<Slider>(w, "FrameSlider").Value = 5;
        // The slider is zero-based and the label one-based: value 5 reads "fotogramma 6 / 30".
        WaitFor(() => Get<TextBlock>(w, "FrameText").Text!.StartsWith("fotogramma 6 / 30   qualità"));
        // A start of 10 leaves frames 10..29, that is 20 valid, and puts frame 5 out of range.
        Get<Slider>(w, "FromSlider").Value = 10;
        Assert.StartsWith("20 fotogrammi validi", suggest.Text);
        Assert.EndsWith("fuori intervallo", Get<TextBlock>(w, "FrameText").Text);
        Get<Slider>(w, "ToSlider").Value = 5;
        // Moving the end below the start pulls the start down with it, so the range never inverts.
        Assert.Equal(5, Get<Slider>(w, "FromSlider").Value);

        // A new target discards the analysis and measures the recording again.
        Get<ComboBox>(w, "TargetCombo").SelectedIndex = 2;
        // The analysis is discarded at once, before any job runs.
        Assert.StartsWith("Analisi della qualità in corso", suggest.Text);
        WaitFor(() => Log(w).Contains("Analisi: superficie, allineati"));
        Close(w);
    }

    [AvaloniaFact]
    public void DroppedRecordingOpensAndARunCanBeCancelled()
    {
        var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 30);
        var w = Open();
        var data = new DataObject();
        data.Set(DataFormats.Files, new[] { w.StorageProvider.TryGetFileFromPathAsync(new Uri(path)).GetAwaiter().GetResult()! });
        // DragEnter comes before Drop, as in a real drag.
        w.DragDrop(new Point(700, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        w.DragDrop(new Point(700, 300), RawDragEventType.Drop, data, DragDropEffects.Copy);
        WaitFor(() => Get<TextBlock>(w, "SuggestText").Text!.StartsWith("30 fotogrammi validi"));
        Assert.Equal("planet.ser", Get<TextBlock>(w, "FileText").Text);

        Click(w, "RunButton");
        // Cancel is pressed right after the start, while the run is still going.
        Assert.True(Get<Button>(w, "CancelButton").IsEnabled);
        Click(w, "CancelButton");
        WaitFor(() => Get<TextBlock>(w, "StageText").Text == "Annullato");
        Assert.Contains("Stacking annullato.", Log(w));
        Assert.True(Get<Button>(w, "RunButton").IsEnabled);
        Assert.False(Get<Button>(w, "CancelButton").IsEnabled);
        Close(w);
    }

    [AvaloniaFact]
    public void SavedParametersComeBackWhenTheRecordingOpensAgain()
    {
        var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 12);
        var w = Open(path);
        WaitFor(() => Get<TextBlock>(w, "SuggestText").Text!.StartsWith("12 fotogrammi validi"));
        Get<Slider>(w, "KeepSlider").Value = 37;
        Get<Slider>(w, "Sharp1").Value = 7.5;
        Get<Slider>(w, "ToSlider").Value = 8;
        Get<ComboBox>(w, "TargetCombo").SelectedIndex = 1;
        Get<CheckBox>(w, "LimbCheck").IsChecked = false;
        Click(w, "SaveParamsButton");
        // Parameters are saved beside the recording with the extension changed to .tarastack;
        // reopening the same path loads them back.
        Assert.True(File.Exists(Path.ChangeExtension(path, ".tarastack")));
        Close(w);

        var again = Open(path);
        WaitFor(() => Log(again).Contains("Parametri caricati da"));
        Assert.Equal(37, Get<Slider>(again, "KeepSlider").Value);
        Assert.Equal(7.5, Get<Slider>(again, "Sharp1").Value);
        Assert.Equal(8, Get<Slider>(again, "ToSlider").Value);
        Assert.Equal(1, Get<ComboBox>(again, "TargetCombo").SelectedIndex);
        Assert.False(Get<CheckBox>(again, "LimbCheck").IsChecked);
        // The end at 8 keeps frames 0..8, so 9 of the 12 are valid.
        WaitFor(() => Get<TextBlock>(again, "SuggestText").Text!.StartsWith("9 fotogrammi validi"));
        Close(again);
    }

    [AvaloniaFact]
    public void SeveralFilesStackTheColourComposite()
    {
        var dir = Synthetic.TempDir();
        // The index is unused: every file comes from the same seed, and only the channel letter in
        // each name differs.
        var files = new[] { "sat_B.ser", "sat_G.ser", "sat_R.ser" }
            .Select((n, i) => Synthetic.PlanetSer(dir, n, count: 10, seed: 4)).ToArray();
        var w = Open(files.Append("--run").ToArray());
        WaitFor(() => Get<TextBlock>(w, "StageText").Text!.StartsWith("Fatto in"));
        // The first "Aperto" entry in the log names the green file, though blue is passed first.
        Assert.Equal("sat_G.ser", Path.GetFileName(Log(w).Split("Aperto ")[1].Split(':')[0]));
        // One caption plus one row for each of the three files.
        Assert.Equal(4, Get<StackPanel>(w, "RgbPanel").Children.Count);   // caption + one row per file
        Assert.Contains("Composizione: R=sat_R.ser, G=sat_G.ser, B=sat_B.ser", Log(w));
        Assert.Contains("WB (B,G,R)", Get<TextBlock>(w, "ResultText").Text);
        var names = Get<ComboBox>(w, "ViewCombo").ItemsSource!.Cast<string>().ToList();
        Assert.Contains("Canale R (stack allineato)", names);
        Get<ComboBox>(w, "ViewCombo").SelectedIndex = names.IndexOf("Canale B (stack allineato)");
        WaitFor(() => Rendered(w));
        Close(w);
    }

    [AvaloniaFact]
    public void LanguageChoiceReopensTheWindowInEnglish()
    {
        MainWindow? opened = null;
        // Catches every MainWindow that opens, so the test can get hold of the window that a
        // language change creates; disposing the subscription removes the handler.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<MainWindow>((win, _) => opened = win);
        try
        {
            var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 20);
            var w = Open(path);
            WaitFor(() => Get<TextBlock>(w, "SuggestText").Text!.StartsWith("20 fotogrammi validi"));
            Get<Slider>(w, "KeepSlider").Value = 42;

            // Refused while stacking runs.
            Click(w, "RunButton");
            // A change made while stacking runs is refused: English stays off and the combo
            // returns to index 0.
            Get<ComboBox>(w, "LangCombo").SelectedIndex = 1;
            Assert.False(Localizer.English);
            Assert.Equal(0, Get<ComboBox>(w, "LangCombo").SelectedIndex);
            WaitFor(() => Get<TextBlock>(w, "StageText").Text!.StartsWith("Fatto in"));

            Get<ComboBox>(w, "LangCombo").SelectedIndex = 1;
            Assert.True(Localizer.English);
            // Saved writes the choice to lingua.txt in the user's ApplicationData folder; the
            // test's last switch leaves "it" there.
            Assert.Equal("en", Localizer.Saved);
            var en = opened!;
            // The change opens a new window and hides the old one; the recording and the slider
            // value 42 carry over.
            Assert.NotSame(w, en);
            Assert.False(w.IsVisible);
            WaitFor(() => Log(en).Contains("Language changed: recording and parameters reopened"));
            Assert.Equal("Start stacking", Get<Button>(en, "RunButton").Content);
            Assert.Equal(42, Get<Slider>(en, "KeepSlider").Value);
            Assert.Equal(1, Get<ComboBox>(en, "LangCombo").SelectedIndex);
            WaitFor(() => Get<TextBlock>(en, "SuggestText").Text!.StartsWith("20 valid frames"));

            Get<ComboBox>(en, "LangCombo").SelectedIndex = 0;
            Assert.False(Localizer.English);
            Assert.Equal("it", Localizer.Saved);
            // Switching back opens one more window, which is again caught by the handler.
            Assert.Equal("Avvia stacking", Get<Button>(opened!, "RunButton").Content);
            WaitFor(() => Log(opened!).Contains("Lingua cambiata: filmato e parametri riaperti"));
            Close(opened!);
        }
        finally { Localizer.English = false; }
    }
}
