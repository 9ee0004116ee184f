/*
 * Builds, for each video frame, a dense displacement field that lines the frame up with a fixed
 * reference image of a disk. The constructor crops a region around the disk mask, fixes an
 * intensity stretch from the reference, and precomputes per-pixel masks: the eroded inner disk, a
 * blend ramp near its edge, a texture gate and a shrink floor. Flow crops each frame to that
 * region and calls DiskField, which estimates the flow, scores it by how much it lowers the local
 * error, smooths it at two scales and caps its length. The result is pasted into full-size zero
 * fields and then handed to the moon tracker, if one was created.
 */
using OpenCvSharp;

namespace AutoStack.Processing;

/// <summary>
/// Per-frame stage: estimate of the seeing distortion field (per-point flow between video
/// frame and reference), confidence-gated by the local error reduction, regularized inside
/// the disk and filled beyond it.
/// </summary>
public sealed class Dewarper : IDisposable
{
    private readonly double lo, hi, refMean, detailSigma;
    private readonly Mat refU8, refF, inner, alpha, tex;
    private readonly IFlowEstimator flow;
    private readonly MoonTracker moons;
    private readonly Rect roi;     // disco+margine
    private readonly Size full;
    private readonly double preBlur, smooth, maxDisp, fillSigma, lam;
    /// <summary>
    /// Updated under a lock in AddConfidence, so MeanConfidence is the average inner-disk
    /// confidence over all Flow calls so far.
    /// </summary>
    private double confSum; private int confCount;
    public double MeanConfidence => confCount == 0 ? 0 : confSum / confCount;
    public int MoonCount => moons?.Count ?? 0;

    public Dewarper(Mat refGray, Mat diskMask, IFlowEstimator flow,
                    double preBlur = 1.5, double smooth = 2.0, double maxDisp = 6.0,
                    double limbFraction = 0.08, double shrink = 0.01, double detailSigma = 0,
                    bool trackMoons = false)
    {
        this.detailSigma = detailSigma;
        this.flow = flow; this.preBlur = preBlur; this.smooth = smooth; this.maxDisp = maxDisp;
        // R is the radius of a circle with the mask's area: 31416 pixels gives R = 100, margin =
        // max(3, 8) = 8 and fillSigma = 25.
        double R = Math.Sqrt(Cv2.CountNonZero(diskMask) / Math.PI);
        int margin = Math.Max(3, (int)Math.Round(limbFraction * R));
        fillSigma = 0.25 * R;
        if (trackMoons) moons = new MoonTracker(refGray, diskMask, R, maxDisp, preBlur, 8);
        full = refGray.Size();
        roi = new Rect(0, 0, full.Width, full.Height);
        var br = Cv2.BoundingRect(diskMask);
        if (br.Width > 0 && br.Height > 0)
        {
            // The padding covers the erosion margin, three fill sigmas and 16 spare pixels; with R
            // = 100 it is 99. The crop is kept only if it is under 85% of the frame area.
            int pad = margin + (int)Math.Ceiling(3 * fillSigma) + 16;
            var cand = new Rect(br.X - pad, br.Y - pad, br.Width + 2 * pad, br.Height + 2 * pad) & roi;
            if ((double)cand.Width * cand.Height < 0.85 * full.Width * full.Height) roi = cand;
        }
        bool sub = roi.Width != full.Width || roi.Height != full.Height;
        // The crops are cloned so later filters see them as images of their own; they are disposed
        // when the constructor ends, after everything derived from them exists.
        using var refSub = sub ? new Mat(refGray, roi).Clone() : null;
        using var maskSub = sub ? new Mat(diskMask, roi).Clone() : null;
        if (sub) { refGray = refSub; diskMask = maskSub; }
        // stretch fisso dalla referenza, uguale ovunque.
        lo = MatUtil.Percentile(refGray, 1.0);
        hi = MatUtil.Percentile(refGray, 99.8, diskMask);
        refMean = MatUtil.Mean(refGray, diskMask);
        refU8 = ToFlowU8(refGray, 1.0);
        refF = new Mat(); refU8.ConvertTo(refF, MatType.CV_32F);   // riutilizzata per l'errore locale
        // inner is the mask eroded by margin and scaled to 0..1; it is zero near the limb and
        // outside the disk.
        using (var innerM = Planet.Erode(diskMask, margin))
        { inner = new Mat(); innerM.ConvertTo(inner, MatType.CV_32F, 1.0 / 255); }
        // The grid estimator only samples points inside the inner disk dilated by 12 pixels; this
        // mask is disposed in Dispose.
        if (flow is LucasKanadeGridFlow lk) { using var m8 = new Mat(); inner.ConvertTo(m8, MatType.CV_8U, 255.0); lk.Region = Planet.Dilate(m8, 12); }
        // Blurring inner, then mapping v to 2v - 0.5 and clipping, gives 0 for v <= 0.25, 1 for v
        // >= 0.75 and 0.5 at v = 0.5.
        using (var blurred = MatUtil.Blur(inner, margin * 0.5))
        using (var ramp = new Mat()) { blurred.ConvertTo(ramp, MatType.CV_32F, 2.0, -0.5); alpha = MatUtil.Clip(ramp, 0, 1); }

        using var cmin = new Mat();
        // The texture score is the square root of the smallest structure-tensor eigenvalue.
        // Divided by its 90th percentile inside the inner disk and clipped, the best-textured
        // tenth of pixels gets full weight.
        Cv2.CornerMinEigenVal(refF, cmin, 7);   // texture robusta
        using var cminC = MatUtil.Clip(cmin, 0, double.MaxValue);
        using var sq = new Mat(); Cv2.Sqrt(cminC, sq);
        using var innerU8 = new Mat(); inner.ConvertTo(innerU8, MatType.CV_8U, 255.0);
        double ref90 = MatUtil.Percentile(sq, 90, innerU8) + 1e-9;
        using var gate = new Mat(); sq.ConvertTo(gate, MatType.CV_32F, 1.0 / ref90);
        using var texClip = MatUtil.Clip(gate, 0, 1);
        tex = (texClip.Mul(inner)).ToMat();         // texture-gated coverage (per-disk)

        using var texSm = MatUtil.Blur(tex, smooth);
        // lam is added to the weight denominators in DiskField, so where there is little confident
        // texture the smoothed field is pulled toward zero.
        lam = Math.Max(shrink, 0.001) * MatUtil.Mean(texSm, innerU8);
    }

