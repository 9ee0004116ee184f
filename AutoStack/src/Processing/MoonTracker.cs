/*
 * Builds a list of moon templates once from a blurred reference frame, then moves each frame's
 * flow maps toward each moon's own measured shift. The constructor asks Find for bright compact
 * blobs outside the planet. It keeps those whose template plus search margin fits inside the frame
 * and clones a template for each. Apply blurs each frame with the same sigma and matches every
 * template inside a fixed window. It refines the best match to sub-pixel accuracy with Peak and
 * overwrites the fx/fy maps near the moon with a radial weight. Dispose releases the cloned
 * templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using CvSize = OpenCvSharp.Size;
using CvPoint = OpenCvSharp.Point;
using CvRect = OpenCvSharp.Rect;
using Cv2 = OpenCvSharp.Cv2;
using MatType = OpenCvSharp.MatType;

namespace AutoStack.Processing;

/// Detects moons (small bright blobs) beside the target on the reference
/// frame and re-finds them per frame. Each moon keeps a small template that
/// is frozen at build time; it is re-located by local normalised
/// cross-correlation, and its own shift is blended into the flow maps around
/// its position with a Gaussian falloff.
public sealed class MoonTracker : IDisposable
{
    private sealed class Moon
    {
        public double X, Y;
        public int R;
        public int Half;
        public Mat Template = null!;
    }

    private readonly List<Moon> moons = new();
    private readonly double blur;
    private readonly int search;

    public int Count => moons.Count;

    public MoonTracker(Mat refGray, Mat planetMask, double radius, double maxDisp, double blur, int maxMoons = 8)
    {
        this.blur = blur;
        // The search margin covers twice the expected displacement, with a floor of four pixels:
        // maxDisp 3 gives 6, maxDisp 1 gives 4.
        search = Math.Max(4, (int)Math.Ceiling(2.0 * maxDisp));
        using Mat refBlurred = MatUtil.Blur(refGray, Math.Max(0.8, blur));
        // Detection here uses an 8-sigma threshold, a 2% brightness floor and the raw top-hat
        // response, and keeps an edge band of search + 4 pixels.
        foreach ((double px, double py, int rad, double _) in Find(refBlurred, planetMask, radius, 8.0, maxMoons, search + 4, 0.02, localNoise: false))
        {
            // Three pixels of surrounding sky are added to the blob radius so the template
            // includes its falloff.
            int half = rad + 3;
            int x = (int)Math.Round(px);
            int y = (int)Math.Round(py);
            // Moons whose template plus search window would cross the frame border are dropped, so
            // Apply's window rectangle stays inside any frame of this size.
            if (x - half - search < 0
                || y - half - search < 0
                || x + half + search >= refGray.Width
                || y + half + search >= refGray.Height)
            {
                continue;
            }
            using Mat tpl = new Mat(refBlurred, new CvRect(x - half, y - half, 2 * half + 1, 2 * half + 1));
            // Cloned so the template stays valid after refBlurred is disposed.
            moons.Add(new Moon { X = x, Y = y, R = rad, Half = half, Template = tpl.Clone() });
        }
    }

    /// Bright, compact blob detection outside the dilated planet mask and
    /// away from the frame edge, strongest first. `localNoise` divides the
    /// top-hat response by a local noise map; `false` uses the raw residual.
    public static List<(double X, double Y, int R, double Peak)> Find(
        Mat refB,
        Mat planetMask,
        double radius,
        double sigmas,
        int maxMoons,
        int edge,
        double floor,
        bool localNoise = true)
    {
        var results = new List<(double X, double Y, int R, double Peak)>();
        // The planet mask is grown by a fifth of the radius, at least 5 pixels; radius 50 gives a
        // 21x21 ellipse.
        int bg = Math.Max(5, (int)Math.Round(0.2 * radius));
        using Mat dil = new();
        using (var k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new CvSize(2 * bg + 1, 2 * bg + 1)))
        {
            Cv2.Dilate(planetMask, dil, k);
        }
        using Mat sel = new(refB.Size(), MatType.CV_8U, Scalar.All(0));
        // A frame no wider or taller than twice the edge band leaves no region to search, so the
        // result is empty.
        if (refB.Width <= 2 * edge || refB.Height <= 2 * edge)
        {
            return results;
        }
        using (var roi = new Mat(sel, new CvRect(edge, edge, refB.Width - 2 * edge, refB.Height - 2 * edge)))
        {
            roi.SetTo(Scalar.All(255));
        }
        using (var notDil = new Mat())
        {
            Cv2.BitwiseNot(dil, notDil);
            Cv2.BitwiseAnd(sel, notDil, sel);
        }
        // At least 1000 background pixels are needed for the statistics below, otherwise nothing
        // is returned.
        if (Cv2.CountNonZero(sel) < 1000)
        {
            return results;
        }

        double med = MatUtil.Percentile(refB, 50, sel, 2);
        using Mat absDev = new();
        Cv2.Absdiff(refB, Scalar.All(med), absDev);
        // 1.4826 times the median absolute deviation estimates a Gaussian sigma from the
        // background pixels alone.
        double floorSigma = 1.4826 * MatUtil.Percentile(absDev, 50, sel, 2);
        double brightRef = MatUtil.Percentile(refB, 99.5, planetMask, 2);
        // Worked example: med 10, floorSigma 1, brightRef 210 gives max(8, 0.02 * 200 = 4) = 8, so
        // thresh is 18.
        double thresh = med + Math.Max(sigmas * floorSigma, floor * (brightRef - med));

        int rmin = Math.Max(6, (int)Math.Round(0.4 * radius));
        using Mat top = new();
        using (var k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new CvSize(2 * rmin + 1, 2 * rmin + 1)))
        {
            // The top-hat keeps only bright structures smaller than the 2*rmin+1 ellipse, with the
            // local background already removed.
            Cv2.MorphologyEx(refB, top, MorphTypes.TopHat, k);
        }
        using (Mat blurred = MatUtil.Blur(refB, 2.0))
        using (Mat lap = new())
        {
            // The high-pass residual is clipped to ±3 noise units so that stars and moons do not
            // inflate the local RMS estimate.
            Cv2.Subtract(refB, blurred, lap);
            using Mat absLap = new();
            Cv2.Absdiff(lap, Scalar.All(0), absLap);
            double lapNoise = Math.Max(1e-9, 1.4826 * MatUtil.Percentile(absLap, 50, sel, 2));
            Cv2.Min(lap, 3.0 * lapNoise, lap);
            Cv2.Max(lap, -3.0 * lapNoise, lap);
            using (Mat lap2 = lap.Mul(lap, 1.0))
            using (Mat sm = MatUtil.Blur(lap2, 12.0))
            using (Mat rms = new())
            {
                Cv2.Sqrt(sm, rms);
                double scale = Math.Max(1e-9, MatUtil.Percentile(rms, 50, sel, 2));
                using Mat noiseMap = new();
                // The RMS map is divided by its median, and the floor of 1.0 means a noisy area
                // can only weaken the response, never strengthen it.
                rms.ConvertTo(noiseMap, MatType.CV_32F, 1.0 / scale);
                Cv2.Max(noiseMap, 1.0, noiseMap);
                if (!localNoise)
                {
                    noiseMap.SetTo(Scalar.All(1.0));
                }
                using (Mat sig = new())
                {
                    Cv2.Divide(top, noiseMap, sig);
                    using (Mat mask = new())
                    {
                        // The threshold is thresh - med because the top-hat output is already
                        // relative to the background.
                        Cv2.Threshold(sig, mask, thresh - med, 255, ThresholdTypes.Binary);
                        using Mat maskU8 = new();
                        // The threshold result keeps the float type, and connected components
                        // needs an 8-bit mask.
                        mask.ConvertTo(maskU8, MatType.CV_8U);
                        Cv2.BitwiseAnd(maskU8, sel, maskU8);
                        using Mat labels = new();
                        using Mat stats = new();
                        using Mat cents = new();
                        int n = Cv2.ConnectedComponentsWithStats(maskU8, labels, stats, cents, PixelConnectivity.Connectivity8);
                        // Components larger than a disc of 0.35 radius are rejected; radius 50
                        // allows about 962 pixels.
                        double maxComp = Math.PI * Math.Pow(0.35 * radius, 2.0);
                        var cand = new List<(double, double, int, double)>();
                        for (int i = 1; i < n; i++)
                        {
                            int area = stats.At<int>(i, (int)ConnectedComponentsTypes.Area);
                            if (area < 2 || area > maxComp)
                            {
                                continue;
                            }
                            int bx = stats.At<int>(i, (int)ConnectedComponentsTypes.Left);
                            int by = stats.At<int>(i, (int)ConnectedComponentsTypes.Top);
                            int bw = stats.At<int>(i, (int)ConnectedComponentsTypes.Width);
                            int bh = stats.At<int>(i, (int)ConnectedComponentsTypes.Height);
                            // Elongated boxes are rejected: a box 10 wide and 3 high fails because
                            // 10 > 8.5.
                            if (bw > 2.5 * bh + 1 || bh > 2.5 * bw + 1)
                            {
                                continue;
                            }
                            using var crop = new Mat(refB, new CvRect(bx, by, bw, bh));
                            // Peak is the flux summed over the bounding box above the median
                            // background, so larger bright blobs rank higher.
                            double peak = Cv2.Sum(crop).Val0 - med * bw * bh;
                            cand.Add((cents.At<double>(i, 0), cents.At<double>(i, 1), area, peak));
                        }
                        foreach ((double ccx, double ccy, int area, double pk) in cand.OrderByDescending(f => f.Item4).Take(maxMoons))
                        {
                            // The radius comes from the component area: area 28 gives
                            // ceil(sqrt(28/π)) = 3.
                            results.Add((ccx, ccy, Math.Max(1, (int)Math.Ceiling(Math.Sqrt(area / Math.PI))), pk));
                        }
                        return results;
                    }
                }
            }
        }
    }

    /// Re-finds every known moon in `gray` by local normalised
    /// cross-correlation and blends a local translation into the `fx/fy` map
    /// (around the moon's position only).
    public void Apply(Mat gray, Mat fx, Mat fy)
    {
        if (moons.Count == 0)
        {
            return;
        }
        using Mat g = MatUtil.Blur(gray, Math.Max(0.8, blur));
        var pFx = fx.GetGenericIndexer<float>();
        var pFy = fy.GetGenericIndexer<float>();
        foreach (var m in moons)
        {
            int mcx = (int)m.X;
            int mcy = (int)m.Y;
            int half = m.Half;
            var win = new CvRect(mcx - half - search, mcy - half - search, 2 * (half + search) + 1, 2 * (half + search) + 1);
            using Mat roi = new(g, win);
            using Mat res = new();
            // The result map is (2*search+1) pixels square, and a best match at (search, search)
            // means the moon has not moved.
            Cv2.MatchTemplate(roi, m.Template, res, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(res, out _, out double corr, out _, out CvPoint loc);
            // Weak matches below 0.5 correlation leave the flow maps unchanged for that moon.
            if (corr < 0.5)
            {
                continue;
            }
            double px = loc.X + Peak(res, loc.X, loc.Y, horizontal: true);
            double py = loc.Y + Peak(res, loc.X, loc.Y, horizontal: false);
            // Worked example: loc.X 7, sub-pixel offset 0.2 and search 6 give a shift of 1.2
            // pixels.
            float sdx = (float)(px - search);
            float sdy = (float)(py - search);
            double sig = m.R + 1.0;
            double band = m.R + 2.0;
            // For R = 3, sig is 4, band is 5 and rr is 19; the weight stays 1 out to 4 pixels and
            // then falls as a Gaussian.
            int rr = (int)Math.Ceiling(sig + 3.0 * band);
            int x0 = Math.Max(0, mcx - rr);
            int x1 = Math.Min(fx.Width - 1, mcx + rr);
            int y0 = Math.Max(0, mcy - rr);
            int y1 = Math.Min(fx.Height - 1, mcy + rr);
            for (int yy = y0; yy <= y1; yy++)
            {
                for (int xx = x0; xx <= x1; xx++)
                {
                    double rad = Math.Sqrt((xx - m.X) * (xx - m.X) + (yy - m.Y) * (yy - m.Y));
                    double w = rad <= sig ? 1.0 : Math.Exp(-(rad - sig) * (rad - sig) / (2 * band * band));
                    // Negligible weights are skipped; the corners of the square lie around 4.6
                    // bands out, where w is about 3e-5.
                    if (w < 1e-3)
                    {
                        continue;
                    }
                    // At w = 1 the existing flow is replaced by the moon's shift; smaller weights
                    // mix the two linearly.
                    pFx[yy, xx] = (float)(pFx[yy, xx] * (1 - w) + sdx * w);
                    pFy[yy, xx] = (float)(pFy[yy, xx] * (1 - w) + sdy * w);
                }
            }
        }
    }

    // Sub-pixel parabola fit through the correlation peak, clamped to half a
    // pixel either way.
    private static double Peak(Mat res, int x, int y, bool horizontal)
    {
        int n = horizontal ? res.Width : res.Height;
        int c = horizontal ? x : y;
        // A maximum on the border of the result map has no neighbour on one side, so no offset is
        // applied.
        if (c <= 0 || c >= n - 1)
        {
            return 0;
        }
        float a = horizontal ? res.At<float>(y, x - 1) : res.At<float>(y - 1, x);
        float b = res.At<float>(y, x);
        float d = horizontal ? res.At<float>(y, x + 1) : res.At<float>(y + 1, x);
        double den = a - 2 * b + d;
        if (Math.Abs(den) < 1e-9)
        {
            return 0;
        }
        // Vertex of the parabola through three samples: a 0.8, b 1.0, d 0.9 gives 0.5 * (-0.1) /
        // (-0.3) ≈ 0.167.
        return Math.Max(-0.5, Math.Min(0.5, 0.5 * (a - d) / den));
    }

    /// <summary>
    /// Each template was cloned in the constructor and belongs to this tracker.
    /// </summary>
    public void Dispose()
    {
        foreach (var m in moons)
        {
            m.Template.Dispose();
        }
    }
}
