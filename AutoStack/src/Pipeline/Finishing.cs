using AutoStack.Processing;
using OpenCvSharp;

namespace AutoStack.Pipeline;

/// Post-stack chain.
public static class Finishing
{
    public static Mat Apply(Mat img, StackOptions o)
    {
        // One gray copy feeds limb detection and, in luminance mode, the sharpening itself.
        using var gray32 = MatUtil.ToGray32(img);
        using var limb = LimbWeight(gray32, o);
        using Mat pre = (img.Channels() == 3 && o.SharpenLuminanceOnly)
            ? LuminanceOnly(img, gray32, limb, o)
            : AllChannels(img, limb, o);
        // Tone runs last so gamma acts on the finished, sharpened data.
        return Tone(pre, o.Gamma);
    }

    // Sharpening each channel of a colour image adds differently shaped rings to R,G,B and
    // prints them as rainbow fringes on bright detail.
    static Mat AllChannels(Mat img, Mat? limb, StackOptions o)
    {
        using var rl = Deconvolution.RichardsonLucy(img, o.DeconvSigma, o.DeconvIterations);
        using var sharp = Sharpen.Wavelet(rl, o.Sharpen, o.SharpenBase, o.Denoise);
        using var deringed = Deringed(img, sharp, limb, o);
        return ColorTools.Saturate(deringed, o.Saturation);
    }

    // Sharpen the brightness only, then apply it as a per-pixel gain over the colour
    // frame, so R, G and B cannot ring by different amounts.
    static Mat LuminanceOnly(Mat img, Mat y, Mat? limb, StackOptions o)
    {
        using var rl = Deconvolution.RichardsonLucy(y, o.DeconvSigma, o.DeconvIterations);
        using var sharp = Sharpen.Wavelet(rl, o.Sharpen, o.SharpenBase, o.Denoise);
        using var deringed = Deringed(y, sharp, limb, o);

        // Dividing by a near-zero brightness turns a dark one-pixel cusp into a spike
        // several times brighter than anything around it, so floor the denominator at
        // 0.1% of the bright level.
        double floor = 1e-3 * Math.Max(1e-9, MatUtil.Percentile(y, 99.5));
        using var denom = new Mat();
        Cv2.Max(y, floor, denom);
        using var gain = new Mat();
        Cv2.Divide(deringed, denom, gain);
        // Gain is kept within 0..8 so negative ringing or tiny denominators cannot invert or blow
        // up colour.
        Cv2.Max(gain, 0, gain);
        Cv2.Min(gain, 8, gain);

        using var mono = Merge3(gain);
        // Saturation is applied to the unsharpened colour frame before the gain multiplies it.
        using var colour = ColorTools.Saturate(img, o.Saturation);
        return colour.Mul(mono).ToMat();
    }

