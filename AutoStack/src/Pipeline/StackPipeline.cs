using System.Collections.Concurrent;
using System.Diagnostics;
using AutoStack.IO;
using AutoStack.Processing;
using OpenCvSharp;

namespace AutoStack.Pipeline;

/// <summary>The full co-stacking pipeline, exposed phase by phase.</summary>
public sealed class StackPipeline
{
    private readonly StackOptions opt;
    private readonly IProgress<StackProgress>? progress;
    private readonly CancellationToken cancel;
    private readonly Func<IFlowEstimator> flowFactory;

    public StackPipeline(StackOptions options, IProgress<StackProgress>? progress = null,
        CancellationToken cancel = default, Func<IFlowEstimator>? flowFactory = null)
    {
        // A null options argument falls back to defaults.
        opt = options ?? new StackOptions();
        this.progress = progress;
        this.cancel = cancel;
        this.flowFactory = flowFactory ?? (() => new LucasKanadeGridFlow());
    }

    private ParallelOptions Par => new()
    {
        MaxDegreeOfParallelism = opt.MaxThreads > 0 ? opt.MaxThreads : Environment.ProcessorCount,
        CancellationToken = cancel,
    };

    // Output shape: the final result can be supersampled by `scale`, while the
    // registration, the deformation field and the quality maps stay at the native
    // resolution of the crop.
    private Size cropShape, outShape;
    private double scale = 1.0;
    private bool surface;
    private double targetRadius;
    private Size qShape;
    private Mat? anchorSmall;     // quarter-resolution first frame, surface drift anchor
    private Mat? outGridX, outGridY;

    private void Report(string stage, double f)
    {
        if (Profile)
            ProfileStage(stage);
        // Progress is clamped to the range 0 to 1.
        progress?.Report(new StackProgress(L.T(stage), Math.Max(0, Math.Min(1, f))));
    }

    /// <summary>Per-stage profile: with AUTOSTACK_PROFILE=1 the stopwatch stops on every stage
    /// change and writes the duration of the finished stage on stderr.</summary>
    private static readonly bool Profile =
        Environment.GetEnvironmentVariable("AUTOSTACK_PROFILE") == "1";
    private readonly Stopwatch profWatch = new();
    private string? profStage;

    private void ProfileStage(string stage)
    {
        lock (profWatch)
        {
            // Repeated reports of the same stage do not restart the timer, so the time printed
            // covers the whole stage.
            if (stage == profStage)
                return;
            if (profStage is not null)
                Console.Error.WriteLine($"[profilo] {profStage,-18} {profWatch.Elapsed.TotalSeconds,7:0.0} s");
            profStage = stage;
            profWatch.Restart();
        }
    }

    /// <summary>Measures every frame (the slowest step) without stacking. Run it once in a
    /// background thread, then pass the analysis to <see cref="Run"/>, which reuses it.</summary>
    public FrameAnalysis Analyze(string path)
    {
        using IFrameSource source = FrameSource.Open(path);
        List<FrameInfo> infos = Analyze(source, out int read);
        var analysis = new FrameAnalysis { Path = path, FramesRead = read, Surface = surface };
        analysis.Frames.AddRange(infos.Select(ToStat));
        return analysis;
    }

    private static FrameStat ToStat(FrameInfo i) => new()
    {
        Index = i.Index, X = i.Geo.X, Y = i.Geo.Y, Radius = i.Geo.Radius,
        HalfWidth = i.Geo.HalfWidth, HalfHeight = i.Geo.HalfHeight, Quality = i.Quality,
    };

    private static FrameInfo FromStat(FrameStat s) => new()
    {
        Index = s.Index, Quality = s.Quality,
        Geo = new PlanetGeometry(s.X, s.Y, s.Radius, s.HalfWidth, s.HalfHeight),
    };

