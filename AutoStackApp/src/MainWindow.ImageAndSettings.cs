/*
 * Turns raw frames and stack results into images for the window, and saves, restores and reapplies
 * the user's settings. BuildFrameView stretches a frame to 8-bit BGR and can draw detection
 * overlays on it. MarkMoons annotates the moons strip, and ToBitmap copies any BGR Mat into an
 * Avalonia bitmap. ApplyZoom, Fit and OnWheel all work through ZoomSlider's value. CollectParams
 * reads the controls into a ParamsFile, and ApplyParams writes one back. Saving, loading and
 * SwitchLanguage all run through this pair. The window fields result, shown, videoPath, lo, hi and
 * cts are read here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using OpenCvSharp;
using AutoStack.Pipeline;
using AutoStack.Processing;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using Window = Avalonia.Controls.Window;

namespace AutoStack.App;

/// <summary>
/// Finestra principale: scelta filmato e banda, selezioni, stacking in background,
/// anteprima zoomabile e pannello di affinamento. Tutta la logica pesante sta in
/// AutoStack.Pipeline / AutoStack.Processing; qui solo l'interfaccia e OpenCV per
/// convertire i risultati in immagini da mostrare.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new 8-bit BGR Mat that the caller must dispose, or null for a null frame. A null
    /// surface means auto-detect, and fullFrame suppresses the crop box.
    /// </summary>
    static Mat BuildFrameView(Mat frame, double lo, double hi, bool overlay,
                              bool? surface, FrameStat? stat, bool fullFrame)
    {
        if (frame is null) return null;
        // When the caller passes hi <= lo (for example 0 and 0), the stretch limits come from the
        // frame's own 0.5 and 99.95 percentiles instead.
        if (hi <= lo)
        {
            lo = MatUtil.PercentileAll(frame, 0.5);
            hi = MatUtil.PercentileAll(frame, 99.95);
        }
        var img = MatUtil.To8BitBgr(frame, lo, hi);
        // Without overlay, the stretched image is returned before any gray conversion or detection
        // work.
        if (!overlay) return img;

        using var gray = MatUtil.ToGray32(frame);
        var font = HersheyFonts.HersheySimplex;

        // A non-null surface argument forces the choice. Only when it is null does
        // LooksLikeSurface decide from the gray image.
        if (surface ?? Planet.LooksLikeSurface(gray))
        {
            var g = new Scalar(0, 200, 0);
            string txt = Localizer.T("superficie (Luna, Sole): tutto il campo");
            if (stat is not null)
            {
                // Marks the tracked position with a 21-pixel cross. The drift is measured from the
                // frame centre: in a 640-wide frame, stat.X 330.4 prints +10.4.
                var c = new Point((int)Math.Round(stat.X), (int)Math.Round(stat.Y));
                Cv2.Line(img, new Point(c.X - 10, c.Y), new Point(c.X + 10, c.Y), g, 1);
                Cv2.Line(img, new Point(c.X, c.Y - 10), new Point(c.X, c.Y + 10), g, 1);
                txt += Localizer.F("   deriva {0:+0.0;-0.0}, {1:+0.0;-0.0} px",
                           stat.X - frame.Width / 2.0, stat.Y - frame.Height / 2.0);
            }
            Cv2.PutText(img, txt, new Point(8, 22), font, 0.55, g, 1, LineTypes.AntiAlias);
            return img;
        }

        var sel = Planet.Detect(gray);
        // Any detection result that is not a PlanetGeometry gets a red message, and no circle is
        // drawn.
        if (sel is not PlanetGeometry p)
        {
            Cv2.PutText(img, Localizer.T("pianeta non trovato"),
                        new Point(8, 22), font, 0.6, new Scalar(0, 0, 255), 1, LineTypes.AntiAlias);
            return img;
        }
        // The disk counts as off-field when it reaches within 2 px of the left or top edge, or
        // past Width-3 or Height-3. Example: radius 100 at X 101 gives 101-100 = 1 < 2, so it is
        // drawn red.
        bool off = p.X - p.Radius < 2 || p.Y - p.Radius < 2 ||
                   p.X + p.Radius > img.Width - 3 || p.Y + p.Radius > img.Height - 3;
        var col = off ? new Scalar(0, 0, 255) : new Scalar(0, 200, 0);
        var ctr = new Point((int)Math.Round(p.X), (int)Math.Round(p.Y));
        Cv2.Circle(img, ctr, (int)Math.Round(p.Radius), col, 1, LineTypes.AntiAlias);
        Cv2.Line(img, new Point(ctr.X - 6, ctr.Y), new Point(ctr.X + 6, ctr.Y), col, 1);
        Cv2.Line(img, new Point(ctr.X, ctr.Y - 6), new Point(ctr.X, ctr.Y + 6), col, 1);
        if (!fullFrame)
        {
            // Riquadro del ritaglio attorno al pianeta, limitato al campo
            double m = new StackOptions().CropMargin;
            // The crop margin comes from a freshly built StackOptions, not from the current
            // sliders. If CropMargin were 1.5, a HalfWidth of 120 would give rw 180 and a box 360
            // px wide.
            int rw = (int)Math.Round(p.HalfWidth * m), rh = (int)Math.Round(p.HalfHeight * m);
            // Intersecting with the image rectangle clips the box, so a planet near an edge gets a
            // smaller, one-sided box.
            var box = new Rect(ctr.X - rw, ctr.Y - rh, 2 * rw, 2 * rh) &
                      new Rect(0, 0, img.Width, img.Height);
            var cb = new Scalar(0, 190, 255);
            Cv2.Rectangle(img, box, cb, 1);
            // The label's y is at least 40 so it stays below the status text drawn at y 22.
            Cv2.PutText(img, Localizer.T("ritaglio"), new Point(box.X + 4, Math.Max(box.Y + 16, 40)),
                        font, 0.45, cb, 1, LineTypes.AntiAlias);
        }
        // The label turns red and gains the out-of-field suffix in the same case that colours the
        // circle red.
        string label = Localizer.F("centro {0:0.0}, {1:0.0}  raggio {2:0}",
                           p.X, p.Y, p.Radius) + (off ? Localizer.T("  FUORI CAMPO") : "");
        Cv2.PutText(img, label, new Point(8, 22), font, 0.55, col, 1, LineTypes.AntiAlias);
        return img;
    }

    /// <summary>
    /// Every view other than Preview, Quality and BestFrame counts as a stack view.
    /// </summary>
    static bool IsStackView(ViewKind v)
        => v != ViewKind.Preview && v != ViewKind.Quality && v != ViewKind.BestFrame;

    /// <summary>
    /// Disegna i cerchi delle lune trovate, con il loro numero, sulla striscia
    /// "lune trovate" (pannello singolo o doppio): ogni pannello è largo
    /// img.Width/panels e i centri nel frame sono quelli del campo intero.
    /// </summary>
    static Mat MarkMoons(Mat img, List<(double X, double Y, int Radius)> moons, int panels)
    {
        // Draws on a clone, so the caller's image is unchanged and the returned Mat is a new one
        // to dispose.
        var o = img.Clone();
        int pw = img.Width / panels;
        var col = new Scalar(0, 200, 255);
        // Images wider than 1200 px get doubled stroke width and font size so the marks stay
        // readable.
        int scale = img.Width > 1200 ? 2 : 1;
        for (int pan = 0; pan < panels; pan++)
            for (int i = 0; i < moons.Count; i++)
            {
                var (cx, cy, cr) = moons[i];
                // Each panel is offset by pan*pw, so a moon appears at the same spot in every
                // panel. With width 1600 and 2 panels, pw is 800, and a moon at x 100 is drawn at
                // 100 and at 900.
                var c = new Point((int)Math.Round(cx) + pan * pw, (int)Math.Round(cy));
                // The circle is larger than the moon: radius 2 gives 11, and a radius of 0 still
                // gives the minimum of 9.
                int r = Math.Max(9, cr * 3 + 5);
                Cv2.Circle(o, c, r, col, scale, LineTypes.AntiAlias);
                // Numbers are 1-based list positions, placed at the circle's upper right.
                Cv2.PutText(o, (i + 1).ToString(), new Point(c.X + r + 2, c.Y - r),
                            HersheyFonts.HersheySimplex, 0.45 * scale, col, scale, LineTypes.AntiAlias);
            }
        return o;
    }

    /// <summary>Converte un Mat BGR 8 bit in WriteableBitmap Avalonia (BGRA 8 bit).</summary>
    static WriteableBitmap ToBitmap(Mat bgr8)
    {
        using var bgra = new Mat();
        Cv2.CvtColor(bgr8, bgra, ColorConversionCodes.BGR2BGRA);
        var bmp = new WriteableBitmap(
            new PixelSize(bgra.Width, bgra.Height), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Opaque);
        // The framebuffer lock is released when the method exits, before the bitmap is used
        // elsewhere.
        using var fb = bmp.Lock();
        int h = bgra.Height;
        // The row buffer holds exactly one BGRA row (Width*4 bytes). Copying row by row respects
        // both the Mat's row pointer and the framebuffer's RowBytes, which may include padding.
        var row = new byte[bgra.Width * 4];
        for (int y = 0; y < h; y++)
        {
            Marshal.Copy(bgra.Ptr(y), row, 0, row.Length);
            Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, row.Length);
        }
        return bmp;
    }

    void ApplyZoom()
    {
        // Both axes use the same factor, so the image keeps its aspect ratio.
        ZoomHost.LayoutTransform = new ScaleTransform(ZoomSlider.Value, ZoomSlider.Value);
        ZoomText.Text = $"{ZoomSlider.Value * 100:0}%";
    }

    void Fit()
    {
        if (View.Source is not Bitmap bmp) return;
        var area = Scroller.Bounds.Size;
        // Leaves a 20 px margin and takes the tighter axis. Example: an area of 1000x800 and a
        // 2000x1000 bitmap give min(0.49, 0.78) = 0.49.
        double z = Math.Min((area.Width - 20) / bmp.PixelSize.Width,
                            (area.Height - 20) / bmp.PixelSize.Height);
        // The result is clamped to the slider's range, so very large or tiny images stop at the
        // zoom limits.
        ZoomSlider.Value = Math.Max(ZoomSlider.Minimum, Math.Min(ZoomSlider.Maximum, z));
    }

    void OnWheel(object sender, PointerWheelEventArgs e)
    {
        // Without Ctrl the event is left unhandled, so the wheel still scrolls normally.
        if ((e.KeyModifiers & KeyModifiers.Control) == 0) return;
        // Up multiplies by 1.25 and down by 0.8. Since 1.25*0.8 = 1, one step up then one step
        // down returns to the same zoom unless clamping intervened.
        ZoomSlider.Value = Math.Max(ZoomSlider.Minimum,
            Math.Min(ZoomSlider.Maximum, ZoomSlider.Value * (e.Delta.Y > 0 ? 1.25 : 0.8)));
        e.Handled = true;
    }

    async Task SaveTiff()
    {
        if (result is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.T("Salva stack TIFF 16 bit"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(videoPath) + "_stack.tif",
            DefaultExtension = "tif",
            FileTypeChoices = new[] { new FilePickerFileType("TIFF 16 bit") { Patterns = new[] { "*.tif", "*.tiff" } } }
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        // A colour stack is scaled by the blue and red gains (BGR order, green 1.0) into a
        // temporary Mat, so the file matches the shown balance while result.Stack stays untouched.
        if (result.Stack.Channels() == 3)
        {
            using var balanced = new Mat();
            Cv2.Multiply(result.Stack, new Scalar(BlueSlider.Value, 1.0, RedSlider.Value), balanced);
            // lo and hi pass the current display stretch on to the 16-bit writer.
            OutputWriter.Save(path, balanced, lo, hi, 16);
        }
        else
            OutputWriter.Save(path, result.Stack, lo, hi, 16);
        Log(Localizer.F("Salvato {0}", path));
    }

    async Task SavePng()
    {
        if (shown is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Localizer.T("Salva immagine"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(videoPath) + "_" +
                CurrentView.ToString().ToLowerInvariant() + ".png",
            DefaultExtension = "png",
            FileTypeChoices = new[] { new FilePickerFileType("PNG") { Patterns = new[] { "*.png" } } }
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        // Writes the displayed 8-bit image, including any overlays, not the float stack.
        Cv2.ImWrite(path, shown);
        Log(Localizer.F("Salvato {0}", path));
    }

    // ------------------------------------------------------- parametri salvabili

    /// <summary>Istantanea dei parametri (stacking, sharpening e campo) da salvare.</summary>
    ParamsFile CollectParams() => new()
    {
        Video = Path.GetFileName(videoPath),
        Saved = DateTime.Now,
        Stacking = new ParamsFile.StackingParams
        {
            Target = SelectedTarget.ToString(),
            FromFrame = RangeFirst + 1,
            ToFrame = RangeLast + 1,
            KeepPercent = KeepSlider.Value,
            RefPercent = RefSlider.Value,
            Iterations = (int)IterSlider.Value,
            MaxDispPercent = DispSlider.Value,
            Scale = ScaleSlider.Value,
            LocalSelection = LocalCheck.IsChecked ?? false,
            Comparison = CompareCheck.IsChecked ?? false,
            FullFrame = FullFrameCheck.IsChecked ?? false,
            AlignChannels = AlignRgbCheck.IsChecked ?? false,
            WhiteBalance = WbCheck.IsChecked ?? false
        },
        Sharpening = new ParamsFile.SharpeningParams
        {
            DeconvRadius = DeconvSlider.Value,
            DeconvIterations = (int)DeconvItSlider.Value,
            DetailScale = ScaleDetailSlider.Value,
            Wavelets = SharpenAmounts(),
            Denoise = DenoiseSlider.Value,
            Saturation = SatSlider.Value,
            Red = RedSlider.Value,
            Blue = BlueSlider.Value,
            Gamma = GammaSlider.Value,
            LuminanceOnly = LumOnlyCheck.IsChecked ?? false,
            ProtectLimb = LimbCheck.IsChecked ?? false
        }
    };

    void SaveParams()
    {
        // Without an open video there is nowhere to save. The file location is derived from the
        // video path.
        if (videoPath is null) return;
        var path = ParamsFile.PathFor(videoPath);
        try
        {
            CollectParams().Save(path);
            Log(Localizer.F("Parametri salvati in {0}", path));
        }
        catch (Exception ex) { Log(Localizer.F("ERRORE salvataggio parametri: {0}", ex.Message)); }
    }

    async Task PickParams()
    {
        var file = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.T("Carica parametri"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(Localizer.T("Parametri TaraStack")) { Patterns = new[] { "*" + ParamsFile.Extension, "*" + ParamsFile.OldExtension } } }
        });
        // Takes the first picked file that has a local path. A cancelled picker gives an empty
        // list, so path stays null and nothing loads.
        var path = file.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p is not null);
        if (path is not null) LoadParams(path);
    }

    void LoadParams(string path)
    {
        ParamsFile p;
        // A read failure is only logged, and every control keeps its current value.
        try { p = ParamsFile.Load(path); }
        catch (Exception ex) { Log(Localizer.F("ERRORE lettura parametri: {0}", ex.Message)); return; }
        ApplyParams(p);
        Log(Localizer.F("Parametri caricati da {0} (salvati il {1:g})", path, p.Saved));
    }

    /// <summary>Imposta filtri di campo, sliders di stacking e sharpening dal file.</summary>
    void ApplyParams(ParamsFile p)
    {
        ParamsFile.StackingParams st = p.Stacking;
        // An unknown target name leaves the combo as it is. The index assumes the combo items
        // follow the enum order.
        if (Enum.TryParse(st.Target, out TargetKind tk))
            TargetCombo.SelectedIndex = (int)tk;
        // The frame range is applied only when the file names the same video (case-insensitive)
        // and the range is valid 1-based. To is set first so From can be capped by it.
        if (videoPath is not null &&
            string.Equals(p.Video, Path.GetFileName(videoPath), StringComparison.OrdinalIgnoreCase) &&
            st.ToFrame >= st.FromFrame && st.FromFrame >= 1)
        {
            ToSlider.Value = Math.Min(ToSlider.Maximum, st.ToFrame - 1);
            FromSlider.Value = Math.Min(ToSlider.Value, st.FromFrame - 1);  // From non oltre To
        }
        KeepSlider.Value = st.KeepPercent;
        RefSlider.Value = st.RefPercent;
        IterSlider.Value = st.Iterations;
        DispSlider.Value = st.MaxDispPercent;
        ScaleSlider.Value = st.Scale;
        LocalCheck.IsChecked = st.LocalSelection;
        CompareCheck.IsChecked = st.Comparison;
        FullFrameCheck.IsChecked = st.FullFrame;
        AlignRgbCheck.IsChecked = st.AlignChannels;
        WbCheck.IsChecked = st.WhiteBalance;

        ParamsFile.SharpeningParams s = p.Sharpening;
        DeconvSlider.Value = s.DeconvRadius;
        DeconvItSlider.Value = s.DeconvIterations;
        ScaleDetailSlider.Value = s.DetailScale;
        // The wavelet amounts are applied only when exactly four are present; otherwise the four
        // sliders keep their values.
        if (s.Wavelets is { Length: 4 })
        {
            Sharp1.Value = s.Wavelets[0];
            Sharp2.Value = s.Wavelets[1];
            Sharp3.Value = s.Wavelets[2];
            Sharp4.Value = s.Wavelets[3];
        }
        DenoiseSlider.Value = s.Denoise;
        SatSlider.Value = s.Saturation;
        RedSlider.Value = s.Red;
        BlueSlider.Value = s.Blue;
        GammaSlider.Value = s.Gamma;
        LumOnlyCheck.IsChecked = s.LuminanceOnly;
        LimbCheck.IsChecked = s.ProtectLimb;
        // Refreshes the text labels for the values just written.
        UpdateLabels();
    }

    /// <summary>Riapre la finestra nella nuova lingua: i filmati aperti e i parametri
    /// correnti vengono riproposti, lo stacking va rifatto.</summary>
    void SwitchLanguage(bool english)
    {
        if (english == Localizer.English) return;     // nessun cambio reale
        if (cts is not null)                  // stacking in corso: niente rifacimenti
        {
            // Language changes are refused while cts is set, and the combo is put back to the
            // active language.
            LangCombo.SelectedIndex = Localizer.English ? 1 : 0;   // ripristina l'elenco
            return;
        }
        Localizer.English = english;
        Localizer.Saved = english ? "en" : "it";
        // The RGB file set takes precedence over the single video path, and with neither, the new
        // window opens empty.
        var files = rgbFiles is not null ? rgbFiles.Select(f => f.Path).ToList()
                  : videoPath is not null ? new List<string> { videoPath }
                  : null;
        // Parameters are captured before this window closes, because the new window starts from
        // its own defaults.
        var prm = videoPath is not null ? CollectParams() : null;
        var win = new MainWindow(Array.Empty<string>())
        {
            Width = Width,
            Height = Height,
            Position = Position,
            WindowState = WindowState,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        // Once the new window is open, it reopens the files and then applies the captured
        // parameters with openingVideo raised. The finally block lowers the flag even if applying
        // throws.
        if (files is not null)
            win.Opened += async (_, _) => { await win.OpenFiles(files); win.openingVideo = true; try { win.ApplyParams(prm); } finally { win.openingVideo = false; } win.Log(Localizer.T("Lingua cambiata: filmato e parametri riaperti, lo stacking va rifatto.")); };
        // The desktop lifetime is pointed at the new window before this one closes.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.MainWindow = win;
        win.Show();
        Close();
    }

    void ResetSharpen()
    {
        var d = new StackOptions();
        Sharp1.Value = d.Sharpen[0]; Sharp2.Value = d.Sharpen[1];
        Sharp3.Value = d.Sharpen[2]; Sharp4.Value = d.Sharpen[3];
        DenoiseSlider.Value = d.Denoise;
        SatSlider.Value = d.Saturation;
        // Red and blue return to a neutral 1.0. Deconvolution 0 falls under the 0.05 threshold, so
        // its label reads as off.
        RedSlider.Value = 1.0; BlueSlider.Value = 1.0;
        DeconvSlider.Value = 0.0;                  // Deconv default: spenta
        DeconvItSlider.Value = d.DeconvIterations;
        ScaleDetailSlider.Value = d.SharpenBase;
        LumOnlyCheck.IsChecked = d.SharpenLuminanceOnly;
        LimbCheck.IsChecked = d.ProtectLimb;
        GammaSlider.Value = d.Gamma;
    }

    void UpdateLabels()
    {
        var ic = CultureInfo.CurrentCulture;
        KeepText.Text = $"{KeepSlider.Value:0}%";
        // Sliders hold 0-based frame indices; the labels show them 1-based.
        FromText.Text = $"{FromSlider.Value + 1:0}";
        ToText.Text = $"{ToSlider.Value + 1:0}";
        RefText.Text = $"{RefSlider.Value:0}%";
        IterText.Text = $"{IterSlider.Value:0}";
        DispText.Text = DispSlider.Value.ToString("0.0", ic) + "%";
        ScaleText.Text = ScaleSlider.Value.ToString("0.0", ic) + "x";
        DeconvText.Text = DeconvSlider.Value < 0.05 ? Localizer.T("spenta") : DeconvSlider.Value.ToString("0.0", ic) + " px";
        DeconvItText.Text = $"{DeconvItSlider.Value:0}";
        ScaleDetailText.Text = ScaleDetailSlider.Value.ToString("0.0", ic) + " px";
        Sharp1Text.Text = Sharp1.Value.ToString("0.0", ic);
        Sharp2Text.Text = Sharp2.Value.ToString("0.0", ic);
        Sharp3Text.Text = Sharp3.Value.ToString("0.0", ic);
        Sharp4Text.Text = Sharp4.Value.ToString("0.00", ic);
        DenoiseText.Text = DenoiseSlider.Value.ToString("0.00", ic);
        SatText.Text = SatSlider.Value.ToString("0.00", ic);
        GammaText.Text = GammaSlider.Value.ToString("0.00", ic);
        RedText.Text = RedSlider.Value.ToString("0.00", ic);
        BlueText.Text = BlueSlider.Value.ToString("0.00", ic);
    }

    void Log(string msg)
    {
        // Appends a timestamped line, and moving the caret to the end keeps the newest entry in
        // view.
        LogBox.Text += $"{DateTime.Now:HH:mm:ss}  {msg}{Environment.NewLine}";
        LogBox.CaretIndex = LogBox.Text.Length;
    }
}
