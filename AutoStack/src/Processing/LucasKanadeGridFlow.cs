using OpenCvSharp;

namespace AutoStack.Processing;

public sealed class LucasKanadeGridFlow : IFlowEstimator
{
    private static readonly TermCriteria Criteria = new(CriteriaTypes.Eps | CriteriaTypes.Count, 30, 0.01);

    public Mat? Region { get; set; }   // maschera CV_8U dei punti validi: al di fuori, niente stima → campo 0

    public void Compute(Mat refU8, Mat imgU8, out Mat fx, out Mat fy)
    {
        // grosso: piramide profonda, finestra grande → il grosso lascia resti che il fine riprende
        Grid(refU8, imgU8, stride: 4, win: 21, levels: 3, sigma: 3.0, Region, out var coarseX, out var coarseY);
        // precorrezione: warpa img con il flusso grosso, poi stima i residui fini
        var (gx0, gy0) = MatUtil.Grid(refU8.Size());
        using var mapX = new Mat(); Cv2.Add(gx0, coarseX, mapX);
        using var mapY = new Mat(); Cv2.Add(gy0, coarseY, mapY);
        using var rectified0 = MatUtil.Remap(imgU8, mapX, mapY);
        Grid(refU8, rectified0, stride: 4, win: 17, levels: 1, sigma: 2.5,
             region: Region, out var fineX, out var fineY);
        fx = new Mat(); fy = new Mat();
        // This sum assumes the residual is small enough that sampling the coarse field at the same
        // point is accurate.
        Cv2.Add(coarseX, fineX, fx);   // somma di scostamenti: coarse + residuo fine
        Cv2.Add(coarseY, fineY, fy);
        coarseX.Dispose(); coarseY.Dispose(); fineX.Dispose(); fineY.Dispose();
    }

    /// <summary>LK sparso su griglia regolare (non punti d'angolo), densificato con normalized
    /// convolution gaussiana: campo definito anche tra i punti della griglia e dove l'attracco
    /// manca. fx/fy hanno la dimensione di refU8.</summary>
    private static void Grid(Mat refU8, Mat imgU8, int stride, int win, int levels, double sigma,
                             Mat? region, out Mat fx, out Mat fy)
    {
        int H = refU8.Rows, W = refU8.Cols;
        var pts = new List<Point2f>((W / stride + 1) * (H / stride + 1));
        var rgIdx = region?.GetGenericIndexer<byte>();
        for (int y = stride / 2; y < H; y += stride)
            for (int x = stride / 2; x < W; x += stride)
                if (rgIdx == null || rgIdx[y, x] != 0) pts.Add(new Point2f(x, y));
        var p0 = pts.ToArray();
        // With no usable grid point the field is all zero, i.e. the identity warp.
        if (p0.Length == 0) { fx = new Mat(H, W, MatType.CV_32F, Scalar.All(0)); fy = new Mat(H, W, MatType.CV_32F, Scalar.All(0)); return; }  // nessun punto utile nella maschera: campo nullo (identità)
        var p1 = new Point2f[p0.Length];
        Cv2.CalcOpticalFlowPyrLK(refU8, imgU8, p0, ref p1, out var status, out _,
                                 new Size(win, win), levels, Criteria, OpticalFlowFlags.None, 1e-4);
        var sx = new float[H * W]; var sy = new float[H * W]; var sw = new float[H * W];
        for (int i = 0; i < p0.Length; i++)
        {
            if (status[i] != 1) continue;   // scarto LK: punto non tracciato
            // Each grid point sits on its own pixel, so no two samples share an index k.
            int k = ((int)p0[i].Y * W + (int)p0[i].X);
            sx[k] = p1[i].X - p0[i].X; sy[k] = p1[i].Y - p0[i].Y; sw[k] = 1f;
        }
        using var X = FromArray(sx, H, W);
        using var Y = FromArray(sy, H, W);
        using var Wm = FromArray(sw, H, W);
        using var bx = MatUtil.Blur(X, sigma);
        using var by = MatUtil.Blur(Y, sigma);
        using var bw = MatUtil.Blur(Wm, sigma);
        // Away from all tracked points bw is near zero; the 1e-6 makes the result fall to about
        // zero there rather than dividing by zero.
        Cv2.Add(bw, 1e-6, bw);
        fx = new Mat(); fy = new Mat();
        Cv2.Divide(bx, bw, fx); Cv2.Divide(by, bw, fy);
    }

    private static Mat FromArray(float[] data, int h, int w)
    {
        var m = new Mat(h, w, MatType.CV_32F);
        // Marshal.Copy assumes the new Mat is continuous, which holds for a freshly allocated one.
        System.Runtime.InteropServices.Marshal.Copy(data, 0, m.Data, data.Length);
        return m;
    }
}
