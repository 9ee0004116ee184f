/*
 * Checks that the finishing tools change an image only as far as their options ask. Each test
 * builds a float colour planet from one synthetic grey frame by scaling it into three planes. It
 * runs Finishing.Apply, ColorTools, Sharpen.Wavelet or Deconvolution.RichardsonLucy on that planet
 * and measures the result with per-pixel differences, masked means or blue-over-red ratios.
 */
using AutoStack.Pipeline;
using AutoStack.Processing;
using OpenCvSharp;

namespace AutoStack.Tests;

public class FinishingTests
{
    /// <summary>
    /// Stacks the grey frame as blue at 0.4 and green at 0.7 of red, so a grey value of 150 becomes
    /// (60, 105, 150) and every pixel keeps the same colour ratios.
    /// </summary>
    static Mat Colour(Mat gray)
    {
        var bgr = new Mat();
        using var g2 = new Mat(); gray.ConvertTo(g2, MatType.CV_32F, 0.7);
        using var g3 = new Mat(); gray.ConvertTo(g3, MatType.CV_32F, 0.4);
        Cv2.Merge(new[] { g3, g2, gray }, bgr);
        return bgr;
    }

    /// <summary>
    /// Total counts pixels, not elements, so this is the mean absolute difference per pixel summed
    /// over the three channels.
    /// </summary>
    static double Diff(Mat a, Mat b) => Cv2.Norm(a, b, NormTypes.L1) / a.Total();

    [Fact]
    public void FinishingOptionsChangeTheImage()
    {
        using var gray = Synthetic.Planet(120, 100, 60, 50, 35, 1.5, 7);
        using var img = Colour(gray);
        // Zero wavelet amounts, saturation 1 and no limb protection ask for no change, and each
        // later variant is cloned from these options.
        var none = new StackOptions { Sharpen = new double[4], Saturation = 1, ProtectLimb = false };

        using var plain = Finishing.Apply(img, none);
        Assert.True(Diff(plain, img) < 1e-3);   // nothing asked, nothing changed

        // Clone keeps each variant independent, so only the deconvolution settings differ from the
        // no-op options.
        var deconv = none.Clone(); deconv.DeconvSigma = 1.5; deconv.DeconvIterations = 10;
        using var rl = Finishing.Apply(img, deconv);
        Assert.True(Diff(rl, img) > 0.5);

        var wavelet = none.Clone(); wavelet.Sharpen = new double[] { 4, 4, 2, 0.5 };
        using var sharp = Finishing.Apply(img, wavelet);
        Assert.True(Diff(sharp, img) > 0.5);

        // Luminance-only sharpening keeps the colour ratios; per-channel sharpening doesn't have to.
        var perChannel = wavelet.Clone(); perChannel.SharpenLuminanceOnly = false;
        using var each = Finishing.Apply(img, perChannel);
        Assert.True(Diff(each, sharp) > 0.05);
        // Luminance-only sharpening must leave the blue/red ratio of bright pixels equal to the
        // unsharpened image's to three decimals.
        Assert.Equal(BlueOverRed(img, img), BlueOverRed(sharp, img), 3);

        // Limb protection damps the overshoot at the planet's edge only.
        var limb = wavelet.Clone(); limb.ProtectLimb = true;
        using var protectedImg = Finishing.Apply(img, limb);
        // A ring three pixels wide on the disc's rim at radius 35, compared with a filled disc of
        // radius 15 well inside it.
        using var edge = new Mat(img.Size(), MatType.CV_8U, Scalar.All(0));
        Cv2.Circle(edge, new Point(60, 50), 35, Scalar.All(255), 3);
        using var inner = new Mat(img.Size(), MatType.CV_8U, Scalar.All(0));
        Cv2.Circle(inner, new Point(60, 50), 15, Scalar.All(255), -1);
        // Limb protection must move the rim more than twice as much as the interior, measured
        // against the unprotected sharpening.
        Assert.True(MeanAbsDiff(protectedImg, sharp, edge) > 2 * MeanAbsDiff(protectedImg, sharp, inner));
    }

    static double MeanAbsDiff(Mat a, Mat b, Mat mask)
    {
        using var d = new Mat(); Cv2.Absdiff(a, b, d);
        // Val2 takes the red plane's masked mean of the absolute difference.
        return Cv2.Mean(d, mask).Val2;
    }

