using System.Diagnostics;
using OpenCvSharp;
using AutoStack.Processing;

namespace AutoStack.Pipeline;

/// <summary>
/// Three AS!4 stacks (red, green, blue) aligned to each other. Each channel is stacked
/// from its own movie, then the channels are brought onto the green one and composed.
/// </summary>
public sealed class RgbPipeline
{
    /// <summary>
    /// Per-run settings; each channel run gets a modified copy so these stay as the caller set
    /// them.
    /// </summary>
    private readonly StackOptions opt;
    private readonly IProgress<StackProgress>? progress;
    private readonly CancellationToken cancel;

    public RgbPipeline(StackOptions options, IProgress<StackProgress>? progress = null,
                       CancellationToken cancel = default)
    {
        opt = options ?? new StackOptions();
        this.progress = progress;
        this.cancel = cancel;
    }

    public StackResult Run(RgbInput input)
    {
        if (!input.IsComplete)
            throw new ArgumentException(L.T("Servono almeno i filmati R, G e B."));
        var sw = Stopwatch.StartNew();

        // Each channel is stacked over its whole movie with per-run colour steps off, since
        // composition, alignment and white balance happen once on the merged result.
        var sub = opt.Clone();
        sub.Comparison = false;          // below, we compose the three channels ourselves
        sub.AlignChannels = false;
        sub.WhiteBalance = false;        // handled below, on the composite
        sub.FirstFrame = 0;
        sub.LastFrame = -1;

        var chans = input.Channels().ToList();
        var stacks = new Dictionary<string, Mat>();           // kept for the comparison set
        var result = new StackResult();
        try
        {
            for (int i = 0; i < chans.Count; i++)
            {
                var (name, path) = chans[i];
                // Copied into a local so the lambda captures this iteration's index rather than
                // the loop variable.
                int offset = i;                               // "R:" as a prefix of every stage
                var part = new Relay(progress,
                    s => new StackProgress($"{name}: {s.Stage}",
                                           (offset + s.Fraction) / chans.Count));
                using var r = new StackPipeline(sub, part, cancel).Run(path, null);
                using (var gray32 = r.Stack.ToGray32())
                    stacks[name] = gray32.Clone();
                result.FramesRead += r.FramesRead;
                result.FramesValid += r.FramesValid;
                result.KeptFrames += r.KeptFrames;
                result.RefFrames += r.RefFrames;
                result.LocalDisplacementP95.AddRange(r.LocalDisplacementP95);
                result.Confidence.AddRange(r.Confidence);
                if (name == "G")   // the geometry comes from here: the rest gets aligned on it
                {
                    // Geometry and frame list are taken from G only; counters and per-frame lists
                    // above are summed across all channels.
                    result.Radius = r.Radius; result.CropSize = r.CropSize;
                    result.Scale = r.Scale; result.MaxDisp = r.MaxDisp;
                    result.Frames.AddRange(r.Frames);
                }
            }

            progress?.Report(new StackProgress(L.T("composizione"), 0.0));

            // 1. Align R and B to G (same size first). No exotic scales: a few pixels.
            int w = stacks.Values.Max(m => m.Width), h = stacks.Values.Max(m => m.Height);
            foreach (string n in stacks.Keys.ToList())
            {
                // Every stack is grown to the largest width and height, centred, so ECC and Merge
                // see equal sizes.
                var padded = PadTo(stacks[n], w, h);
                // The old Mat is released before its slot is replaced; the finally block only
                // frees what is still in the dictionary.
                stacks[n].Dispose();
                stacks[n] = padded;
            }
            // G is the reference and is never warped; L is aligned too when present but its shift
            // is not recorded.
            foreach (string n in new[] { "R", "B", "L" }.Where(stacks.ContainsKey))
            {
                var aligned = AlignTo(stacks["G"], stacks[n], out var shift);
                stacks[n].Dispose();
                stacks[n] = aligned;
                if (n == "B") result.ShiftB = shift;
                if (n == "R") result.ShiftR = shift;
            }

            // 2. Compose the three colour images.
            var rgb = new Mat();
            // OpenCV expects BGR order, so blue goes first and red last.
            Cv2.Merge(new[] { stacks["B"], stacks["G"], stacks["R"] }, rgb);

            // 3. White balance on the composite, on the disc's median (not limb-darkened):
            //    here we find the real cast of the scene, not the known filter coefficients.
            using (var gray = rgb.ToGray32())
            using (var disk = Planet.Mask(gray, out _))
            {
                // With no disc found, or balance turned off, the composite keeps its raw channel
                // levels.
                if (disk != null && opt.WhiteBalance)
                {
                    var wb = ColorTools.ComputeWhiteBalance(rgb, disk);
                    result.WhiteBalanceGains = wb.Gains;
                    var balanced = ColorTools.Apply(rgb, wb);
                    rgb.Dispose(); rgb = balanced;
                }

                // 4. Luminance from the L channel (disc mean brought in line with RGB).
                if (stacks.ContainsKey("L"))
                {
                    var fused = ApplyLuminance(rgb, stacks["L"], disk);
                    rgb.Dispose(); rgb = fused;
                }

                result.Stack = rgb;

                // Quality of the composite (deeper interior: the limb here is the sum of three)
                if (disk != null)
                {
                    // The mask is shrunk so the bright limb, where three slightly offset edges add
                    // up, does not inflate the score.
                    using var inner = Planet.Erode(disk, 7);
                    // Sharpness is measured on the grey image taken before balance and luminance,
                    // at three scales, scaled by 1e5 and rounded to two decimals.
                    result.Sharpness["rgb"] = new[] { 1.5, 2.5, 4.0 }.Select(s =>
                        Math.Round(Quality.Sharpness(gray, inner, s) * 1e5, 2)).ToArray();
                }
            }

            result.Sharpened = Finishing.Apply(result.Stack, opt);
            // Clones are returned because every Mat in the dictionary is disposed in the finally
            // block.
            result.BestFrame = stacks["G"].Clone();          // for reference/comparisons
            foreach (var kv in stacks) result.Channels[kv.Key] = kv.Value.Clone();
            result.Source = "RGB: " + string.Join(" + ",
                chans.Select(c => $"{c.Item1}={Path.GetFileName(c.Item2)}"));
        }
        finally
        {
            foreach (var m in stacks.Values) m.Dispose();
        }

        result.Seconds = sw.Elapsed.TotalSeconds;
        progress?.Report(new StackProgress(L.T("fatto"), 1.0));
        return result;
    }