    public void Flow(Mat gray, double diskMean, out Mat fx, out Mat fy)
    {
        if (roi.Width == full.Width && roi.Height == full.Height) DiskField(gray, diskMean, out fx, out fy);
        else
        {
            using var sub = new Mat(gray, roi).Clone();
            DiskField(sub, diskMean, out var fxs, out var fys);
            // Outside the cropped region the field stays zero, meaning no displacement there.
            fx = new Mat(full, MatType.CV_32F, Scalar.All(0));
            fy = new Mat(full, MatType.CV_32F, Scalar.All(0));
            using (var dst = new Mat(fx, roi)) fxs.CopyTo(dst);
            using (var dst = new Mat(fy, roi)) fys.CopyTo(dst);
            fxs.Dispose(); fys.Dispose();
        }
        moons?.Apply(gray, fx, fy);   // regioni delle lune ridisposte (sovrascrivono il campo)
    }

    private void DiskField(Mat gray, double diskMean, out Mat fx, out Mat fy)
    {
        // The gain matches the frame's disk brightness to the reference before the shared stretch:
        // a diskMean of half refMean gives a gain of 2.
        using var imgU8 = ToFlowU8(gray, refMean / (diskMean + 1e-6));
        Mat ex, ey;
        using (Prof.Time("campo: flusso LK"))
            flow.Compute(refU8, imgU8, out ex, out ey);
        var verify = Prof.Time("campo: verifica");
        using var medianU = new Mat(); using var medianV = new Mat();
        // A 5x5 median removes isolated outlier vectors; the raw fields are no longer needed after
        // this.
        Cv2.MedianBlur(ex, medianU, 5); Cv2.MedianBlur(ey, medianV, 5);
        ex.Dispose(); ey.Dispose();
        var (gx, gy) = MatUtil.Grid(gray.Size());
        using var imgF = new Mat(); imgU8.ConvertTo(imgF, MatType.CV_32F);
        using var mapX = new Mat(); Cv2.Add(gx, medianU, mapX);
        using var mapY = new Mat(); Cv2.Add(gy, medianV, mapY);
        using var imgWarped = MatUtil.Remap(imgF, mapX, mapY);
        // confidenza: riduzione relativa dell'errore locale ottenuta dal warp
        double errSigma = 2 * smooth;
        using var errBefore = SquaredDiffBlur(refF, imgF, errSigma);
        using var errAfter = SquaredDiffBlur(refF, imgWarped, errSigma);
        using var gain = new Mat(); using var denom = new Mat(); using var ratio = new Mat();
        // Confidence is (before - after) / (before + 4), clipped to 0..1. For before = 20 and
        // after = 5 this gives 15/24 = 0.625; a warp that raises the error gives 0.
        Cv2.Subtract(errBefore, errAfter, gain);
        Cv2.Add(errBefore, 4.0, denom);
        Cv2.Divide(gain, denom, ratio);
        using var conf = MatUtil.Clip(ratio, 0, 1);
        // Texture times confidence; it is zero wherever tex is zero, which includes everything
        // outside the inner disk.
        using var w = (tex.Mul(conf)).ToMat();
        AddConfidence(w);
        verify.Dispose();
        var regularize = Prof.Time("campo: regolarizza");
        using var wn = MatUtil.Blur(w, smooth);
        using var wnFill = MatUtil.Blur(w, fillSigma);
        Cv2.Add(wn, lam, wn);
        Cv2.Add(wnFill, lam, wnFill);
        fx = Regularize(medianU, w, wn, wnFill);
        fy = Regularize(medianV, w, wn, wnFill);
        // Each vector is scaled by min(1, maxDisp / length): with maxDisp 6, a 12-pixel vector is
        // halved and keeps its direction.
        using var mag = new Mat(); Cv2.Magnitude(fx, fy, mag);
        using var magEps = new Mat(); Cv2.Add(mag, 1e-6, magEps);   // guarda la divisione per zero
        using var scale = new Mat(); Cv2.Divide(maxDisp, magEps, scale);
        Cv2.Min(scale, 1.0, scale);   // ogni punto si sposta al più maxDisp
        Cv2.Multiply(fx, scale, fx); Cv2.Multiply(fy, scale, fy);
        regularize.Dispose();
    }