    /// <summary>Runs the whole pipeline: registration, quality measurement, selection,
    /// accumulation in the reference frame, dewarping, colour, sharpening and metrics.
    /// It reuses the analysis if it matches the path and, for an explicit target, its
    /// surface mode; otherwise it measures the frames again.</summary>
    public StackResult Run(string path, FrameAnalysis? analysis = null)
    {
        var watch = Stopwatch.StartNew();
        var res = new StackResult();

        using IFrameSource source = FrameSource.Open(path);
        res.Source = source.Description;

        List<FrameInfo> infos;
        int read;
        // With Auto the analysis keeps the mode it detected; an explicit target must
        // match the mode the analysis was made in.
        bool modeOk = opt.Target == TargetKind.Auto
            || (opt.Target == TargetKind.Surface) == analysis?.Surface;
        if (analysis is not null && modeOk &&
            string.Equals(analysis.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            infos = analysis.Frames.Select(FromStat).ToList();
            read = analysis.FramesRead;
            surface = analysis.Surface;
        }
        else
        {
            infos = Analyze(source, out read);
        }

        int last = opt.LastFrame < 0 ? int.MaxValue : opt.LastFrame;
        // A negative LastFrame means no upper limit.
        var detect = infos.Where(i => i.Index >= opt.FirstFrame && i.Index <= last).ToList();
        res.FramesRead = read;
        res.FramesValid = detect.Count;
        res.Surface = surface;
        if (detect.Count < 5)
            throw new InvalidOperationException(L.T(surface
                ? "Troppo pochi fotogrammi allineabili."
                : "Pianeta non trovato in abbastanza fotogrammi."));

        double r = Median(detect.Select(i => i.Geo.Radius));
        Size sq = CropShape(detect, source.Width, source.Height);

        res.Radius = r;
        res.CropSize = sq;

        targetRadius = r;
        // The quality grid is one eighth of the crop per side, at least 4 cells.
        qShape = new Size(Math.Max(4, sq.Width / 8), Math.Max(4, sq.Height / 8));
        PrepareOutputGrid(sq);
        res.Scale = scale;

        // Selection: reference frames and kept frames, as fractions of the quality ranking.
        var ranked = detect.OrderByDescending(i => i.Quality).ToList();
        // The reference set has at least MinRefFrames frames and at most every valid frame; the
        // kept set is never smaller than the reference set.
        int nRef = Math.Min(ranked.Count, Math.Max(opt.MinRefFrames, (int)(ranked.Count * opt.RefFraction)));
        int nKeep = Math.Min(ranked.Count, Math.Max(nRef, (int)(ranked.Count * opt.KeepFraction)));
        res.RefFrames = nRef;
        res.KeptFrames = nKeep;
        List<FrameInfo> keep = ranked.Take(nKeep).ToList();

        // "Used" flag: the best of the quality ranking that enter the final stack are
        // those with rank < KeptFrames (consistent with Keep). The non-used frames
        // (below the keep threshold) are those the weighting left out.
        var rankOf = new Dictionary<int, int>();
        for (int k = 0; k < ranked.Count; k++)
            rankOf[ranked[k].Index] = k;
        foreach (FrameInfo info in infos)
        {
            FrameStat stat = ToStat(info);
            if (rankOf.TryGetValue(info.Index, out int rank))
            {
                stat.Rank = rank;
                stat.Used = rank < nKeep;
            }
            res.Frames.Add(stat);
        }

        // There are at least 5 valid frames at this point, so ranked[0] exists.
        double q0 = ranked[0].Quality;
        // Weights are relative to the best frame, so the top frame weighs 1 and the rest are below
        // it. For example, quality 0.5 of the best with power 2 gives 0.25.
        var weight = keep.ToDictionary(i => i.Index, i => Math.Pow(i.Quality / q0, opt.WeightPower));

        // Read inside the try, so a cancel while reading still releases the output grids; the
        // stacks and the mask are declared here so that a cancel or error releases them too.
        var crops = new Dictionary<int, Mat>();
        Mat? refStack = null, bestStack = null, classicStack = null, disk = null;
        try
        {
            crops = LoadCrops(source, keep, sq);
            Func<int, Mat> floatCrop = i => MatUtil.ToFloat(crops[i]);
            int channels = crops[keep[0].Index].Channels();

            Report("riferimento", 0);
            // keep is ordered by quality, so the first nRef entries of any filtered list are the
            // best ones.
            List<int> refFrames = ReferenceFrames(keep, detect, nRef);
            res.RefFrames = refFrames.Count;
            // Two passes: the first aligns to the single best frame, the second to the gray
            // version of that first stack, which is less noisy.
            using (Mat coarse = MatUtil.ToGray32(crops[refFrames[0]]))
                refStack = StackShifted(refFrames, coarse, floatCrop, weight, channels);
            using (Mat refGrayS = NativeGray(refStack))
            {
                Mat refined = StackShifted(refFrames, refGrayS, floatCrop, weight, channels);
                refStack.Dispose();
                refStack = refined;
            }

            // Comparisons: the reference stack and a classic shift-and-add of all kept frames.
            bestStack = opt.Comparison ? refStack.Clone() : null;
            if (opt.Comparison)
                using (Mat classicRef = NativeGray(refStack))
                    classicStack = StackShifted(keep.Select(i => i.Index).ToList(), classicRef, floatCrop, weight, channels);

            res.MaxDisp = opt.MaxDispPixels ?? opt.MaxDispFraction * r;

            Dictionary<int, Mat>? maps = null;
            try
            {
                for (int it = 0; it < opt.Iterations; it++)
                {
                    cancel.ThrowIfCancellationRequested();
                    using Mat refGray = NativeGray(refStack);
                    disk?.Dispose();
                    disk = TargetMask(refGray)
                        ?? throw new InvalidOperationException(L.T("Pianeta non trovato nel riferimento."));

                    Dictionary<int, Mat>? localW = null;
                    if (opt.LocalSelection)
                    {
                        // Quality maps are measured on globally shifted frames only for the first
                        // iteration. Later iterations reuse the maps produced on the dewarped
                        // frames of the previous pass.
                        maps ??= ShiftedQualityMaps(keep, refGray, floatCrop);
                        localW = LocalWeights(keep, maps);
                    }
                    var newMaps = opt.LocalSelection ? new ConcurrentDictionary<int, Mat>() : null;
                    Mat next;
                    try
                    {
                        next = DewarpStack(keep, refGray, disk, floatCrop, weight, channels, it, res, localW, newMaps);
                    }
                    finally { DisposeAll(localW); }

                    refStack.Dispose();
                    refStack = next;
                    // The previous maps are freed only after DewarpStack has used the weights made
                    // from them; the new maps take their place for the next iteration.
                    DisposeAll(maps);
                    maps = newMaps?.ToDictionary(kv => kv.Key, kv => kv.Value);
                }
            }
            finally { DisposeAll(maps); }

            if (scale != 1.0)
            {
                // Colour and metrics run at native resolution, so the supersampled stacks are
                // reduced to the crop shape first.
                refStack = ToNative(refStack)!;
                classicStack = ToNative(classicStack);
                bestStack = ToNative(bestStack);
            }

            Report("finitura", 0);

            // Colour: per-channel alignment, then white balance. Everything is applied to
            // the stack and to the comparisons.
            Mat current = refStack!;
            if (channels == 3)
            {
                if (opt.AlignChannels)
                {
                    Mat aligned = ColorTools.AlignChannels(current, out var shiftB, out var shiftR);
                    current.Dispose();
                    current = aligned;
                    res.ShiftB = shiftB;
                    res.ShiftR = shiftR;
                    // The comparisons are aligned on their own, while white balance reuses the
                    // gains of the main stack so all three stay comparable.
                    classicStack = AlignInPlace(classicStack);
                    bestStack = AlignInPlace(bestStack);
                }
                if (opt.WhiteBalance)
                {
                    ColorTools.WhiteBalance wb = ColorTools.ComputeWhiteBalance(current, disk!);
                    res.WhiteBalanceGains = wb.Gains;
                    current = ApplyWb(current, wb)!;
                    classicStack = ApplyWb(classicStack, wb);
                    bestStack = ApplyWb(bestStack, wb);
                }
            }

            res.Stack = current;
            res.Classic = classicStack;
            res.Best = bestStack;
            res.BestFrame = floatCrop(ranked[0].Index); // best single frame, by quality

            res.Sharpened = Finishing.Apply(current, opt);

            // Faint moons (planet mode only): searched on the lightly blurred stack,
            // before sharpening, with a minimum spacing proportional to the frame size.
            if (!surface)
            {
                using Mat g32 = MatUtil.ToGray32(current);
                using Mat pre = MatUtil.Blur(g32, 1.0);
                foreach (var m in MoonTracker.Find(pre, disk!, r, 4, 12,
                             Math.Max(8, (int)(0.03 * Math.Min(pre.Width, pre.Height))), 0.003, true))
                    res.MoonsFound.Add((m.X, m.Y, m.R));
            }

            // Sharpness at three scales, measured inside the eroded target mask
            using (Mat inner = Planet.Erode(disk!, 7))
            {
                res.Sharpness["dewarp"] = Metric(current, inner);
                if (classicStack is not null)
                    res.Sharpness["classic"] = Metric(classicStack, inner);
                if (bestStack is not null)
                    res.Sharpness["best"] = Metric(bestStack, inner);
            }

            disk!.Dispose();
        }
        catch
        {
            // Only a finished run hands its images on; what a cancel or error leaves is released.
            res.Dispose();
            refStack?.Dispose();
            bestStack?.Dispose();
            classicStack?.Dispose();
            disk?.Dispose();
            throw;
        }
        finally
        {
            foreach (Mat m in crops.Values) m.Dispose();
            outGridX?.Dispose();
            outGridY?.Dispose();
        }

        res.Seconds = watch.Elapsed.TotalSeconds;
        Report("fatto", 1);
        return res;
    }

    /// <summary>The best frames in the centre of the timeline, or the best overall ones if
    /// the centre window holds too few of them.</summary>
    private List<int> ReferenceFrames(List<FrameInfo> keep, List<FrameInfo> range, int nRef)
    {
        var overall = keep.Take(nRef).Select(i => i.Index).ToList();
        double f = opt.RefCenterFraction;
        if (f <= 0 || f >= 1 || range.Count == 0)
            return overall;

        int lo = range.Min(i => i.Index), hi = range.Max(i => i.Index);
        // The window is a fraction f of the index span, centred on its midpoint. For example,
        // indexes 0 to 1000 with f 0.5 give 250 to 750.
        double mid = 0.5 * (lo + hi), half = 0.5 * f * (hi - lo);
        var central = keep.Where(i => Math.Abs(i.Index - mid) <= half).Take(nRef).Select(i => i.Index).ToList();
        // The centre window must hold at least min(nRef, max(5, MinRefFrames/2)) frames, or else
        // the overall best frames are used.
        if (central.Count < Math.Min(nRef, Math.Max(5, opt.MinRefFrames / 2)))
            return overall;
        return central;
    }

    private List<FrameInfo> Analyze(IFrameSource source, out int framesRead)
    {
        try
        {
            return AnalyzeFrames(source, out framesRead);
        }
        finally
        {
            // The anchor belongs to a single analysis; it is cleared even on failure so a later
            // analysis never compares against a stale frame.
            anchorSmall?.Dispose();
            anchorSmall = null;
        }
    }

    private List<FrameInfo> AnalyzeFrames(IFrameSource source, out int framesRead)
    {
        var infos = new ConcurrentBag<FrameInfo>();
        int total = source.FrameCount, idx = 0;

        // Frames are measured in batches processed in parallel.
        var batch = new List<(int I, Mat F)>();
        void Drain()
        {
            Parallel.ForEach(batch, Par, item =>
            {
                using Mat f = item.F;
                FrameInfo? info = surface
                    ? AnalyzeSurfaceFrame(item.I, f, anchorSmall!, opt.QualitySigma)
                    : AnalyzeFrame(item.I, f, opt.QualitySigma);
                if (info is not null)
                    infos.Add(info.Value);
            });
            batch.Clear();
            Report("analisi", total > 0 ? (double)idx / total : 0);
        }

        try
        {
            foreach (Mat frame in source.ReadFrames())
            {
                // The first frame settles whether this is a planet at a telescope or a
                // wide lunar/solar field: with Target Auto the field shape decides.
                if (idx == 0)
                {
                    using Mat firstGray = MatUtil.ToGray32(frame);
                    surface = opt.Target == TargetKind.Surface
                        || (opt.Target == TargetKind.Auto && Planet.LooksLikeSurface(firstGray));
                    if (surface)
                        anchorSmall = Quarter(firstGray);
                }
                batch.Add((idx++, frame));
                // Checked once the frame is in the batch, so a cancel releases it with the rest.
                cancel.ThrowIfCancellationRequested();
                // Batching caps how many decoded frames are held in memory at once at 64.
                if (batch.Count >= 64)
                    Drain();
            }

            if (batch.Count > 0)
                Drain();
        }
        catch
        {
            // On cancel or error the frames still in the batch are released; disposing one that
            // was already measured does nothing.
            foreach (var item in batch)
                item.F.Dispose();
            throw;
        }

        framesRead = idx;
        // Parallel adds arrive out of order; sorting by index restores the timeline.
        return infos.OrderBy(i => i.Index).ToList();
    }

    private static FrameInfo? AnalyzeFrame(int index, Mat frame, double qSigma)
    {
        PlanetGeometry? geo;
        using (Mat g32 = MatUtil.ToGray32(frame))
        {
            // Wide frames are detected at half size for speed.
            if (g32.Width > 1000)
            {
                // Detection on a half-resolution copy: it is only an estimate of the
                // centre and radius, which does not need the native size.
                using var half = new Mat();
                Cv2.PyrDown(g32, half);
                PlanetGeometry? gDown = Planet.Detect(half);
                // Centre, radius and half-sizes measured at half resolution are scaled back to
                // native pixels.
                geo = gDown?.Scaled(2.0, 0.5);
            }
            else
            {
                geo = Planet.Detect(g32);
            }
            if (geo is null)
                return null;
            PlanetGeometry g = geo.Value;
            // Square side of 2.2 radii around the centre, and a mask of 0.85 radii, so that the
            // limb edge does not inflate the sharpness measure.
            int r = (int)Math.Round(g.Radius * 2.2);
            using Mat crop = new();
            Cv2.GetRectSubPix(g32, new Size(r, r), new Point2f((float)g.X, (float)g.Y), crop);
            using Mat m = Planet.Disk(crop.Size(), r / 2.0, r / 2.0, 0.85 * g.Radius);
            return new FrameInfo { Index = index, Geo = g, Quality = Quality.Sharpness(crop, m, qSigma) };
        }
    }

    /// <summary>Blurred copy at one quarter of the resolution, for the fast drift measure.</summary>
    private static Mat Quarter(Mat gray)
    {
        using var half = new Mat();
        using var q = new Mat();
        Cv2.PyrDown(gray, half);
        Cv2.PyrDown(half, q);
        return MatUtil.Blur(q, 1.0);
    }

    /// <summary>Surface variant of <see cref="AnalyzeFrame"/>: a wide lunar/solar field has
    /// no disk to register, so the drift is measured against the anchor frame (ECC on
    /// quarter-resolution copies) and the sharpness over the whole field.</summary>
    private static FrameInfo? AnalyzeSurfaceFrame(int index, Mat frame, Mat anchor, double qSigma)
    {
        using Mat g = MatUtil.ToGray32(frame);
        using Mat small = Quarter(g);
        double dx, dy;
        using (Mat warp = Mat.Eye(2, 3, MatType.CV_32F).ToMat())
        {
            try
            {
                Cv2.FindTransformECC(anchor, small, warp, MotionTypes.Translation,
                    new TermCriteria(CriteriaTypes.Count | CriteriaTypes.Eps, 60, 1e-3), null, 1);
            }
            catch (OpenCVException)
            {
                // Treated like a frame with no planet: the frame gets no FrameInfo, so it never
                // enters the ranking.
                return null; // unalignable frame: skip it
            }
            // ECC ran on quarter-resolution copies, so the translation is multiplied by 4 to get
            // native pixels.
            dx = warp.At<float>(0, 2) * 4;
            dy = warp.At<float>(1, 2) * 4;
        }
        int w = g.Width, h = g.Height;
        // The surface has no real disk; this radius only scales the window sizes and displacement
        // limits that take the radius as a base.
        double r = 0.25 * Math.Min(w, h); // a quarter of the shorter frame side
        using Mat fieldMask = Planet.FieldMask(g.Size(), Math.Max(4, Math.Min(w, h) / 20));
        return new FrameInfo
        {
            Index = index,
            Quality = Quality.Sharpness(g, fieldMask, qSigma),
            Geo = new PlanetGeometry(w / 2.0 + dx, h / 2.0 + dy, r, w / 2.0, h / 2.0),
        };
    }

    /// <summary>Target mask at the reference resolution: detected planet, or the whole field
    /// in surface mode.</summary>
    private Mat? TargetMask(Mat refGray)
        => surface ? Planet.FieldMask(refGray.Size(), 2) : Planet.Mask(refGray, out _);

    private Size CropShape(List<FrameInfo> infos, int frameW, int frameH)
    {
        if (surface)
        {
            // Field window: twice the 2nd percentile of the distances from the frame
            // edges, so that nearly every frame covers the whole window.
            double mx = Percentile(infos.Select(i => Math.Min(i.Geo.X, frameW - i.Geo.X)), 0.02);
            double my = Percentile(infos.Select(i => Math.Min(i.Geo.Y, frameH - i.Geo.Y)), 0.02);
            // A crop window of twice the smallest edge distance stays inside almost every frame;
            // at least 16 px, at most the frame size.
            int w = Math.Max(16, Math.Min(frameW, 2 * (int)Math.Floor(mx)));
            int h = Math.Max(16, Math.Min(frameH, 2 * (int)Math.Floor(my)));
            // Both sides are rounded down to even numbers, so the crop centres on a whole pixel
            // split.
            return new Size(w - w % 2, h - h % 2);
        }
        if (opt.FullFrame)
            return new Size(frameW - frameW % 2, frameH - frameH % 2);
        double p90w = Percentile90(infos.Select(i => i.Geo.HalfWidth));
        double p90h = Percentile90(infos.Select(i => i.Geo.HalfHeight));
        // Twice the 90th-percentile half-size times the margin, rounded to an even value and
        // clamped to the frame.
        int w2 = Math.Min(frameW, (int)Math.Round(p90w * 2 * opt.CropMargin / 2) * 2);
        int h2 = Math.Min(frameH, (int)Math.Round(p90h * 2 * opt.CropMargin / 2) * 2);
        return new Size(w2 - w2 % 2, h2 - h2 % 2);
    }

    private static double Percentile90(IEnumerable<double> v) => Percentile(v, 0.9);

    private static double Percentile(IEnumerable<double> v, double p)
    {
        var a = v.OrderBy(x => x).ToArray();
        // Nearest rank with the index rounded down, no interpolation: p 0.9 over 11 values takes
        // a[9]. An empty input gives 0.
        return a.Length > 0 ? a[(int)(p * (a.Length - 1))] : 0;
    }

    private Dictionary<int, Mat> LoadCrops(IFrameSource source, List<FrameInfo> keep, Size S)
    {
        Dictionary<int, PlanetGeometry> geos = keep.ToDictionary(k => k.Index, k => k.Geo);
        var crops = new Dictionary<int, Mat>();
        // Reading stops after the highest kept index, so frames past it are never decoded.
        int i = 0, last = keep.Max(k => k.Index);
        try
        {
            foreach (Mat frame in source.ReadFrames())
            {
                // Every frame read is disposed; only the crop of a kept frame survives.
                using (frame)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (geos.TryGetValue(i, out PlanetGeometry g))
                        crops[i] = Planet.Crop(frame, g.X, g.Y, S);
                }
                if (i % 64 == 0)
                    Report("lettura", (double)i / Math.Max(1, last));
                if (++i > last)
                    break;
            }
        }
        catch
        {
            // A cancel releases the crops read so far.
            DisposeAll(crops);
            throw;
        }
        return crops;
    }

