using OpenCvSharp;

namespace AutoStack.Processing;

/// <summary>Colore degli stack BGR float32: allineamento dei canali, bilanciamento, saturazione.
/// Ogni funzione restituisce un Mat nuovo.</summary>
public static class ColorTools
{
    /// <summary>Guadagni per canale, in ordine B, G, R.</summary>
    public sealed record WhiteBalance(double[] Gains);

    /// <summary>Porta B e R su G con uno spostamento sub-pixel (ECC); gli spostamenti sono (X, Y).</summary>
    public static Mat AlignChannels(Mat bgr, out (double X, double Y) shiftB, out (double X, double Y) shiftR)
    {
        var ch = bgr.Split();
        try
        {
            shiftB = Aligner.Shift(ch[1], ch[0]);
            shiftR = Aligner.Shift(ch[1], ch[2]);
            using var b = MatUtil.Shift(ch[0], shiftB.X, shiftB.Y);
            using var r = MatUtil.Shift(ch[2], shiftR.X, shiftR.Y);
            var dst = new Mat();
            Cv2.Merge(new[] { b, ch[1], r }, dst);
            return dst;
        }
        finally { foreach (var c in ch) c.Dispose(); }
    }

    /// <summary>Guadagni che rendono neutro il disco: la mediana di ogni canale sul disco portata
    /// su quella del verde.</summary>
    public static WhiteBalance ComputeWhiteBalance(Mat bgr, Mat diskMask)
    {
        var ch = bgr.Split();
        try
        {
            var med = ch.Select(c => Math.Max(1e-9, c.Percentile(50, diskMask))).ToArray();
            return new WhiteBalance(med.Select(m => med[1] / m).ToArray());
        }
        finally { foreach (var c in ch) c.Dispose(); }
    }

    public static Mat Apply(Mat bgr, WhiteBalance wb)
    {
        var dst = new Mat();
        Cv2.Multiply(bgr, new Scalar(wb.Gains[0], wb.Gains[1], wb.Gains[2]), dst);
        return dst;
    }

    /// <summary>Saturazione attorno alla luminanza: 1 = invariata, 0 = grigio. Un'immagine a un
    /// canale torna invariata.</summary>
    public static Mat Saturate(Mat img, double s)
    {
        if (img.Channels() != 3) return img.Clone();
        using var gray = img.ToGray32();
        using var gray3 = new Mat();
        Cv2.Merge(new[] { gray, gray, gray }, gray3);
        var dst = new Mat();
        Cv2.AddWeighted(img, s, gray3, 1 - s, 0, dst);
        return dst;
    }
}