    private static Mat PadTo(Mat m, int w, int h)
    {
        // Odd padding puts the extra pixel on the bottom or right: a difference of 5 gives 2 above
        // and 3 below.
        int padX = w - m.Width, padY = h - m.Height;
        var dst = new Mat();
        Cv2.CopyMakeBorder(m, dst, padY / 2, padY - padY / 2, padX / 2, padX - padX / 2,
                           BorderTypes.Replicate);
        return dst;
    }

    /// <summary>Brings <paramref name="img"/> onto <paramref name="reference"/> with ECC
    /// (translation + slight rotation): filter channels have different refraction.</summary>
    private static Mat AlignTo(Mat reference, Mat img, out (double X, double Y) shift)
    {
        using var tmplN = Normalized(reference);
        using var imgN = Normalized(img);
        // Starts from the identity, so an image already in place needs no correction.
        using var warp = Mat.Eye(2, 3, MatType.CV_32F).ToMat();
        try
        {
            Cv2.FindTransformECC(tmplN, imgN, warp, MotionTypes.Euclidean,
                                 new TermCriteria(CriteriaTypes.Count | CriteriaTypes.Eps, 200, 1e-5), null, 1);
        }
        catch (OpenCVException)
        {
            // When ECC throws, a pure translation replaces the Euclidean fit and rotation stays
            // zero.
            var (dx, dy) = Aligner.Shift(reference, img, 2.0);
            warp.Set(0, 2, (float)dx); warp.Set(1, 2, (float)dy);
        }
        // Reported shift is the translation column of the warp matrix.
        shift = (warp.At<float>(0, 2), warp.At<float>(1, 2));
        var dst = new Mat();
        // WarpInverseMap is needed because ECC's warp maps reference coordinates into img.
        Cv2.WarpAffine(img, dst, warp, img.Size(), InterpolationFlags.Cubic | InterpolationFlags.WarpInverseMap,
                       BorderTypes.Replicate);
        return dst;
    }

    /// <summary>Normalises for ECC: alignment doesn't require identical levels.</summary>
    private static Mat Normalized(Mat m)
    {
        using var blur = m.Blur(1.5);
        double lo = blur.Percentile(1.0), hi = blur.Percentile(99.8);
        var dst = new Mat();
        // Maps the 1st percentile to 0 and the 99.8th to 1: lo 10 and hi 210 send 110 to 0.5; the
        // floor on the range keeps a flat image from dividing by zero.
        blur.ConvertTo(dst, MatType.CV_32F, 1.0 / Math.Max(1e-9, hi - lo), -lo / Math.Max(1e-9, hi - lo));
        return dst;
    }

    /// <summary>Brings the disc <paramref name="color"/> (BGR) to the key of luminance
    /// stack <paramref name="lum"/> by multiplying by the luminance ratio, channel by channel.</summary>
    private static Mat ApplyLuminance(Mat color, Mat lum, Mat? disk)
    {
        using var gray = color.ToGray32();
        double rgbMean = MatUtil.Mean(gray, disk);
        double lumMean = MatUtil.Mean(lum, disk);
        using var lumScaled = new Mat();
        // The luminance is scaled so its disc mean equals the colour image's; a zero or negative L
        // mean leaves it unscaled.
        lum.ConvertTo(lumScaled, MatType.CV_32F, lumMean > 0 ? rgbMean / lumMean : 1.0);
        // The floor is 0.1% of the near-peak grey level: a 99.5th percentile of 0.8 gives 0.0008.
        double eps = 1e-3 * Math.Max(1e-9, gray.Percentile(99.5));
        using var lumSafe = new Mat();
        Cv2.Max(gray, eps, lumSafe);                         // avoid dividing by zero
        using var ratio = new Mat();
        Cv2.Divide(lumScaled, lumSafe, ratio);
        Cv2.Min(ratio, 4.0, ratio);                          // don't blow up noise
        using var ratio3 = new Mat();
        // The same ratio multiplies B, G and R, so hue is kept while brightness follows L.
        Cv2.Merge(new[] { ratio, ratio, ratio }, ratio3);
        var dst = new Mat();
        Cv2.Multiply(color, ratio3, dst);
        return dst;
    }

    private sealed class Relay : IProgress<StackProgress>
    {
        private readonly IProgress<StackProgress>? target;
        private readonly Func<StackProgress, StackProgress> map;
        public Relay(IProgress<StackProgress>? target, Func<StackProgress, StackProgress> map)
        { this.target = target; this.map = map; }
        /// <summary>
        /// A null target drops reports; map runs only when there is one.
        /// </summary>
        public void Report(StackProgress value) => target?.Report(map(value));
    }
}