    /// <summary>Output shape + sampling grids for supersampling: each output pixel maps to
    /// its position in native crop coordinates.</summary>
    private void PrepareOutputGrid(Size shape)
    {
        cropShape = shape;
        scale = opt.Scale > 1 ? opt.Scale : 1.0;
        outShape = new Size((int)Math.Round(shape.Width * scale), (int)Math.Round(shape.Height * scale));

        (Mat gx, Mat gy) = MatUtil.Grid(outShape);
        outGridX = new Mat();
        outGridY = new Mat();
        // Pixel-centre mapping: output pixel j covers native coordinate (j + 0.5) / scale - 0.5.
        // With scale 2, outputs 0 and 1 map to -0.25 and 0.25, centred on native pixel 0.
        gx.ConvertTo(outGridX, MatType.CV_32F, 1.0 / scale, 0.5 / scale - 0.5);
        gy.ConvertTo(outGridY, MatType.CV_32F, 1.0 / scale, 0.5 / scale - 0.5);
    }

    private Mat? ToNative(Mat? m)
    {
        if (m is null || m.Size() == cropShape)
            return m;
        var res = new Mat();
        Cv2.Resize(m, res, cropShape, 0, 0, InterpolationFlags.Area);
        m.Dispose();
        return res;
    }

    /// <summary>Grayscale version at the native resolution of a stack, for what feeds
    /// registration and selection (it is not influenced by supersampling).</summary>
    private Mat NativeGray(Mat stack)
    {
        Mat g32 = MatUtil.ToGray32(stack);
        if (scale == 1.0)
            return g32;
        Mat res = new();
        Cv2.Resize(g32, res, cropShape, 0, 0, InterpolationFlags.Area);
        g32.Dispose();
        return res;
    }

