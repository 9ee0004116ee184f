using System.Text;
using OpenCvSharp;

namespace AutoStack.Tests;

/// <summary>Synthetic recordings written by the tests: a banded, spotted disc that jitters and
/// blurs differently from frame to frame, or a textured field that fills the whole frame.</summary>
static class Synthetic
{
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "autostack-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A float frame (0..200) of a planet at (cx, cy) with radius r.</summary>
    public static Mat Planet(int w, int h, double cx, double cy, double r, double blur, int seed)
    {
        var m = new Mat(h, w, MatType.CV_32F, Scalar.All(12));
        var idx = m.GetGenericIndexer<float>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double dx = x - cx, dy = y - cy, d = Math.Sqrt(dx * dx + dy * dy);
                if (d > r) continue;
                double band = 0.75 + 0.25 * Math.Sin(dy / r * 9.0) + 0.08 * Math.Sin(dx / r * 23 + dy / r * 7);
                double limb = Math.Sqrt(1 - d * d / (r * r + 1e-9));
                idx[y, x] = (float)(12 + 170 * band * (0.45 + 0.55 * limb));
            }
        Cv2.Circle(m, new Point((int)(cx + 0.3 * r), (int)(cy - 0.2 * r)), Math.Max(2, (int)(0.12 * r)), Scalar.All(60), -1);
        // A moon well off the disc, seen only when the whole frame is stacked.
        Cv2.Circle(m, new Point((int)Math.Round(cx + 1.7 * r), (int)Math.Round(cy + 0.3 * r)), 2, Scalar.All(150), -1);
        return Finish(m, blur, seed);
    }

    /// <summary>A float frame of a textured field (a lunar surface) shifted by (dx, dy).</summary>
    public static Mat Surface(int w, int h, double dx, double dy, double blur, int seed)
    {
        var m = new Mat(h, w, MatType.CV_32F);
        var idx = m.GetGenericIndexer<float>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double u = x + dx, v = y + dy;
                idx[y, x] = (float)(110 + 40 * Math.Sin(u / 7.0) * Math.Cos(v / 9.0) + 25 * Math.Sin((u + 2 * v) / 13.0));
            }
        return Finish(m, blur, seed);
    }

    static Mat Finish(Mat m, double blur, int seed)
    {
        if (blur > 0) Cv2.GaussianBlur(m, m, new Size(), blur);
        using var noise = new Mat(m.Size(), MatType.CV_32F);
        var rng = new RNG((ulong)seed + 1);
        rng.Fill(noise, DistributionType.Normal, 0.0, 1.5);
        Cv2.Add(m, noise, m);
        return m;
    }

    /// <summary>Frames of a jittered planet whose blur changes from frame to frame.</summary>
    public static List<Mat> PlanetMovie(int count, int w = 160, int h = 120, double r = 30, int seed = 1)
    {
        var rnd = new Random(seed);
        return Enumerable.Range(0, count).Select(i => Planet(w, h,
            w / 2.0 + rnd.NextDouble() * 6 - 3, h / 2.0 + rnd.NextDouble() * 6 - 3, r,
            0.6 + 2.0 * rnd.NextDouble(), seed * 1000 + i)).ToList();
    }

    /// <summary>Writes float frames (1 or 3 channels) as a SER file of the given colour id and depth.</summary>
    public static string WriteSer(string path, IReadOnlyList<Mat> frames, int colorId = 0, int depth = 8, int? headerCount = null)
    {
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        bw.Write(Encoding.ASCII.GetBytes("LUCAM-RECORDER"));
        bw.Write(0); bw.Write(colorId); bw.Write(0);
        bw.Write(frames[0].Width); bw.Write(frames[0].Height); bw.Write(depth);
        bw.Write(headerCount ?? frames.Count);
        bw.Write(new byte[178 - 14 - 7 * 4]);
        foreach (var f in frames)
        {
            using var raw = new Mat();
            f.ConvertTo(raw, MatType.MakeType(depth > 8 ? MatType.CV_16U : MatType.CV_8U, f.Channels()), depth > 8 ? 256 : 1);
            var buf = new byte[raw.Total() * raw.ElemSize()];
            System.Runtime.InteropServices.Marshal.Copy(raw.Data, buf, 0, buf.Length);
            bw.Write(buf);
        }
        return path;
    }

    public static string PlanetSer(string dir, string name = "planet.ser", int count = 30, int seed = 1)
    {
        var frames = PlanetMovie(count, seed: seed);
        try { return WriteSer(Path.Combine(dir, name), frames); }
        finally { frames.ForEach(f => f.Dispose()); }
    }
}
