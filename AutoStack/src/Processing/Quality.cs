using OpenCvSharp;

namespace AutoStack.Processing;

public static class Quality
{
    /// Mean squared Laplacian inside mask, normalised by the squared mean brightness:
    /// mean((∇²I)²)/(mean(I)²+ε), on a Gaussian pre-filtered image (rejects AWGN).
    public static double Sharpness(Mat gray, Mat? mask, double noiseSigma = 1.2)
    {
        // Pre-blur keeps pixel noise from dominating the squared Laplacian.
        using var a = MatUtil.Blur(gray, noiseSigma);
        using var lap = new Mat();
        Cv2.Laplacian(a, lap, MatType.CV_32F, 3);
        using var sq = lap.Mul(lap).ToMat();
        double mean = MatUtil.Mean(a, mask);
        double meanSq = MatUtil.Mean(sq, mask);
        // Dividing by mean² makes the score independent of overall brightness; epsilon keeps a
        // black frame finite.
        return meanSq / (mean * mean + 1e-6);
    }
}