    // ----------------------------------------------------- deformed accumulation

    /// <summary>Remap at the output resolution: reference grid + global shift + optional
    /// deformation field.</summary>
    private Mat WarpOut(Mat src, double dx, double dy, Mat? fx = null, Mat? fy = null)
    {
        using var grx = new Mat();
        using var gry = new Mat();
        // The global shift is added to the sampling grid, so the source is read at the displaced
        // position rather than pushed forward.
        Cv2.Add(outGridX!, new Scalar(dx), grx);
        Cv2.Add(outGridY!, new Scalar(dy), gry);
        if (fx is not null)
        {
            // In supersampling the flow (computed at the native resolution) is upscaled.
            if (scale == 1.0)
            {
                Cv2.Add(grx, fx, grx);
                Cv2.Add(gry, fy!, gry);
            }
            else
            {
                using var fxS = new Mat();
                using var fyS = new Mat();
                Cv2.Resize(fx, fxS, outShape, 0, 0, InterpolationFlags.Linear);
                Cv2.Resize(fy!, fyS, outShape, 0, 0, InterpolationFlags.Linear);
                Cv2.Add(grx, fxS, grx);
                Cv2.Add(gry, fyS, gry);
            }
        }
        return MatUtil.Remap(src, grx, gry);
    }

    /// <summary>Plain global-shift accumulation at the output resolution. Used for the
    /// reference stack and for the classic comparison.</summary>
    private Mat StackShifted(List<int> frames, Mat refGray, Func<int, Mat> floatCrop,
        Dictionary<int, double> weight, int channels)
    {
        using var sr = new ShiftReference(refGray, surface);
        return Accumulate(frames, outShape, channels, i =>
        {
            using Mat fl = floatCrop(i);
            using Mat gray = MatUtil.ToGray32(fl);
            (double dx, double dy) = sr.Shift(gray);
            return (WarpOut(fl, dx, dy), weight[i], null);
        });
    }

