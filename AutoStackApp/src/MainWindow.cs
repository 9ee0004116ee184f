/*
 * Turns the window's controls into stacking options, runs the stacking pipeline on a background
 * task with progress and cancellation, then fills the result text, frame info and view list. The
 * `cts` field doubles as a lock, so only one run can happen at a time. `result`, `frameStats`,
 * `bestQuality` and `lo`/`hi` are set after a run and then read by the text and render helpers.
 * `Render` and `PumpFrames` both coalesce requests that arrive while work is in flight. `Render`
 * also drops stale images by comparing a version counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using OpenCvSharp;
using AutoStack.IO;
using AutoStack.Pipeline;
using AutoStack.Processing;
using Window = Avalonia.Controls.Window;

namespace AutoStack.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Percent sliders are divided by 100, so Keep at 25 becomes 0.25. A range end at the
        /// slider maximum becomes -1, meaning up to the last frame. `Render` also calls this, so
        /// options are always read on the UI thread before any background work starts.
        /// </summary>
        private StackOptions CollectOptions() => new()
        {
            Target = SelectedTarget,
            FirstFrame = RangeFirst,
            LastFrame = RangeLast >= FromSlider.Maximum ? -1 : RangeLast,
            KeepFraction = KeepSlider.Value / 100,
            RefFraction = RefSlider.Value / 100,
            Iterations = (int)IterSlider.Value,
            MaxDispFraction = DispSlider.Value / 100,
            Comparison = CompareCheck.IsChecked == true,
            LocalSelection = LocalCheck.IsChecked == true,
            FullFrame = FullFrameCheck.IsChecked == true,
            Scale = ScaleSlider.Value,
            DeconvSigma = DeconvSlider.Value,
            SharpenBase = ScaleDetailSlider.Value,
            DeconvIterations = (int)DeconvItSlider.Value,
            AlignChannels = AlignRgbCheck.IsChecked == true,
            WhiteBalance = WbCheck.IsChecked == true,
            Sharpen = SharpenAmounts(),
            Denoise = DenoiseSlider.Value,
            Saturation = SatSlider.Value,
            SharpenLuminanceOnly = LumOnlyCheck.IsChecked == true,
            ProtectLimb = LimbCheck.IsChecked == true,
            Gamma = GammaSlider.Value,
        };

        private async Task RunStack()
        {
            // A non-null `cts` means a run is active, so a second click while stacking is ignored.
            if (videoPath == null || cts != null) return;
            // Options are captured once here, so slider changes during the run do not reach the
            // pipeline.
            var opt = CollectOptions();
            cts = new CancellationTokenSource();
            RunButton.IsEnabled = false; OpenButton.IsEnabled = false;
            CancelButton.IsEnabled = true;

            Log(L.F("Stacking: {0:0}% dei fotogrammi, riferimento {1:0}%, {2} iterazioni",
                KeepSlider.Value, RefSlider.Value, opt.Iterations));

            // Progress reports arrive as fractions from 0 to 1, so 0.42 shows as "42%" and sets
            // the bar to 0.42.
            var progress = new Progress<StackProgress>(p =>
            {
                StageText.Text = $"{p.Stage}  {p.Fraction * 100:0}%";
                Progress.Value = p.Fraction;
            });

            try
            {
                var token = cts.Token;
                // `analysis` is copied to a local so the background lambda keeps the value present
                // at launch, even if the field is reassigned.
                var an = analysis;
                StackResult r;
                // Assigned RGB files select channel composition instead of the video pipeline.
                if (rgbFiles != null)
                {
                    var input = CollectRgb();
                    // Throwing here goes to the generic catch below, which logs the message, and
                    // the finally block restores the buttons.
                    if (!input.IsComplete)
                        throw new InvalidOperationException(L.T("Assegna almeno i canali R, G e B."));
                    Log(L.F("Composizione: {0}",
                        string.Join(", ", input.Channels().Select(c => $"{c.Item1}={Path.GetFileName(c.Item2)}"))));
                    // The same token goes to `Task.Run` and the pipeline, and cancellation
                    // surfaces as the `OperationCanceledException` handled below.
                    r = await Task.Run(
                        () => new RgbPipeline(opt, progress, token).Run(input), token);
                }
                else
                {
                    r = await Task.Run(
                        () => new StackPipeline(opt, progress, token).Run(videoPath, an), token);
                }

                // The old result is cleared before the new one is stored and its stats are
                // rebuilt.
                ClearResult();
                result = r;
                // Keyed by frame index, so `UpdateFrameText` can look up the displayed frame
                // directly.
                frameStats = r.Frames.ToDictionary(f => f.Index);
                var usedStats = r.Frames.Where(f => f.Rank >= 0).ToList();
                // Only frames with Rank >= 0 count. For example, qualities 2.0 and 1.5 give
                // `bestQuality` 2.0, so the second frame shows 75%. With no ranked frames it falls
                // back to 1, so percentages never divide by zero.
                bestQuality = usedStats.Count > 0 ? usedStats.Max(f => f.Quality) : 1;
                UpdateFrameText();
                // Display black and white points come from the 0.5 and 99.95 percentiles of the
                // stack, which ignores a few extreme pixels.
                lo = r.Stack.PercentileAll(0.5);
                hi = r.Stack.PercentileAll(99.95);

                ShowResultInfo(r);

                // `SetViews` selects index 0, so the sharpened dewarped stack is shown first.
                // Channel views are added only for channels present in the result, and the
                // classic, best and compare views only when a classic stack exists.
                var order = new List<ViewKind>();
                order.AddRange(new[] { ViewKind.DewarpSharp, ViewKind.Dewarp });
                foreach ((string name, ViewKind view) in new[]
                {
                    ("L", ViewKind.ChannelL), ("R", ViewKind.ChannelR),
                    ("G", ViewKind.ChannelG), ("B", ViewKind.ChannelB)
                })
                    if (r.Channels.ContainsKey(name)) order.Add(view);
                if (r.Classic != null)
                    order.AddRange(new[] { ViewKind.ClassicSharp, ViewKind.BestSharp, ViewKind.Compare });
                order.Add(ViewKind.BestFrame);
                order.Add(ViewKind.Quality);
                order.Add(ViewKind.Preview);

                // Makes the first render of the new result fit the image to the viewport.
                fitPending = true;
                SetViews(order);
                SaveTiffButton.IsEnabled = SavePngButton.IsEnabled = true;
                // Moon markers can only be toggled when at least one moon was found.
                MoonCheck.IsEnabled = r.MoonsFound.Count > 0;
                StageText.Text = L.F("Fatto in {0:0} s", r.Seconds);
                Log(L.F("Fatto in {0:0.0} s: {1} fotogrammi su {2}, spostamento tipico {3} px",
                    r.Seconds, r.KeptFrames, r.FramesValid,
                    string.Join(" / ", r.LocalDisplacementP95.Select(v => v.ToString("0.00")))));
            }
            catch (OperationCanceledException)
            {
                StageText.Text = L.T("Annullato"); Log(L.T("Stacking annullato."));
            }
            catch (Exception ex)
            {
                StageText.Text = L.T("Errore"); Log(L.F("ERRORE: {0}", ex.Message));
            }
            finally
            {
                // Runs on success, cancel and error alike, freeing the single-run guard checked at
                // the top.
                cts.Dispose(); cts = null;
                Progress.Value = 0;
                // Run stays disabled if no video path is set any more.
                RunButton.IsEnabled = videoPath != null;
                OpenButton.IsEnabled = true; CancelButton.IsEnabled = false;
            }
        }
        private void ShowResultInfo(StackResult r)
        {
            // A surface target reports its crop size, while a disc target reports its radius in
            // pixels.
            var lines = new List<string>
            {
                L.F("fotogrammi  {0} / {1}", r.KeptFrames, r.FramesValid),
                r.Surface
                    ? L.F("campo       {0}x{1} (superficie)", r.CropSize.Width, r.CropSize.Height)
                    : L.F("raggio      {0:0} px", r.Radius),
                L.F("spost. p95  {0} px", string.Join(" / ", r.LocalDisplacementP95.Select(v => v.ToString("0.00")))),
                L.F("affidab.    {0}", string.Join(" / ", r.Confidence.Select(v => v.ToString("0.00")))),
            };
            // The satellite line appears if any moon was seen or aligned.
            if (r.MoonsFound.Count > 0 || r.Moons > 0)
                lines.Add(L.F("satelliti   {0} visti, {1} allineati", r.MoonsFound.Count, r.Moons));
            if (r.WhiteBalanceGains != null)
                lines.Add("WB (B,G,R)  " + string.Join(" ", r.WhiteBalanceGains.Select(v => v.ToString("0.00"))));
            lines.Add(L.T("nitidezza (1.5/2.5/4 px):"));
            foreach (var kv in r.Sharpness)
                lines.Add($"  {kv.Key,-8} {string.Join(" / ", kv.Value.Select(v => v.ToString("0.00")))}");
            lines.Add(L.F("tempo       {0:0.0} s", r.Seconds));
            ResultText.Text = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Falls back to Preview when the combo index is -1 or beyond the list, for example while
        /// the list is being replaced.
        /// </summary>
        private ViewKind CurrentView =>
            ViewCombo.SelectedIndex >= 0 && ViewCombo.SelectedIndex < views.Count
            ? views[ViewCombo.SelectedIndex] : ViewKind.Preview;

        /// <summary>
        /// These are the views that `BuildView` passes through `Finishing.Apply` before display.
        /// </summary>
        private static bool IsSharpenedView(ViewKind v) =>
            v is ViewKind.DewarpSharp or ViewKind.ClassicSharp
                or ViewKind.BestSharp or ViewKind.Compare;

        /// <summary>
        /// Replaces the list, selects the first entry, then refreshes the frame bar and redraws.
        /// </summary>
        private void SetViews(params IEnumerable<ViewKind> list)
        {
            views.Clear();
            views.AddRange(list);
            ViewCombo.ItemsSource = views.Select(v => L.T(ViewNames[v])).ToList();
            ViewCombo.IsEnabled = views.Count > 1;
            ViewCombo.SelectedIndex = 0;
            UpdateFrameBar();
            Render();
        }
        private void UpdateFrameBar()
        {
            // The frame slider only makes sense for the raw preview of a source with more than one
            // frame.
            FrameBar.IsVisible = CurrentView == ViewKind.Preview && movie != null && movie.FrameCount > 1;
        }

        /// <summary>
        /// Only the latest wanted index is kept. If no pump is running, one is started and not
        /// awaited.
        /// </summary>
        private void RequestFrame(int index)
        {
            pendingFrame = index;
            if (!loadingFrame) _ = PumpFrames();
        }

        /// <summary>
        /// The loop takes `pendingFrame` and resets it to -1 before reading, so requests made
        /// during a read replace one another. If 11 and then 12 are requested while 10 loads, only
        /// 12 is read next.
        /// </summary>
        private async Task PumpFrames()
        {
            loadingFrame = true;
            try
            {
                while (pendingFrame >= 0)
                {
                    int want = pendingFrame;
                    pendingFrame = -1;
                    var src = movie;
                    if (src == null) break;
                    Mat? raw = null;
                    try { raw = await Task.Run(() => src.ReadFrame(want)); }
                    catch (Exception ex) { Log(L.F("ERRORE lettura fotogramma {0}: {1}", want + 1, ex.Message)); }
                    // If the source changed during the read, the frame belongs to the old movie
                    // and is discarded.
                    if (raw == null || src != movie) { raw?.Dispose(); continue; }
                    preview?.Dispose();
                    // The new float copy replaces the old preview, which is disposed first.
                    preview = raw.ToFloat();
                    raw.Dispose();
                    frameIndex = want;
                    UpdateFrameText();
                    // Other views do not depend on the preview frame, so they are not redrawn.
                    if (CurrentView == ViewKind.Preview) Render();
                }
            }
            finally { loadingFrame = false; }
        }

        /// Intervallo di luminosità per la visualizzazione dei fotogrammi sorgente:
        /// primo fotogramma più qualche campione su tutto il film.
        private static (double lo, double hi) MovieScale(IFrameSource src, Mat? first)
        {
            // Combines black and white points from the first frame and 8 evenly spaced samples.
            // The widest range wins: the lowest low and the highest high.
            var los = new List<double>();
            var his = new List<double>();
            void AddPercentiles(Mat m) { var (a, b) = m.BlackPointWhitePoint(); los.Add(a); his.Add(b); }
            if (first != null) AddPercentiles(first);
            int n = src.FrameCount;
            const int samples = 8;
            // The index is `k*(n-1)/8` computed in long to avoid overflow. With n = 101 this gives
            // 12, 25, …, 100, so the last frame is always sampled.
            for (int k = 1; k <= samples && n > 1; k++)
                using (var m = src.ReadFrame((int)((long)k * (n - 1) / samples)))
                    if (m != null) AddPercentiles(m);
            // Without any readable frame it returns the plain 8-bit range.
            if (his.Count == 0) return (0, 255);
            return (los.Min(), his.Max());
        }
        /// <summary>
        /// After a stack, it reports each frame's real rank and whether it was used. Before a
        /// stack, with an analysis and range ranking available, it predicts use from the Keep
        /// slider.
        /// </summary>
        private void UpdateFrameText()
        {
            if (movie == null) { FrameText.Text = ""; return; }
            var txt = L.F("fotogramma {0} / {1}", frameIndex + 1, movie.FrameCount);
            if (frameStats != null)
            {
                if (!frameStats.TryGetValue(frameIndex, out var fs)) txt += L.T("   pianeta non trovato");
                else if (fs.Rank < 0) txt += L.T("   fuori intervallo");
                else
                {
                    // The "of N" total counts only ranked frames, not every frame in the movie.
                    int ranked = frameStats.Values.Count(v => v.Rank >= 0);
                    txt += L.F("   qualità {0:0}%   n. {1} di {2}   {3}",
                        fs.Quality / bestQuality * 100, fs.Rank + 1, ranked,
                        L.T(fs.Used ? "USATO" : "scartato"));
                }
            }
            else if (analysis != null && rangeRank != null)
            {
                var fs = analysis.Frames.FirstOrDefault(x => x.Index == frameIndex);
                if (fs == null) txt += L.T("   pianeta non trovato");
                else
                {
                    if (!rangeRank.TryGetValue(frameIndex, out var rk))
                        txt += L.T("   fuori intervallo");
                    else
                    {
                        // A frame would be used if its rank is below max(1, floor(count × keep%)).
                        // With 200 ranked frames and keep 25, that limit is 50, so ranks 0–49
                        // qualify, and a keep near 0 still keeps one frame.
                        bool used = rk < Math.Max(1, (int)(rangeRank.Count * KeepSlider.Value / 100.0));
                        txt += L.F("   qualità {0:0}%   n. {1} di {2}   {3}",
                            fs.Quality / bestQuality * 100, rk + 1, rangeRank.Count,
                            L.T(used ? "verrebbe usato" : "verrebbe scartato"));
                    }
                }
            }
            FrameText.Text = txt;
        }

        private double[] SharpenAmounts() =>
            new[] { Sharp1.Value, Sharp2.Value, Sharp3.Value, Sharp4.Value };

        /// <summary>
        /// A request made during a render only sets `renderAgain`. The finally step then renders
        /// once more with the latest state, so a burst of requests gives at most one extra render.
        /// </summary>
        private void Render()
        {
            if (rendering) { renderAgain = true; return; }
            rendering = true;
            ViewKind view = CurrentView;
            // The busy panel appears only if rendering is still going after 150 ms, so quick
            // renders do not flash it.
            DispatcherTimer.RunOnce(() => { if (rendering) BusyPanel.IsVisible = true; },
                TimeSpan.FromMilliseconds(150));
            // Each render takes a new version, and an image whose version is no longer current is
            // dropped when it arrives.
            int version = ++renderVersion;
            var r = result;
            var pv = preview;
            bool overlay = OverlayCheck.IsChecked == true;
            var an = analysis;
            int rFirst = RangeFirst;
            int rLast = RangeLast >= FromSlider.Maximum ? -1 : RangeLast;
            double keepFrac = KeepSlider.Value / 100;
            double mlo = movieLo, mhi = movieHi;
            // Uses the analysis result when available. Otherwise the target selection decides, and
            // Auto stays null.
            bool? surf = an?.Surface ?? (SelectedTarget == TargetKind.Auto
                ? (bool?)null : SelectedTarget == TargetKind.Surface);
            int fi = frameIndex;
            // Per-frame stats are looked up only for surface analyses.
            var stat = an?.Surface == true ? an.Frames.FirstOrDefault(f => f.Index == fi) : null;
            bool fullFrame = FullFrameCheck.IsChecked == true;
            var fo = CollectOptions();
            double lo = this.lo, hi = this.hi,
                red = RedSlider.Value, blue = BlueSlider.Value;
            // Moon marks are drawn only on stack views and only when the checkbox is on.
            var marks = MoonCheck.IsChecked == true && r != null && IsStackView(view)
                ? r.MoonsFound.ToList() : null;

            Task.Run(() =>
            {
                try
                {
                // The quality chart needs an analysis. Preview, or any view before a result
                // exists, shows the source frame, and everything else comes from the stack result.
                Mat? img = view == ViewKind.Quality
                    ? (an != null ? QualityChart.Draw(an, rFirst, rLast, keepFrac) : null)
                    : view == ViewKind.Preview || r == null
                        ? BuildFrameView(pv, mlo, mhi, overlay, surf, stat, fullFrame)
                        : BuildView(view, r, pv, fo, red, blue, lo, hi);
                // Returning still runs the finally block, so the rendering flags are reset.
                if (img == null) return;
                WriteableBitmap bmp;
                if (marks != null && marks.Count > 0)
                {
                    // The Compare image is two panels joined side by side, so it passes a
                    // different value than single views.
                    using var marked = MarkMoons(img, marks, view == ViewKind.Compare ? 2 : 1);
                    bmp = ToBitmap(marked);
                }
                else bmp = ToBitmap(img);
                Dispatcher.UIThread.Post(() =>
                {
                    // A newer render has started, so this image is freed instead of shown.
                    // Otherwise `shown` takes ownership and the previous image is disposed.
                    if (version != renderVersion) { img.Dispose(); return; }
                    shown?.Dispose(); shown = img;
                    View.Source = bmp;
                    Placeholder.IsVisible = false;
                    // Fit is posted at Background priority, so it runs after work of higher
                    // priority already queued on the UI thread.
                    if (fitPending) { fitPending = false; Dispatcher.UIThread.Post(Fit, DispatcherPriority.Background); }
                });
                }
                finally
                {
                    // Posted in every case, even after an exception or a null image, so
                    // `rendering` can never stay stuck at true.
                    Dispatcher.UIThread.Post(() =>
                    {
                        rendering = false;
                        if (renderAgain) { renderAgain = false; Render(); }
                        else BusyPanel.IsVisible = false;
                    });
                }
            });
        }

        /// <summary>
        /// Dewarp and BestFrame are shown as they are. Compare and the default branch are sharpened
        /// first. Channel views are stretched by their own percentiles.
        /// </summary>
        private static Mat BuildView(ViewKind view, StackResult r, Mat? pv, StackOptions fo,
            double red, double blue, double lo, double hi)
        {
            Mat Sharp(Mat stack) => Finishing.Apply(stack, fo);
            // Bilanciamento cromatico solo per la visualizzazione: la luminanza,
            // e quindi le statistiche della pipeline, non cambiano.
            Mat Show(Mat img, double l, double h)
            {
                // Single-channel images, and gains within 0.001 of 1, skip the multiply. The
                // scalar is in BGR order, so blue comes first.
                if (img.Channels() != 3 || (Math.Abs(red - 1) < 0.001 && Math.Abs(blue - 1) < 0.001))
                    return MatUtil.To8BitBgr(img, l, h);
                using var f = new Mat();
                Cv2.Multiply(img, new Scalar(blue, 1, red), f);
                return MatUtil.To8BitBgr(f, l, h);
            }
            // The channel key is the enum name after "Channel", so ChannelR looks up "R".
            return view switch
            {
                ViewKind.ChannelL or ViewKind.ChannelR or ViewKind.ChannelG or ViewKind.ChannelB
                    => MatUtil.To8BitBgr(r.Channels[view.ToString()["Channel".Length..]],
                            r.Channels[view.ToString()["Channel".Length..]].PercentileAll(0.5),
                            r.Channels[view.ToString()["Channel".Length..]].PercentileAll(99.95)),
                ViewKind.Dewarp => Show(r.Stack, lo, hi),
                ViewKind.BestFrame => Show(r.BestFrame, lo, hi),
                ViewKind.Compare => new Func<Mat>(() =>
                {
                    // Both panels use the white point of the sharpened dewarped stack, so
                    // brightness differences come from the stacks rather than from the stretch.
                    using var a = Sharp(r.Classic); using var b = Sharp(r.Stack);
                    double h2 = b.PercentileAll(99.95);
                    using var left = Show(a, lo, h2); using var right = Show(b, lo, h2);
                    var both = new Mat();
                    Cv2.HConcat(new[] { left, right }, both);
                    return both;
                })(),
                _ => new Func<Mat>(() =>
                {
                    // The white point always comes from the sharpened dewarped stack, even when
                    // showing the classic or best image, so switching views keeps one brightness
                    // scale.
                    using var s = Sharp(view == ViewKind.ClassicSharp ? r.Classic
                        : view == ViewKind.BestSharp ? r.Best : r.Stack);
                    using var st = Sharp(r.Stack);
                    return Show(s, lo, st.PercentileAll(99.95));
                })(),
            };
        }
    }
}
