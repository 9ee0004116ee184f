using AutoStack.Pipeline;
using OpenCvSharp;

namespace AutoStack.App;

/// <summary>Scelta dei fotogrammi per qualità: intervallo, quota suggerita e grafico.</summary>
public static class QualityChart
{
    /// <summary>I fotogrammi analizzati con indice in first..last (last minore di 0 = fino alla fine).</summary>
    public static List<FrameStat> InRange(FrameAnalysis analysis, int first, int last) =>
        analysis.Frames.Where(f => f.Index >= first && (last < 0 || f.Index <= last)).ToList();

    /// <summary>
    /// Quota di fotogrammi da usare, in (0, 1], dal ginocchio della curva delle qualità ordinate:
    /// il punto più lontano dalla corda fra il migliore e il peggiore (assi normalizzati). Pochi
    /// fotogrammi nitidi e una lunga coda danno una quota piccola, una caduta finale una quota
    /// grande, una curva senza ginocchio tutti. 0 senza fotogrammi.
    /// </summary>
    public static double SuggestKeepFraction(IEnumerable<double> qualities)
    {
        var q = qualities.OrderByDescending(v => v).ToArray();
        if (q.Length == 0) return 0;
        double span = q[0] - q[^1];
        if (span <= 0) return 1;
        int knee = 0;
        double far = 0;
        for (int i = 0; i < q.Length; i++)
        {
            double x = (double)i / (q.Length - 1), y = (q[i] - q[^1]) / span;
            double d = Math.Abs(1 - x - y);
            if (d > far + 1e-9) { far = d; knee = i; }
        }
        return far <= 1e-9 ? 1 : (knee + 1.0) / q.Length;
    }

    /// <summary>Grafico BGR 8 bit: la qualità di ogni fotogramma sul suo indice, l'intervallo scelto
    /// in evidenza e in verde i fotogrammi che keepFraction userebbe.</summary>
    public static Mat Draw(FrameAnalysis analysis, int first, int last, double keepFraction)
    {
        const int W = 900, H = 360, left = 40, right = 16, top = 30, bottom = 36;
        var img = new Mat(H, W, MatType.CV_8UC3, new Scalar(16, 13, 11));
        int n = Math.Max(analysis.FramesRead, analysis.Frames.Count > 0 ? analysis.Frames.Max(f => f.Index) + 1 : 1);
        double qMax = analysis.Frames.Count > 0 ? analysis.Frames.Max(f => f.Quality) : 1;
        double qMin = analysis.Frames.Count > 0 ? analysis.Frames.Min(f => f.Quality) : 0;
        // The axis starts a little below the worst frame, so small differences stay visible.
        double q0 = qMin - 0.1 * (qMax - qMin), qSpan = Math.Max(1e-12, qMax - q0);
        int X(int i) => left + (int)Math.Round((double)i / Math.Max(1, n - 1) * (W - left - right));
        int Y(double q) => H - bottom - (int)Math.Round((q - q0) / qSpan * (H - top - bottom));

        int end = last < 0 ? n - 1 : Math.Min(last, n - 1);
        Cv2.Rectangle(img, new Point(X(first), top), new Point(X(end), H - bottom), new Scalar(50, 40, 30), -1);

        var inRange = InRange(analysis, first, last);
        // The same rule as the frame readout: the best max(1, count × keep) frames of the range.
        int keep = Math.Max(1, (int)(inRange.Count * keepFraction));
        var used = inRange.OrderByDescending(f => f.Quality).Take(keep).Select(f => f.Index).ToHashSet();
        foreach (var f in analysis.Frames)
        {
            var col = used.Contains(f.Index) ? new Scalar(90, 210, 90)
                : f.Index >= first && f.Index <= end ? new Scalar(170, 160, 150) : new Scalar(80, 75, 70);
            Cv2.Line(img, new Point(X(f.Index), H - bottom), new Point(X(f.Index), Y(f.Quality)), col, 1);
        }

        var axis = new Scalar(140, 140, 140);
        Cv2.Line(img, new Point(left, H - bottom), new Point(W - right, H - bottom), axis, 1);
        Cv2.Line(img, new Point(left, top), new Point(left, H - bottom), axis, 1);
        var font = HersheyFonts.HersheySimplex;
        Cv2.PutText(img, L.F("fotogrammi usati: {0} su {1}", used.Count, inRange.Count), new Point(left, 20),
                    font, 0.5, new Scalar(90, 210, 90), 1, LineTypes.AntiAlias);
        Cv2.PutText(img, "1", new Point(left - 4, H - 12), font, 0.45, axis, 1, LineTypes.AntiAlias);
        Cv2.PutText(img, n.ToString(), new Point(W - right - 40, H - 12), font, 0.45, axis, 1, LineTypes.AntiAlias);
        Cv2.PutText(img, L.T("fotogramma"), new Point(W / 2 - 40, H - 12), font, 0.45, axis, 1, LineTypes.AntiAlias);
        return img;
    }
}