    private Mat DewarpStack(List<FrameInfo> keep, Mat refGray, Mat disk, Func<int, Mat> floatCrop,
        Dictionary<int, double> weight, int channels, int iteration, StackResult res,
        Dictionary<int, Mat>? localWeights, ConcurrentDictionary<int, Mat>? mapsOut)
    {
        using var dw = new Dewarper(refGray, disk, flowFactory(), opt.PreBlur, opt.Smooth, res.MaxDisp,
            surface ? opt.SurfaceEdgeFraction : opt.LimbFraction, opt.Shrink,
            opt.FlowDetailFraction * targetRadius,
            !surface && opt.AlignMoons);
        // The moon count comes from the last iteration's dewarper.
        res.Moons = dw.MoonCount;
        using var sr = new ShiftReference(refGray, surface);
        var disp = new ConcurrentBag<double>();

        int done = 0;
        // When regional selection is active (localWeights), every contribution is
        // modulated by its per-pixel weight map instead of a uniform global weight.
        string stage = $"dewarp {iteration + 1}/{opt.Iterations}";
        Mat stack = Accumulate(keep.Select(k => k.Index).ToList(), outShape, channels, i =>
        {
            Prof.Scope s;

            s = Prof.Time("dw: ritaglio+grigio");
            Mat fl; Mat gray;
            try { fl = floatCrop(i); gray = MatUtil.ToGray32(fl); }
            finally { s.Dispose(); }

            s = Prof.Time("dw: spostamento globale");
            double dx, dy;
            Mat shifted;
            try
            {
                (dx, dy) = sr.Shift(gray);          // coarse, vs the reference
                shifted = MatUtil.Shift(gray, dx, dy);
            }
            finally { s.Dispose(); }

            using (fl) using (gray) using (shifted)
            {
                s = Prof.Time("dw: campo (totale)");
                Mat fx, fy;
                try { dw.Flow(shifted, MatUtil.Mean(shifted, disk), out fx, out fy); }
                finally { s.Dispose(); }
                using (fx) using (fy)
                {
                    // The 95th percentile of flow magnitude inside the target, per frame; its
                    // median becomes the iteration's displacement figure.
                    disp.Add(P95Magnitude(fx, fy, disk));
                    s = Prof.Time("dw: deformazione");
                    Mat warped;
                    try { warped = WarpOut(fl, dx, dy, fx, fy); }
                    finally { s.Dispose(); }

                    if (mapsOut is not null)
                    {
                        s = Prof.Time("dw: mappa qualita'");
                        try
                        {
                            using Mat wg = MatUtil.ToGray32(warped);
                            mapsOut[i] = QualityMap(wg);
                        }
                        finally { s.Dispose(); }
                    }

                    Mat? lw = null;
                    if (localWeights is not null)
                    {
                        lw = new Mat();
                        // Weight maps live on the coarse qShape grid and are upsampled to the
                        // output size for per-pixel weighting.
                        Cv2.Resize(localWeights[i], lw, outShape, 0, 0, InterpolationFlags.Linear);
                    }
                    int n = Interlocked.Increment(ref done);
                    if (n % 16 == 0)
                        Report(stage, (double)n / keep.Count);
                    return (warped, weight[i], lw);
                }
            }
        });
        Prof.Dump(stage);

        res.LocalDisplacementP95.Add(Median(disp));
        res.Confidence.Add(dw.MeanConfidence);
        return stack;
    }

