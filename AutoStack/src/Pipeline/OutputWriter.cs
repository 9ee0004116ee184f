using OpenCvSharp;

namespace AutoStack.Pipeline;

public static class OutputWriter
{
    /// <summary>Salva l'immagine stirata da lo..hi all'intera scala di <paramref name="bits"/> bit
    /// (8 o 16), canali invariati; il formato segue l'estensione del percorso.</summary>
    public static void Save(string path, Mat image, double lo, double hi, int bits)
    {
        double full = bits > 8 ? 65535 : 255;
        double k = full / Math.Max(1e-9, hi - lo);
        using var scaled = new Mat();
        image.ConvertTo(scaled, MatType.MakeType(bits > 8 ? MatType.CV_16U : MatType.CV_8U, image.Channels()), k, -lo * k);
        Cv2.ImWrite(path, scaled);
    }
}
