/*
 * Wires the window's controls and carries one or more chosen recordings from opening to a ready
 * frame selection. OpenFiles builds the optional channel rows, then OpenVideo reads the source and
 * its first frame on a worker, resets the sliders and any earlier result, applies a settings file
 * found for the recording, and starts AnalyzeVideo without awaiting it. When the analysis finishes
 * for the still-current video, SelectionChanged ranks the frames in the chosen range and suggests
 * a keep fraction. The shared field cts marks a run in progress: opening is refused and analysis
 * progress stops touching the UI while it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AutoStack.IO;
using AutoStack.Pipeline;
using AutoStack.Processing;

namespace AutoStack.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Arguments not starting with "--" are files to open, and "--run" stacks right after
        /// opening; the Opened handler is attached only when there is at least one file, so "--run"
        /// alone does nothing.
        /// </summary>
        public MainWindow(string[] args)
        {
            InitializeComponent();

            // For example, the arguments "a.ser" and "--run" give startFiles containing only
            // "a.ser", and autoRun true.
            var startFiles = args.Where(a => !a.StartsWith("--")).ToList();
            var autoRun = args.Contains("--run");
            if (startFiles.Count > 0)
                Opened += async (_, _) => { await OpenFiles(startFiles); if (autoRun) await RunStack(); };

            OpenButton.Click += async (_, _) => await PickVideo();
            RunButton.Click += async (_, _) => await RunStack();
            // With no run in progress cts is null and the click does nothing; otherwise it only
            // signals the run's token.
            CancelButton.Click += (_, _) => cts?.Cancel();
            ResetSharpButton.Click += (_, _) => ResetSharpen();
            SaveTiffButton.Click += async (_, _) => await SaveTiff();
            SavePngButton.Click += async (_, _) => await SavePng();
            SaveParamsButton.Click += (_, _) => SaveParams();
            LoadParamsButton.Click += async (_, _) => await PickParams();

            // A negative index means no view is selected, so nothing is redrawn.
            ViewCombo.SelectionChanged += (_, _) => { if (ViewCombo.SelectedIndex >= 0) { UpdateFrameBar(); Render(); } };
            FrameSlider.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property of the slider, so only Value changes
                // count; the value is truncated to an int frame index.
                if (e.Property == RangeBase.ValueProperty)
                    RequestFrame((int)FrameSlider.Value);
            };
            // Overlay and full-frame only change the preview, so other views are not redrawn.
            OverlayCheck.IsCheckedChanged += (_, _) => { if (CurrentView == ViewKind.Preview) Render(); };
            FullFrameCheck.IsCheckedChanged += (_, _) => { if (CurrentView == ViewKind.Preview) Render(); };
            MoonCheck.IsCheckedChanged += (_, _) => { if (result != null) Render(); };
            FitButton.Click += (_, _) => Fit();
            OneButton.Click += (_, _) => ZoomSlider.Value = 1;
            ZoomSlider.PropertyChanged += (_, e) =>
            {
                if (e.Property == RangeBase.ValueProperty) ApplyZoom();
            };
            // Checked shows the image with nearest-neighbour sampling so single pixels stay
            // distinct when zoomed; unchecked goes back to high-quality interpolation.
            PixelCheck.IsCheckedChanged += (_, _) => RenderOptions.SetBitmapInterpolationMode(View,
                PixelCheck.IsChecked == true ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality);
            // Registered on the tunnel route, so this handler sees the wheel event before the
            // controls inside the scroller do.
            Scroller.AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);

            // Any parameter change re-labels its slider.
            foreach (var sl in new[] { KeepSlider, RefSlider, IterSlider, DispSlider, ScaleSlider })
                sl.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) UpdateLabels(); };
            // KeepSlider appears in both loops, so a Keep change relabels twice and also refreshes
            // the suggestion text, which quotes the chosen count.
            foreach (var sl in new[] { FromSlider, ToSlider, KeepSlider })
                sl.PropertyChanged += (_, e) =>
                {
                    if (e.Property != RangeBase.ValueProperty) return;
                    // Keep the range ordered: dragging one end past the other drags the other along.
                    if (sl == FromSlider && FromSlider.Value > ToSlider.Value) ToSlider.Value = FromSlider.Value;
                    if (sl == ToSlider && ToSlider.Value < FromSlider.Value) FromSlider.Value = ToSlider.Value;
                    UpdateLabels();
                    SelectionChanged();
                };
            TargetCombo.SelectionChanged += (_, _) =>
            {
                // Ignored with no video, during a run, and while OpenVideo is loading a settings
                // file, because that load sets the target itself and OpenVideo starts its own
                // analysis afterwards.
                if (videoPath == null || cts != null || openingVideo) return;
                // The old analysis is cancelled and dropped before the new one starts; a cancelled
                // analysis returns without storing anything.
                analysisCts?.Cancel();
                analysis = null;
                rangeRank = null;
                SuggestText.Text = Localizer.T("Analisi della qualità in corso…");
                UseSuggestButton.IsEnabled = false;
                _ = AnalyzeVideo(videoPath);
                // The markers jump to a new place, so the green frame is stale too.
                if (CurrentView == ViewKind.Preview) Render();
            };
            UseSuggestButton.Click += (_, _) =>
            {
                // suggestedKeep is a fraction while the slider is in percent: 0.234 becomes 23,
                // and the result is never below 1.
                if (suggestedKeep > 0) KeepSlider.Value = Math.Max(1, Math.Round(suggestedKeep * 100));
            };
            foreach (var sl in new[]
            {
                Sharp1, Sharp2, Sharp3, Sharp4, DenoiseSlider, SatSlider, RedSlider, BlueSlider,
                DeconvSlider, DeconvItSlider, ScaleDetailSlider, GammaSlider,
            })
                sl.PropertyChanged += (_, e) =>
                {
                    // Every one of these sliders relabels, but a redraw needs an existing result
                    // and either a sharpened view or the red or blue slider.
                    if (e.Property != RangeBase.ValueProperty) return;
                    UpdateLabels();
                    // Red and blue feed the chroma decision, so they count here too.
                    if (result != null && (IsSharpenedView(CurrentView) || sl == RedSlider || sl == BlueSlider))
                        Render();
                };
            LumOnlyCheck.IsCheckedChanged += (_, _) => { if (result != null && IsSharpenedView(CurrentView)) Render(); };
            LimbCheck.IsCheckedChanged += (_, _) => { if (result != null && IsSharpenedView(CurrentView)) Render(); };

            // Drag & drop files anywhere on the window.
            AddHandler(DragDrop.DragOverEvent, (_, e) =>
                e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Only items with a local path are kept; an empty list reaches OpenFiles, which
            // returns at once.
            AddHandler(DragDrop.DropEvent, async (_, e) =>
            {
                var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToList();
                if (paths != null)
                    await OpenFiles(paths!);
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Closing cancels both a run and an analysis and releases the open source.
            Closing += (_, _) => { cts?.Cancel(); analysisCts?.Cancel(); movie?.Dispose(); };

            // The window opens in Italian; follow the last choice made on the language row instead.
            LangCombo.SelectedIndex = Localizer.English ? 1 : 0;
            // The index is set before this subscription, so the initial assignment never calls
            // SwitchLanguage.
            LangCombo.SelectionChanged += (_, _) => SwitchLanguage(LangCombo.SelectedIndex == 1);

            // Labels and zoom are applied once so they match the sliders' starting values.
            UpdateLabels();
            ApplyZoom();
            Log(Localizer.T("Pronto. Apri o trascina un filmato."));
        }

        /// <summary>
        /// Picked files without a local path are skipped; if none remain, OpenFiles returns without
        /// doing anything.
        /// </summary>
        private async Task PickVideo()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.T("Apri filmato"),
                // Several files make a colour composite.
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(Localizer.T("Filmati")) { Patterns = new[] { "*.ser", "*.avi", "*.mov", "*.mp4", "*.mkv" } },
                    new FilePickerFileType(Localizer.T("Tutti i file")) { Patterns = new[] { "*" } },
                },
            });
            await OpenFiles(files.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToList()!);
        }

        /// <summary>
        /// Opens whatever was picked or dropped. One file is a recording; several open right away,
        /// green first (it is the one shown), and their channels can be changed afterwards.
        /// </summary>
        private async Task OpenFiles(List<string> paths)
        {
            if (paths.Count == 0 || cts != null) return;   // Dropping a file mid-run would open the movie mid-edit.
            if (paths.Count == 1)
            {
                // A single file removes the channel rows and clears rgbFiles, so nothing treats it
                // as a composite.
                SetupRgb(null);
                await OpenVideo(paths[0]);
            }
            else
            {
                // Only the first four files get channel rows, but the guess over all paths picks
                // the file shown: the guessed green one, or the first path when there is no green
                // guess.
                SetupRgb(paths.Take(4).ToList());
                var guess = RgbInput.FromFiles(paths);
                await OpenVideo(guess.Green ?? paths[0]);
                // rgbFiles holds one entry per row, so six files still report four.
                FileText.Text = Localizer.F("Composizione a colori: {0} filmati", rgbFiles.Count);
                Title = Localizer.T("IxnoTec - composizione a colori");
            }
        }

        // The channel rows: offered only for several files.
        private void SetupRgb(List<string>? paths)
        {
            // The rows and rgbFiles are rebuilt from scratch on each call; a null list leaves the
            // panel hidden and empty.
            RgbPanel.Children.Clear();
            rgbFiles = null;
            RgbPanel.IsVisible = paths != null;
            if (paths == null) return;

            var guess = RgbInput.FromFiles(paths);
            var channels = new[] { "L", "R", "G", "B", "—" };
            rgbFiles = new List<(string, ComboBox)>();
            RgbPanel.Children.Add(new TextBlock { Text = Localizer.T("Canale di ogni filmato:"), Classes = { "label" }, FontSize = 12 });
            foreach (var p in paths)
            {
                // Each row is preselected from the guess, checked in the order L, R, G, B; a file
                // the guess leaves unassigned gets "—".
                var current = p == guess.Lum ? "L" : p == guess.Red ? "R" : p == guess.Green ? "G" : p == guess.Blue ? "B" : "—";
                var combo = new ComboBox { ItemsSource = channels, SelectedItem = current, Width = 64 };
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                var name = new TextBlock
                {
                    Text = Path.GetFileName(p), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    FontSize = 12
                };
                // The name may be trimmed with an ellipsis, so the tooltip carries the full path.
                ToolTip.SetTip(name, p);
                Grid.SetColumn(name, 1);
                row.Children.Add(combo);
                row.Children.Add(name);
                RgbPanel.Children.Add(row);
                // rgbFiles pairs each path with its combo in row order, which is what CollectRgb
                // reads back.
                rgbFiles.Add((p, combo));
            }
        }

        /// <summary>The current channel assignment, read back from the rows.</summary>
        private RgbInput CollectRgb()
        {
            // Needs rgbFiles to be set, which only happens with several files; a "—" row is left
            // out, and when two rows pick the same channel the later row wins.
            var rgb = new RgbInput();
            foreach (var (path, combo) in rgbFiles!)
                switch (combo.SelectedItem as string)
                {
                    case "L": rgb.Lum = path; break;
                    case "R": rgb.Red = path; break;
                    case "G": rgb.Green = path; break;
                    case "B": rgb.Blue = path; break;
                }
            return rgb;
        }

        /// <summary>
        /// Refuses to open during a run. The source is opened and read on a worker; the field and
        /// control updates after the await run on the UI thread.
        /// </summary>
        private async Task OpenVideo(string path)
        {
            if (cts != null) return;
            StageText.Text = Localizer.T("Apertura…");
            try
            {
                // Opening the source and reading the first frame happen off the UI thread.
                var (src, first, range) = await Task.Run(() =>
                {
                    // If Open itself throws there is nothing to release yet, and the exception
                    // reaches the outer catch.
                    var opened = FrameSource.Open(path);
                    OpenCvSharp.Mat? frame = null;
                    try
                    {
                        frame = opened.ReadFrame(0);
                        // A source whose first frame cannot be read falls back to the first frame it yields.
                        if (frame == null)
                            foreach (var f in opened.ReadFrames())
                            {
                                frame = f;
                                break;
                            }
                        // The frame passed to MovieScale may be null when the source yields none;
                        // the pair it returns becomes movieLo and movieHi.
                        return (opened, frame, MovieScale(opened, frame));
                    }
                    catch
                    {
                        // A failed read releases the new source and its frame; the error is reported below.
                        frame?.Dispose();
                        opened.Dispose();
                        throw;
                    }
                });
                // The old source and preview are released only after the new source opened and was
                // read, so a failed open leaves the previous video loaded.
                videoPath = path;
                movie?.Dispose();
                movie = src;
                preview?.Dispose();
                // preview keeps the MatUtil.ToFloat result, and the frame read from the source is
                // disposed right after.
                preview = first != null ? MatUtil.ToFloat(first) : null;
                first?.Dispose();
                (movieLo, movieHi) = range;
                // The old result and analysis are cleared first, so no view or suggestion text
                // shows data from the previous video.
                ClearResult();
                analysisCts?.Cancel();
                analysis = null;
                rangeRank = null;
                frameIndex = 0;
                // A FrameCount of 0 gives a maximum of 0. The range sliders cover the whole movie
                // for now; the analysis later ties them to the frames it actually read.
                FrameSlider.Maximum = Math.Max(0, src.FrameCount - 1);
                FrameSlider.Value = 0;
                FromSlider.Maximum = ToSlider.Maximum = Math.Max(0, src.FrameCount - 1);
                // Setting these values raises their handlers; SelectionChanged returns at once
                // because analysis was just cleared.
                FromSlider.Value = 0;
                ToSlider.Value = ToSlider.Maximum;
                SuggestText.Text = Localizer.T("Analisi della qualità in corso…");
                UseSuggestButton.IsEnabled = false;
                FileText.Text = Path.GetFileName(path);
                SourceText.Text = src.Description;
                RunButton.IsEnabled = true;
                SaveParamsButton.IsEnabled = true;
                Title = $"IxnoTec - {Path.GetFileName(path)}";
                Log(Localizer.F("Aperto {0}: {1}", path, src.Description));

                // Pick up a settings file the recording was processed with before.
                var sidecar = ParamsFile.Existing(path);
                if (sidecar != null)
                {
                    openingVideo = true;     // its target is the recording's intent, not the analysis
                    try { LoadParams(sidecar); } finally { openingVideo = false; }
                }

                SetViews(ViewKind.Preview);
                fitPending = true;
                StageText.Text = Localizer.T("Pronto");
                // Not awaited: OpenVideo returns while the analysis runs in the background.
                _ = AnalyzeVideo(path);
            }
            catch (Exception ex)
            {
                // Reached for a failed open or read, and for anything thrown by the later steps in
                // the try, such as loading the settings file.
                StageText.Text = Localizer.T("Errore");
                Log(Localizer.F("ERRORE apertura: {0}", ex.Message));
            }
        }

        /// <summary>Drops the stacked image the current video produced, without touching its source.</summary>
        private void ClearResult()
        {
            // frameStats is dropped along with the image, and both save buttons stay off until a
            // new result exists.
            result?.Dispose();
            result = null;
            frameStats = null;
            UpdateFrameText();
            SaveTiffButton.IsEnabled = SavePngButton.IsEnabled = false;
            MoonCheck.IsEnabled = false;
            ResultText.Text = "—";
        }

        /// <summary>
        /// Runs the quality analysis of the whole video in the background, so the frame selection
        /// is ready by the time the user reaches it.
        /// </summary>
        private async Task AnalyzeVideo(string path)
        {
            // Replaces analysisCts; both callers cancel the previous source before calling here.
            analysisCts = new CancellationTokenSource();
            var token = analysisCts.Token;
            // Progress reports are posted to the UI thread and are ignored once a run starts or
            // this analysis is cancelled.
            var progress = new Progress<StackProgress>(p =>
            {
                if (cts != null || token.IsCancellationRequested) return;   // the run owns the UI now
                StageText.Text = Localizer.F("analisi qualità  {0:0}%", p.Fraction * 100);
                Progress.Value = p.Fraction;
            });
            try
            {
                var opt = new StackOptions { Target = SelectedTarget };
                var a = await Task.Run(() =>
                    new StackPipeline(opt, progress, token).Analyze(path), token);
                // The result is discarded if another video was opened meanwhile or this analysis
                // was cancelled.
                if (path != videoPath || token.IsCancellationRequested) return;
                analysis = a;
                var auto = opt.Target == TargetKind.Auto ? Localizer.T(" (riconosciuta)") : "";
                Log(a.Surface
                    ? Localizer.F("Analisi: superficie{0}, allineati {1} fotogrammi su {2}", auto, a.Frames.Count, a.FramesRead)
                    : Localizer.F("Analisi: pianeta in {0} fotogrammi su {1}", a.Frames.Count, a.FramesRead));
                if (CurrentView == ViewKind.Preview) Render();
                // The point range counts the frames of *this* video, so tie it to the real count.
                if (a.FramesRead > 0)
                {
                    // Example: 500 frames read sets both maxima to 499, and To moves to 499 when
                    // it was beyond that or at 0.
                    FromSlider.Maximum = ToSlider.Maximum = a.FramesRead - 1;
                    if (ToSlider.Value > ToSlider.Maximum || ToSlider.Value == 0) ToSlider.Value = ToSlider.Maximum;
                }
                // With analysis now set, SelectionChanged ranks the frames and fills in the
                // suggestion.
                SelectionChanged();
                // Without a result yet, offer the analysis views.
                if (result == null)
                    SetViews(ViewKind.Quality, ViewKind.Preview);
                // The stage text and bar are reset only when no run has taken over the UI.
                if (cts == null)
                {
                    StageText.Text = Localizer.T("Pronto");
                    Progress.Value = 0;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log(Localizer.F("ERRORE analisi: {0}", ex.Message)); }
        }

        /// <summary>
        /// Slider values are truncated to whole frame indices.
        /// </summary>
        private int RangeFirst => (int)FromSlider.Value;
        private int RangeLast => (int)ToSlider.Value;

        /// <summary>
        /// Does nothing until an analysis exists. rangeRank maps frame index to position, 0 being
        /// best: qualities 0.9 for frame 3, 0.5 for frame 7 and 0.7 for frame 9 rank frame 3 first,
        /// then 9, then 7. bestQuality falls back to 1 when no frame is in range.
        /// </summary>
        private void SelectionChanged()
        {
            if (analysis == null) return;
            var inRange = QualityChart.InRange(analysis, RangeFirst, RangeLast);
            suggestedKeep = QualityChart.SuggestKeepFraction(inRange.Select(f => f.Quality));
            // Rank the frames in range by quality, best first.
            rangeRank = new Dictionary<int, int>();
            int r = 0;
            foreach (var f in inRange.OrderByDescending(f => f.Quality)) rangeRank[f.Index] = r++;
            bestQuality = inRange.Count > 0 ? inRange.Max(f => f.Quality) : 1;
            var kept = inRange.Count;
            // Example: 200 valid frames, a suggestion of 0.25 and the slider at 30 give 50
            // suggested and 60 chosen; both counts are truncated.
            SuggestText.Text = kept == 0
                ? Localizer.T("Nessun fotogramma valido nell'intervallo")
                : Localizer.F("{0} fotogrammi validi. Suggerito: {1:0}% ({2}); scelto {3}.",
                    kept, suggestedKeep * 100, (int)(kept * suggestedKeep), (int)(kept * KeepSlider.Value / 100));
            UseSuggestButton.IsEnabled = kept > 0;
            UpdateFrameText();
            if (CurrentView == ViewKind.Quality) Render();
        }

        /// <summary>
        /// An index of -1, meaning nothing selected, maps to the first target value.
        /// </summary>
        private TargetKind SelectedTarget => (TargetKind)Math.Max(0, TargetCombo.SelectedIndex);
    }
}