    /// <summary>Weighted accumulation over the output frames, parallel and memory-frugal.</summary>
    /// <param name="produce">Produces, per index, the warped mat + weight + optional
    ///   per-pixel weight (local mode): (warped, weight, weightMap).</param>
    private Mat Accumulate(List<int> frames, Size shape, int channels,
        Func<int, (Mat Warped, double Weight, Mat? LocalWeight)> produce)
    {
        MatType type = MatType.MakeType(MatType.CV_32F, channels);
        var total = new Mat(shape, type, Scalar.All(0));
        var wTotalMap = new Mat(shape, MatType.CV_32F, Scalar.All(0));
        double wTotal = 0;
        bool anyMap = false;
        object gate = new();

        // Two-level reduction: per-thread mats (subtotal and normalization map)
        // accumulated in place, merged under the lock.
        try
        {
            Parallel.ForEach(frames, Par,
                () => (new Mat(shape, type, Scalar.All(0)), new Mat(shape, MatType.CV_32F, Scalar.All(0)), 0.0, false),
                (i, _, local) =>
                {
                    (Mat warped, double w, Mat? lw) = produce(i);
                    using (warped)
                    using (lw)
                    {
                        if (lw is null)
                        {
                            // Uniform-weight path: the subtotal grows in place and the weight sum is a
                            // scalar, so the per-pixel normalisation map of this thread stays
                            // untouched.
                            Cv2.ScaleAdd(warped, w, local.Item1, local.Item1);
                            return (local.Item1, local.Item2, local.Item3 + w, local.Item4);
                        }
                        // The single-channel weight map is replicated into every colour plane so the
                        // per-element multiply matches the frame's channel count.
                        using (Mat wFrame = channels == 1 ? lw.Clone() : Merge(lw, channels))
                        using (Mat tmp = new())
                        {
                            Cv2.Multiply(warped, wFrame, tmp);
                            Cv2.Add(local.Item1, tmp, local.Item1);
                            Cv2.Add(local.Item2, lw, local.Item2);
                            return (local.Item1, local.Item2, local.Item3, true);
                        }
                    }
                },
                local =>
                {
                    lock (gate)
                    {
                        Cv2.Add(total, local.Item1, total);
                        Cv2.Add(wTotalMap, local.Item2, wTotalMap);
                        wTotal += local.Item3;
                        anyMap |= local.Item4;
                    }
                    local.Item1.Dispose();
                    local.Item2.Dispose();
                });
        }
        catch
        {
            // A cancel while accumulating releases the two sums.
            total.Dispose();
            wTotalMap.Dispose();
            throw;
        }

        if (anyMap)
        {
            Cv2.Max(wTotalMap, 1e-9, wTotalMap);
            using Mat wMap = channels == 1 ? wTotalMap.Clone() : Merge(wTotalMap, channels);
            Cv2.Divide(total, wMap, total);
        }
        else
        {
            // Global weights only: one scalar normalisation. The 1e-12 floor avoids division by
            // zero when every weight is zero.
            total.ConvertTo(total, type, 1.0 / Math.Max(1e-12, wTotal));
        }

        wTotalMap.Dispose();
        return total;
    }