    private Mat ToFlowU8(Mat gray, double gain)
    {
        using var pre = MatUtil.Blur(gray, preBlur);
        using var f = new Mat(); pre.ConvertTo(f, MatType.CV_32F, gain);
        // With no detail sigma the image is stretched linearly between the fixed lo and hi.
        if (detailSigma <= 0) return MatUtil.ToU8(f, lo, hi);
        // Detail mode: the high-pass residual divided by its local RMS plus 1% of refMean, then
        // mapped as 40v + 128 into 8 bits, so about ±3.2 local sigmas fill the range before
        // saturating.
        using var lowf = MatUtil.Blur(f, detailSigma);
        using var detail = new Mat(); Cv2.Subtract(f, lowf, detail);
        using var det2 = (detail.Mul(detail)).ToMat();
        using var detB = MatUtil.Blur(det2, detailSigma);
        using var sigma = new Mat(); Cv2.Sqrt(detB, sigma);
        Cv2.Add(sigma, 0.01 * Math.Max(1e-9, refMean), sigma);   // pavimento proporzionale alla media di riferimento
        using var nlm = new Mat(); Cv2.Divide(detail, sigma, nlm);
        var u8 = new Mat(); nlm.ConvertTo(u8, MatType.CV_8U, 40, 128);
        return u8;
    }

    /// <summary>Normalized convolution of f with weight w at two scales: the fine one (smooth,
    /// denominator wn) inside the disk, the wide one (fillSigma, denominator wnFill) as fill
    /// beyond it; alpha blends the fine detail onto the fill.</summary>
    private Mat Regularize(Mat f, Mat w, Mat wn, Mat wnFill)
    {
        // Where alpha is 1 the result is the fine estimate, where it is 0 the wide fill, and in
        // between a linear mix.
        using var num = (f.Mul(w)).ToMat();
        using var blurred = MatUtil.Blur(num, smooth);
        using var filled = MatUtil.Blur(num, fillSigma);
        Cv2.Divide(blurred, wn, blurred);
        Cv2.Divide(filled, wnFill, filled);
        using var diff = new Mat(); Cv2.Subtract(blurred, filled, diff);
        using var edge = (alpha.Mul(diff)).ToMat();
        var reg = new Mat(); Cv2.Add(filled, edge, reg);
        return reg;
    }

    /// <summary>Spatially smoothed (Gaussian, σ) squared difference of two float rasters: the local
    /// error, not washed down by the global average.</summary>
    private static Mat SquaredDiffBlur(Mat a, Mat b, double sigma)
    {
        using var d = new Mat(); Cv2.Subtract(a, b, d);
        using var sq = (d.Mul(d)).ToMat();
        return MatUtil.Blur(sq, sigma);
    }

    private void AddConfidence(Mat w)
    {
        // Mean weight divided by the mean of inner gives the share of the inner disk covered: if
        // inner fills 30% of the region and mean w is 0.15, the share is 0.5.
        double frameConf = MatUtil.Mean(w);
        double innerConf = MatUtil.Mean(inner);
        double limbLock = innerConf > 0 ? frameConf / innerConf : 0;   // share of the inner disk with confident flow
        // The lock keeps the two running sums consistent when calls overlap.
        lock (alpha) { confSum += limbLock; confCount++; }
    }

    /// <summary>
    /// Also disposes the grid estimator's Region mask, which the constructor assigned.
    /// </summary>
    public void Dispose() { refU8.Dispose(); refF.Dispose(); inner.Dispose(); alpha.Dispose(); tex.Dispose(); moons?.Dispose(); (flow as LucasKanadeGridFlow)?.Region?.Dispose(); }
}
