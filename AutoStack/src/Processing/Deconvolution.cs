using OpenCvSharp;

namespace AutoStack.Processing;

public static class Deconvolution
{
    /// <summary>Richardson-Lucy con PSF gaussiana di raggio <paramref name="sigma"/>, su immagini
    /// float a uno o tre canali. Sigma 0 (spenta) restituisce una copia.</summary>
    public static Mat RichardsonLucy(Mat img, double sigma = 0, int iterations = 30)
    {
        if (sigma <= 0 || iterations <= 0) return img.Clone();
        using var observed = img.ToFloat();
        // The multiplicative update needs non-negative data and a floor under the blurred estimate.
        Cv2.Max(observed, 0, observed);
        double eps = 1e-6 * Math.Max(1e-9, observed.PercentileAll(99.5));
        var estimate = observed.Clone();
        using var blurred = new Mat();
        using var ratio = new Mat();
        using var correction = new Mat();
        for (int i = 0; i < iterations; i++)
        {
            // The Gaussian is symmetric, so the same blur serves as the PSF and its mirror.
            Cv2.GaussianBlur(estimate, blurred, new Size(), sigma, sigma);
            Cv2.Max(blurred, eps, blurred);
            Cv2.Divide(observed, blurred, ratio);
            Cv2.GaussianBlur(ratio, correction, new Size(), sigma, sigma);
            Cv2.Multiply(estimate, correction, estimate);
        }
        return estimate;
    }
}