    private static Mat Merge(Mat single, int channels)
    {
        var res = new Mat();
        Cv2.Merge(Enumerable.Repeat(single, channels).ToArray(), res);
        return res;
    }

    private static void DisposeAll(Dictionary<int, Mat>? maps)
    {
        if (maps is null)
            return;
        foreach (Mat m in maps.Values)
            m?.Dispose();
    }

    // ------------------------------------------- regional quality (PIPP mode)

    /// <summary>Quality map at reduced resolution: local Laplacian energy normalised by the
    /// squared local mean, over windows proportional to the target radius, resized to
    /// qShape so every frame yields exactly the same grid.</summary>
    /// <remarks>Brightness-invariant like the global Quality.Sharpness, so the maps are
    /// comparable between frames.</remarks>
    private Mat QualityMap(Mat gray)
    {
        // The quality map can receive output-resolution frames, so blur and window sizes are
        // scaled to match.
        double s = (double)gray.Width / cropShape.Width; // output pixels per native pixel (supersampling)
        double win = Math.Max(4, opt.LocalTileFraction * targetRadius) * s;
        using Mat sm = MatUtil.Blur(gray, opt.QualitySigma * s);
        using Mat lap = new();
        Cv2.Laplacian(sm, lap, MatType.CV_32F, 3, 1, 0, BorderTypes.Reflect101);
        using Mat lap2 = lap.Mul(lap, 1.0).ToMat();

        using Mat meanV = MatUtil.Blur(lap2, win);
        using Mat mean = MatUtil.Blur(gray, win);
        Cv2.MinMaxLoc(mean, out _, out double meanMax);
        // Regularising term at 5% of the brightest local mean, squared, keeps dark background
        // regions from giving huge ratios.
        double eps = Math.Pow(0.05 * Math.Max(1e-9, meanMax), 2);
        using Mat den = mean.Mul(mean, 1.0).ToMat();
        Cv2.Add(den, eps, den);
        using Mat map = new();
        Cv2.Divide(meanV, den, map);
        // Reduce to the common grid so all frames have the same tile footprint.
        Mat res = new();
        // All maps share qShape: one cell per 8 native pixels, at least 4, whatever the input
        // size.
        Cv2.Resize(map, res, qShape, 0, 0, InterpolationFlags.Area);
        return res;
    }