    // Haloes off the limb: clamp the sharpened image between the darkest and brightest
    // original pixel within a radius of base + sigma, and let the overshoot back in
    // only as far as the limb weight allows.
    static Mat Deringed(Mat original, Mat sharp, Mat? limb, StackOptions o)
    {
        // Without a limb weight no clamping is done and the sharpened image passes through.
        if (limb is null) return sharp.Clone();
        int r = Math.Max(1, (int)Math.Round(o.SharpenBase + o.DeconvSigma));
        using var k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(2 * r + 1, 2 * r + 1));
        using var lo = new Mat(); using var hi = new Mat();
        Cv2.Erode(original, lo, k); Cv2.Dilate(original, hi, k);
        using var band = new Mat();
        // band is the sharpened value clamped to the local min..max of the original.
        Cv2.Max(sharp, lo, band);
        Cv2.Min(band, hi, band);
        using var delta = new Mat();
        Cv2.Subtract(sharp, band, delta);
        using var m = sharp.Channels() == 1 ? limb.Clone() : Merge3(limb);
        var mul = delta.Mul(m).ToMat();
        var res = new Mat();
        // Where limb is 1 the full sharpened value returns; where 0 only the clamped value
        // remains.
        Cv2.Add(band, mul, res);
        mul.Dispose();
        return res;
    }

    // Hermite smoothstep 3t²−2t³ on t clipped to [0,1].
    static Mat Smoothstep(Mat t)
    {
        using var tc = MatUtil.Clip(t, 0, 1);
        using var t2 = tc.Mul(tc).ToMat();
        using var t3 = t2.Mul(tc).ToMat();
        var h = new Mat();
        Cv2.AddWeighted(t2, 3, t3, -2, 0, h);
        return h;
    }

    static Mat Tone(Mat img, double gamma)
    {
        if (Math.Abs(gamma - 1.0) < 1e-3) return img.Clone();
        using var gray = MatUtil.ToGray32(img);
        // Percentiles 0.5 and 99.95 set the stretch so outliers do not fix the curve's endpoints.
        double lo = MatUtil.PercentileAll(gray, 0.5), hi = MatUtil.PercentileAll(gray, 99.95);
        if (hi - lo <= 1e-9) return img.Clone();
        using var u = new Mat();
        gray.ConvertTo(u, MatType.CV_32F, 1.0 / (hi - lo), -lo / (hi - lo));
        // Values below lo are zeroed before Pow, which would be undefined for negatives with a
        // fractional exponent.
        Cv2.Max(u, 0, u);
        using var u2 = new Mat();
        Cv2.Pow(u, 1.0 / gamma, u2);
        using var mapped = new Mat();
        // The curve is mapped back to the original lo..hi range, so only mid-tones move.
        u2.ConvertTo(mapped, MatType.CV_32F, (hi - lo), lo);
        if (img.Channels() == 1) return mapped.Clone();
        using var gclip = new Mat();
        // Floor at 0.1% of the span above lo keeps dark pixels from producing huge gains.
        Cv2.Max(gray, lo + 1e-3 * (hi - lo), gclip);
        using var gain = new Mat();
        Cv2.Divide(mapped, gclip, gain);
        Cv2.Min(gain, 8, gain);
        Cv2.Max(gain, 0, gain);
        using var m = Merge3(gain);
        var res = new Mat();
        Cv2.Multiply(img, m, res);
        return res;
    }

    /// Weight rising from 0 at the planet's limb to 1 inside the disc over a transition
    /// width, lowered near strong real detail. Null when protection is off, the frame
    /// looks like a surface closeup, or no disc is found.
    static Mat? LimbWeight(Mat y, StackOptions o)
    {
        if (!o.ProtectLimb || Planet.LooksLikeSurface(y)) return null;
        using var mask = Planet.Mask(y, out _);
        if (mask is null) return null;
        // Transition width is at least 3 px; e.g. base 1, sigma 1.5 gives 7 px from limb to full
        // weight.
        double trans = Math.Max(3, 4 * o.SharpenBase + 2 * o.DeconvSigma);
        using var dist = new Mat();
        // Distance is measured from the nearest pixel outside the disc, so it is 0 at the limb.
        Cv2.DistanceTransform(mask, dist, DistanceTypes.L2, DistanceTransformMasks.Mask3);
        using var tf = new Mat();
        dist.ConvertTo(tf, MatType.CV_32F, 1.0 / trans, 0);
        var w = Smoothstep(tf);

        using var strong = StrongEdgeWeight(y, o);
        // The lower of the two weights wins, so strong detail is protected even deep inside the
        // disc.
        Cv2.Min(w, strong, w);
        return w;
    }

    /// 1 away from high-contrast detail, falling towards 0 where the local max−min over
    /// radius base+sigma+1 is large against the image's brightness span.
    static Mat StrongEdgeWeight(Mat y, StackOptions o)
    {
        int r = Math.Max(1, (int)Math.Round(o.SharpenBase + o.DeconvSigma)) + 1;
        using var k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(2 * r + 1, 2 * r + 1));
        using var lo = new Mat(); using var hi = new Mat();
        Cv2.Erode(y, lo, k); Cv2.Dilate(y, hi, k);
        using var tv = new Mat();
        Cv2.Subtract(hi, lo, tv);
        double span = Math.Max(1e-9, MatUtil.Percentile(y, 99.5) - MatUtil.Percentile(y, 0.5));
        using var q = new Mat();
        // q = 1.6 − tv/(0.25·span): weight is 1 until local contrast reaches 15% of span and 0
        // from 40%.
        tv.ConvertTo(q, MatType.CV_32F, -1.0 / (0.25 * span), 1.6);
        var w = Smoothstep(q);
        var strong = new Mat();
        // Eroding spreads low weight out by r so the whole neighbourhood of a strong edge is
        // covered.
        Cv2.Erode(w, strong, k);
        w.Dispose();
        return strong;
    }

    static Mat Merge3(Mat single)
    {
        var m = new Mat();
        Cv2.Merge(new[] { single, single, single }, m);
        return m;
    }
}
