/*
 * Finds a planet disc in a grayscale frame by thresholding a blurred copy and keeping the largest
 * bright connected blob. Mask returns that blob with its geometry. Detect and LooksLikeSurface
 * each call Mask afresh, so each repeats the full detection. Other helpers build field and disc
 * masks, grow or shrink masks, and cut fixed-size windows with replicated edges.
 */
using OpenCvSharp;

namespace AutoStack.Processing;

public static class Planet
{
    /// Filled planet disc on the largest bright connected blob. Returns null if
    /// no blob ≥ 200 px (≈16 px diameter) exists.
    public static Mat? Mask(Mat gray, out PlanetGeometry geo)
    {
        geo = default;
        using var blur = MatUtil.Blur(gray, 3.0);
        // The threshold sits a quarter of the way from the 10th to the 99.5th percentile; lo 20
        // and hi 220 give 70, so a few hot pixels barely move it.
        float lo = MatUtil.Percentile(blur, 10, null, 4), hi = MatUtil.Percentile(blur, 99.5, null, 4);
        // A flat frame has no span to threshold, so no disc is reported.
        if (hi - lo <= 1e-6f) return null;
        using var thr = new Mat();
        Cv2.Threshold(blur, thr, lo + 0.25 * (hi - lo), 255, ThresholdTypes.Binary);
        using var u8 = new Mat();
        // Connected-component labelling needs an 8-bit binary image.
        thr.ConvertTo(u8, MatType.CV_8U);

        using var labels = new Mat();
        using var stats  = new Mat();
        using var cents  = new Mat();
        int n = Cv2.ConnectedComponentsWithStats(u8, labels, stats, cents, PixelConnectivity.Connectivity8);
        // Label 0 is the background, so a count of 1 means no bright region; the search loop
        // starts at 1.
        if (n <= 1) return null;
        int best = 1, bestArea = 0;
        for (int i = 1; i < n; i++)
        {
            int a = stats.At<int>(i, (int)ConnectedComponentsTypes.Area);
            if (a > bestArea) { bestArea = a; best = i; }
        }
        // An area of 200 pixels is a filled circle of radius about 8.
        if (bestArea < 200) return null;

        double cx = cents.At<double>(best, 0), cy = cents.At<double>(best, 1);
        int left = stats.At<int>(best, (int)ConnectedComponentsTypes.Left);
        int top = stats.At<int>(best, (int)ConnectedComponentsTypes.Top);
        int bw = stats.At<int>(best, (int)ConnectedComponentsTypes.Width);
        int bh = stats.At<int>(best, (int)ConnectedComponentsTypes.Height);
        // The radius assumes a filled circle: area 314 gives about 10. The two extents are the
        // larger centroid-to-box-edge distance per axis, so a lopsided blob reports its longer
        // half.
        geo = new PlanetGeometry(cx, cy, Math.Sqrt(bestArea / Math.PI),
                                 Math.Max(cx - left, left + bw - cx),
                                 Math.Max(cy - top, top + bh - cy));

        // binary mask of that component only
        var mask = new Mat();
        // Equal lower and upper bounds select exactly the chosen label as 255.
        Cv2.InRange(labels, new Scalar(best), new Scalar(best), mask);
        return mask;
    }

    public static PlanetGeometry? Detect(Mat gray)
    {
        using var mask = Mask(gray, out var g);
        return mask is null ? null : g;
    }

    /// Detected bright blob touches the frame → surface closeup, not a disc.
    public static bool LooksLikeSurface(Mat gray)
    {
        using var mask = Mask(gray, out _);
        if (mask is null) return false;
        var r = Cv2.BoundingRect(mask);
        // Counts the frame sides that the blob's bounding box comes within a pixel of.
        int touch = (r.Left <= 1 ? 1 : 0) + (r.Top <= 1 ? 1 : 0)
                  + (r.Right >= gray.Width - 1 ? 1 : 0) + (r.Bottom >= gray.Height - 1 ? 1 : 0);
        double fill = Cv2.CountNonZero(mask) / (double)(gray.Width * gray.Height);
        // Three touched sides always mean surface; two touched sides, as in a corner, count only
        // when the blob covers over 40% of the frame.
        return touch >= 3 || (touch >= 2 && fill > 0.4);
    }

    public static Mat FieldMask(Size size, int margin)
    {
        var m = new Mat(size, MatType.CV_8U, Scalar.All(0));
        // The margin must be under half of each side, or the inner rectangle has no positive size.
        using var roi = new Mat(m, new Rect(margin, margin, size.Width - 2 * margin, size.Height - 2 * margin));
        roi.SetTo(Scalar.All(255));
        return m;
    }

    public static Mat Disk(Size size, double cx, double cy, double r)
    {
        var m = new Mat(size, MatType.CV_8U, Scalar.All(0));
        Cv2.Circle(m, new Point((int)Math.Round(cx), (int)Math.Round(cy)), (int)Math.Round(r),
                   Scalar.All(255), -1);
        return m;
    }

    public static Mat Erode(Mat mask, int radius)
    {
        var dst = new Mat();
        using var k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(2 * radius + 1, 2 * radius + 1));
        Cv2.Erode(mask, dst, k);
        return dst;
    }

    public static Mat Dilate(Mat mask, int radius)
    {
        var dst = new Mat();
        using var k = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2 * radius + 1, 2 * radius + 1));
        Cv2.Dilate(mask, dst, k);
        return dst;
    }

    /// Square crop centred at (cx,cy), edge-replicated when it falls off the frame
    /// (so off-edge window pixels get 0 weight via the mask, not black holes).
    public static Mat Crop(Mat frame, double cx, double cy, Size size)
    {
        // With cx 100.4 and width 64, x0 is 68.
        int x0 = (int)Math.Round(cx) - size.Width / 2, y0 = (int)Math.Round(cy) - size.Height / 2;
        var req = new Rect(x0, y0, size.Width, size.Height);
        var bounds = new Rect(0, 0, frame.Width, frame.Height);
        var dst = new Mat();
        var inter = req & bounds;
        // A window entirely off the frame comes back all zero, in the requested size and type.
        if (inter.Width <= 0 || inter.Height <= 0)
        {
            dst.Create(size, frame.Type());
            dst.SetTo(Scalar.All(0));
            return dst;
        }
        // Each border width is how far the request overhangs that frame side; x0 of -5 pads 5
        // columns on the left.
        using (var src = new Mat(frame, inter))
            Cv2.CopyMakeBorder(src, dst, inter.Y - y0, req.Bottom - inter.Bottom,
                               inter.X - x0, req.Right - inter.Right, BorderTypes.Replicate);
        return dst;
    }
}