    /// <summary>Mean of blue over red where the original's red is bright.</summary>
    static double BlueOverRed(Mat bgr, Mat original)
    {
        var ch = bgr.Split();
        var o = original.Split();
        // Threshold keeps the float type, so the mask is converted to 8 bit before Cv2.Mean can
        // use it.
        using var mask = new Mat(); Cv2.Threshold(o[2], mask, 120, 255, ThresholdTypes.Binary);
        using var mask8 = new Mat(); mask.ConvertTo(mask8, MatType.CV_8U);
        // Per-pixel blue divided by red, about 0.4 wherever the colours are untouched.
        using var r = new Mat(); Cv2.Divide(ch[0], ch[2], r);
        double mean = Cv2.Mean(r, mask8).Val0;
        // Split returns six new planes that are released here.
        foreach (var c in ch.Concat(o)) c.Dispose();
        return mean;
    }

    [Fact]
    public void ColourToolsBalanceAlignAndSaturate()
    {
        using var gray = Synthetic.Planet(120, 100, 60, 50, 35, 1.0, 9);
        using var img = Colour(gray);
        using var disk = new Mat(img.Size(), MatType.CV_8U, Scalar.All(0));
        Cv2.Circle(disk, new Point(60, 50), 30, Scalar.All(255), -1);
        // Gains are measured only inside a filled disc of radius 30, and green stays at gain 1.
        var wb = ColorTools.ComputeWhiteBalance(img, disk);
        Assert.Equal(1.0, wb.Gains[1], 6);
        Assert.InRange(wb.Gains[0] / wb.Gains[2], 2.3, 2.7);   // blue was at 0.4 of red
        using var balanced = ColorTools.Apply(img, wb);
        var m = Cv2.Mean(balanced, disk);
        // After balancing, the blue and red means inside the disc agree within 5%.
        Assert.InRange(m.Val0 / m.Val2, 0.95, 1.05);

        using var grey = ColorTools.Saturate(balanced, 0);
        var ch = grey.Split();
        // Saturation 0 must make blue and red identical.
        Assert.True(Cv2.Norm(ch[0], ch[2], NormTypes.INF) < 1e-3);
        foreach (var c in ch) c.Dispose();
        using var same = ColorTools.Saturate(gray, 3);
        // A single-channel image passes through saturation unchanged.
        Assert.Equal(0, Cv2.Norm(same, gray, NormTypes.INF));

        var planes = balanced.Split();
        // Red is moved by (1.5, -1.0). AlignChannels must report the opposite shift for red, about
        // (-1.5, 1.0), and almost none for blue.
        using var movedR = MatUtil.Shift(planes[2], 1.5, -1.0);
        using var shifted = new Mat();
        Cv2.Merge(new[] { planes[0], planes[1], movedR }, shifted);
        using var aligned = ColorTools.AlignChannels(shifted, out var sb, out var sr);
        Assert.True(Math.Abs(sb.X) < 0.1 && Math.Abs(sb.Y) < 0.1);
        Assert.InRange(sr.X, -1.7, -1.3);
        Assert.InRange(sr.Y, 0.8, 1.2);
        foreach (var c in planes) c.Dispose();
    }

    [Fact]
    public void WaveletLayersFollowTheirAmountsAndDenoise()
    {
        using var img = Synthetic.Planet(100, 100, 50, 50, 30, 1.0, 11);
        // Zero amounts reproduce the input. The 0.4 and later 0 or 1.0 arguments switch the layer
        // denoising that the next assertions compare.
        using var same = Sharpen.Wavelet(img, new double[4], 0.7, 0.4);
        Assert.True(Cv2.Norm(same, img, NormTypes.INF) < 1e-3);
        using var fine = Sharpen.Wavelet(img, new double[] { 2, 0, 0, 0 }, 0.7, 0);
        using var fineDenoised = Sharpen.Wavelet(img, new double[] { 2, 0, 0, 0 }, 0.7, 1.0);
        double full = Cv2.Norm(fine, img, NormTypes.L1), soft = Cv2.Norm(fineDenoised, img, NormTypes.L1);
        // Denoising must cut the fine layer's total change by more than a fifth.
        Assert.True(soft < 0.8 * full);
        using var copy = Deconvolution.RichardsonLucy(img, 0, 30);
        // A sigma of 0 makes Richardson-Lucy an exact copy whatever the iteration count.
        Assert.Equal(0, Cv2.Norm(copy, img, NormTypes.INF));
    }
}
