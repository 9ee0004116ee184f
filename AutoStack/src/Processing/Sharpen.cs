using OpenCvSharp;

namespace AutoStack.Processing;

public static class Sharpen
{
    /// <summary>
    /// Nitidezza a strati: lo strato k è la differenza fra le sfocature a baseSigma·2^(k-1) e
    /// baseSigma·2^k (dettaglio fine, medio, strutture, contrasto ampio) e torna nell'immagine
    /// moltiplicato per amounts[k]; 0 lascia l'immagine invariata. I due strati più fini sono
    /// ammorbiditi di denoise volte il proprio livello di rumore.
    /// </summary>
    public static Mat Wavelet(Mat img, double[] amounts, double baseSigma, double denoise)
    {
        var result = img.ToFloat();
        using var source = img.ToFloat();
        Mat finer = source.Clone();
        try
        {
            for (int k = 0; k < amounts.Length; k++)
            {
                Mat coarser = source.Blur(baseSigma * (1 << k));
                using (var layer = new Mat())
                {
                    Cv2.Subtract(finer, coarser, layer);
                    if (k < 2 && denoise > 0) Soften(layer, denoise);
                    Cv2.ScaleAdd(layer, amounts[k], result, result);
                }
                finer.Dispose();
                finer = coarser;
            }
        }
        finally { finer.Dispose(); }
        return result;
    }

    /// <summary>Soft threshold in place at denoise times the layer's noise (1.4826 × MAD).</summary>
    private static void Soften(Mat layer, double denoise)
    {
        using var abs = Cv2.Abs(layer).ToMat();
        double t = denoise * 1.4826 * abs.PercentileAll(50);
        if (t <= 0) return;
        using var shrunk = new Mat();
        Cv2.Subtract(abs, Scalar.All(t), shrunk);
        Cv2.Max(shrunk, 0, shrunk);
        using var den = new Mat();
        Cv2.Add(abs, Scalar.All(1e-12), den);
        using var gain = new Mat();
        Cv2.Divide(shrunk, den, gain);
        Cv2.Multiply(layer, gain, layer);
    }
}