    /// <summary>Quality maps of each frame after global registration (aligned grid), to
    /// be fed into <see cref="LocalWeights"/>.</summary>
    private Dictionary<int, Mat> ShiftedQualityMaps(
        List<FrameInfo> keep, Mat refGray, Func<int, Mat> floatCrop)
    {
        using var sr = new ShiftReference(refGray, surface);
        var maps = new ConcurrentDictionary<int, Mat>();
        int done = 0;
        Parallel.ForEach(keep, Par, k =>
        {
            using Mat fl = floatCrop(k.Index);
            using Mat gray = MatUtil.ToGray32(fl);
            (double dx, double dy) = sr.Shift(gray);
            using Mat shifted = MatUtil.Shift(gray, dx, dy);
            maps[k.Index] = QualityMap(shifted);
            int n = Interlocked.Increment(ref done);
            if (n % 32 == 0)
                Report("qualita' locale", (double)n / keep.Count);
        });
        return maps.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>Per-frame weight maps: per cell, frames below the <c>LocalKeep</c> cut of the
    /// quality ranking get zero; the others get their quality relative to the 99th
    /// percentile (capped at 1), raised to the weight power.</summary>
    private Dictionary<int, Mat> LocalWeights(List<FrameInfo> keep, Dictionary<int, Mat> maps)
    {
        int n = keep.Count;
        int plane = qShape.Width * qShape.Height;
        float[][] vals = keep.Select(k => MatUtil.ToFloatArray(maps[k.Index])).ToArray();
        var outs = new float[n][];
        for (int i = 0; i < n; i++)
            outs[i] = new float[plane];

        // LocalKeep is clamped to between 1% and 100% of the frames.
        double keepFrac = Math.Max(0.01, Math.Min(1.0, opt.LocalKeep));
        Parallel.For(0, plane, Par, () => new float[n], (p, _, tmp) =>
        {
            for (int i = 0; i < n; i++)
                tmp[i] = vals[i][p];
            Array.Sort(tmp);
            // Per-cell threshold: with keepFrac 0.25 and 101 frames, the cut is the 75th sorted
            // value, so roughly the best quarter stays.
            float cut = tmp[(int)Math.Floor((1 - keepFrac) * (n - 1))];
            float hi = tmp[(int)Math.Floor(0.99 * (n - 1))];
            for (int i = 0; i < n; i++)
            {
                float q = vals[i][p];
                // Quality is normalised to the 99th percentile instead of the maximum, so one
                // outlier does not shrink every other weight; a non-positive hi gives weight 1.
                outs[i][p] = q < cut ? 0f : (hi <= 0f ? 1f : (float)Math.Pow(Math.Min(1.0, q / hi), opt.WeightPower));
            }
            // The sort buffer is per thread and reused across cells.
            return tmp;
        }, _ => { });

        var res = new Dictionary<int, Mat>();
        for (int i = 0; i < n; i++)
        {
            var m = new Mat(qShape, MatType.CV_32F);
            m.SetArray(outs[i]);
            res[keep[i].Index] = m;
        }
        return res;
    }

    // ------------------------------------------------- color channels (alignment + balance)

    private static Mat? AlignInPlace(Mat? m)
    {
        if (m is null)
            return null;
        Mat res = ColorTools.AlignChannels(m, out _, out _);
        m.Dispose();
        return res;
    }

    private static Mat? ApplyWb(Mat? m, ColorTools.WhiteBalance wb)
    {
        if (m is null)
            return null;
        Mat res = ColorTools.Apply(m, wb);
        m.Dispose();
        return res;
    }

    // ------------------------------------------------------------ diagnostics

    /// <summary>Sharpness at three blur scales, measured inside the mask.</summary>
    private static double[] Metric(Mat img, Mat inner)
    {
        using Mat gReal = MatUtil.ToGray32(img);
        return new[] { 1.5, 2.5, 4.0 }
            .Select(s => Math.Round(Quality.Sharpness(gReal, inner, s) * 100000, 2))
            .ToArray();
    }

    private static double P95Magnitude(Mat fx, Mat fy, Mat mask)
    {
        using var mag = new Mat();
        Cv2.Magnitude(fx, fy, mag);
        return MatUtil.Percentile(mag, 95.0, mask, 2);
    }

    private static double Median(IEnumerable<double> v)
    {
        var a = v.OrderBy(x => x).ToArray();
        // Upper middle for even counts, for example a[2] of 4 values; 0 when empty.
        return a.Length > 0 ? a[a.Length / 2] : 0;
    }

    /// <summary>Global-shift reference: the blurred reference, cropped to a box around the
    /// planet when that box is clearly smaller than the frame.</summary>
    private sealed class ShiftReference : IDisposable
    {
        private readonly Mat refBlur; // refGray (or its ROI), pre-blurred
        private readonly Rect roi;
        private readonly bool whole;

        public ShiftReference(Mat refGray, bool surface)
        {
            var full = new Rect(0, 0, refGray.Width, refGray.Height);
            roi = full;
            if (!surface)
                using (Mat? mask = Planet.Mask(refGray, out _))
                {
                    if (mask is not null)
                    {
                        Rect br = Cv2.BoundingRect(mask);
                        // The margin is at least 24 px or 15% of the planet box, and the crop is
                        // kept only if it is under 80% of the frame area.
                        int margin = Math.Max(24, (int)(0.15 * Math.Max(br.Width, br.Height)));
                        Rect cand = new Rect(br.X - margin, br.Y - margin,
                            br.Width + 2 * margin, br.Height + 2 * margin) & full;
                        if (cand.Width > 0 && cand.Height > 0 &&
                            (double)cand.Width * cand.Height < 0.8 * full.Width * full.Height)
                            roi = cand;
                    }
                }
            // Shift compares against the ROI only, so every frame is cut to the same rectangle.
            whole = roi == full;
            // The ROI is copied so the blur works on contiguous data; the null in whole mode is
            // never used.
            Mat ROI = whole ? null! : new Mat(refGray, roi).Clone();
            try { refBlur = MatUtil.Blur(whole ? refGray : ROI, 2.0); }
            finally { ROI?.Dispose(); }
        }

        public (double Dx, double Dy) Shift(Mat gray)
        {
            Mat ROI = whole ? null! : new Mat(gray, roi).Clone();
            using (ROI)
            using (Mat blurred = MatUtil.Blur(whole ? gray : ROI, 2.0))
                return Aligner.ShiftBlurred(refBlur, blurred);
        }

        public void Dispose() => refBlur.Dispose();
    }

    private struct FrameInfo
    {
        public int Index;
        public PlanetGeometry Geo;
        public double Quality;
    }
}
