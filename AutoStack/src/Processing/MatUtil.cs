using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Cv2 = OpenCvSharp.Cv2;
using Mat = OpenCvSharp.Mat;
using MatType = OpenCvSharp.MatType;
using Size = OpenCvSharp.Size;

namespace AutoStack.Processing;

/// Mat/Array bridging and frame preparation helpers shared by the pipeline
/// stages. All heavy lifting is delegated to OpenCV; C# keeps the policy.
public static class MatUtil
{
    /// Copies a 1-channel float Mat into a managed float array (row-major).
    public static float[] ToFloatArray(Mat m)
    {
        if (m.Type() != MatType.CV_32FC1)
        {
            throw new ArgumentException("serve CV_32FC1");
        }
        // Non-continuous input is cloned first so the data occupies one contiguous block; the
        // clone is disposed on return, continuous input is read in place.
        using var c = m.IsContinuous() ? null : m.Clone();
        var mm = c ?? m;
        // Rows times Cols as long avoids int overflow of the product; an element count above int
        // range still fails at array creation.
        var a = new float[mm.Rows * (long)mm.Cols];
        // The data is continuous, so a single Marshal.Copy covers all rows.
        Marshal.Copy(mm.Data, a, 0, a.Length);
        return a;
    }

    /// Copies a 1-channel byte Mat into a managed byte array.
    public static byte[] ToByteArray(Mat m)
    {
        if (m.Type() != MatType.CV_8UC1)
        {
            throw new ArgumentException("serve CV_8UC1");
        }
        // Same continuity rule as ToFloatArray: a non-continuous mask is cloned so one
        // Marshal.Copy reads every row.
        using var c = m.IsContinuous() ? null : m.Clone();
        var mm = c ?? m;
        var a = new byte[mm.Rows * (long)mm.Cols];
        Marshal.Copy(mm.Data, a, 0, a.Length);
        return a;
    }

    /// Nearest-rank percentile of the pixel values, optionally
    /// restricted to a mask, subsampled by `stride`.
    public static float Percentile(this Mat m, double p, Mat? mask = null, int stride = 1)
    {
        var a = ToFloatArray(m);
        var mk = mask != null ? ToByteArray(mask) : null;
        int n = 0;
        // One slot per sampled index: 10 pixels with stride 3 give indices 0, 3, 6, 9, so 4 slots.
        var buf = new float[(a.Length + stride - 1) / stride];
        for (int i = 0; i < a.Length; i += stride)
        {
            // The mask is indexed with the image's flat index, so it must have the same size and
            // row-major layout as m.
            if (mk == null || mk[i] != 0)
            {
                buf[n++] = a[i];
            }
        }
        // An empty selection (mask all zero) yields 0 rather than an error.
        if (n == 0)
        {
            return 0;
        }
        // Nearest rank over the n kept samples: p = 50 with n = 5 gives k = round(2.0) = 2, the
        // middle value.
        int k = (int)Math.Round(p / 100.0 * (n - 1));
        // Quickselect with a fixed-seed random pivot for reproducibility.
        return QuickSelect(buf, n, Math.Max(0, Math.Min(n - 1, k)));
    }

    /// <summary>
    /// Partially reorders the first n entries of a in place and returns the k-th smallest; entries
    /// past n are never read.
    /// </summary>
    private static float QuickSelect(float[] a, int n, int k)
    {
        int lo = 0, hi = n - 1;
        var rnd = new Random(1);
        while (lo < hi)
        {
            float pivot = a[lo + rnd.Next(hi - lo + 1)];
            // Hoare-style partition into [lo..j] <= pivot <= [i..hi].
            int i = lo, j = hi;
            while (i <= j)
            {
                while (a[i] < pivot)
                {
                    i++;
                }
                while (a[j] > pivot)
                {
                    j--;
                }
                if (i <= j)
                {
                    (a[i], a[j]) = (a[j], a[i]);
                    i++;
                    j--;
                }
            }
            // After the partition, [lo..j] <= pivot <= [i..hi]; k is in one side, or between them,
            // where a[k] equals the pivot.
            if (k <= j)
            {
                hi = j;
            }
            else if (k >= i)
            {
                lo = i;
            }
            else
            {
                return a[k];
            }
        }
        return a[k];
    }

    /// A percentile computed on a subsample of the (float32) image.
    public static float PercentileAll(this Mat img, double p)
    {
        // A clone, so the input is never reshaped or modified.
        using var f = img.Clone();
        using var s = f.Reshape(1, 1);
        // The stride keeps the sample near 400,000 values: a 2,000,000-pixel frame uses every 5th
        // pixel.
        return Percentile(s, p, stride: Math.Max(1, (int)(s.Total() / 400_000)));
    }

    /// Converts any image to 8-bit BGR (for display) given a stretch range on
    /// the **raw** value range.
    public static Mat To8BitBgr(Mat img, double lo, double hi)
    {
        var f = new Mat();
        // The 1e-9 floor keeps the scale finite when hi <= lo.
        double k = 255.0 / Math.Max(1e-9, hi - lo);
        img.ConvertTo(f, MatType.MakeType(MatType.CV_8U, img.Channels()), k, -lo * k);
        if (f.Channels() == 1)
        {
            Cv2.CvtColor(f, f, OpenCvSharp.ColorConversionCodes.GRAY2BGR);
        }
        return f;
    }

    /// <summary>
    /// A null mask becomes an empty Mat, which OpenCV treats as no mask.
    /// </summary>
    public static double Mean(Mat m, Mat? mask = null) => Cv2.Mean(m, mask ?? new Mat()).Val0;

    public static Mat Blur(this Mat m, double sigma)
    {
        var o = new Mat();
        // An empty kernel size lets OpenCV derive the size from sigma.
        Cv2.GaussianBlur(m, o, new Size(), sigma, sigma);
        return o;
    }

    /// A float32 gray image (luminance if colour) from any input.
    public static Mat ToGray32(this Mat img)
    {
        var f = new Mat();
        if (img.Channels() == 1)
        {
            img.ConvertTo(f, MatType.CV_32F);
        }
        else
        {
            using var c = new Mat();
            img.ConvertTo(c, MatType.CV_32F);
            Cv2.CvtColor(c, f, OpenCvSharp.ColorConversionCodes.BGR2GRAY);
        }
        return f;
    }

    /// A float32 copy of any input, channels preserved.
    public static Mat ToFloat(this Mat img)
    {
        var f = new Mat();
        img.ConvertTo(f, MatType.MakeType(MatType.CV_32F, img.Channels()));
        return f;
    }

    /// Converts a float32 image back to 8-bit, stretching `[lo, hi]`.
    public static Mat ToU8(Mat gray, double lo, double hi)
    {
        var u = new Mat();
        // Equal bounds leave no range to stretch: k is 0 and the output is flat.
        double k = hi - lo > 1e-9 ? 255.0 / (hi - lo) : 0;
        gray.ConvertTo(u, MatType.CV_8U, k, -lo * k);
        return u;
    }

    /// `m` clipped to `[lo, hi]`.
    public static Mat Clip(Mat m, double lo, double hi)
    {
        var o = new Mat();
        // Lower bound first, then upper; if lo > hi every pixel ends at hi.
        Cv2.Max(m, lo, o);
        Cv2.Min(o, hi, o);
        return o;
    }

    /// Cached absolute-coordinate grids `(x, y)` for a given frame size.
    public static (Mat X, Mat Y) Grid(Size s)
    {
        // One grid pair per size, shared by all callers and never disposed, so callers must not
        // dispose or write into the returned Mats.
        return grids.GetOrAdd(s, sz =>
        {
            var gx = new Mat(sz, MatType.CV_32F);
            var gy = new Mat(sz, MatType.CV_32F);
            var rx = new float[sz.Width];
            for (int x = 0; x < sz.Width; x++)
            {
                rx[x] = x;
            }
            // ry holds a single row filled with the current y, so each gy row is constant.
            var ry = new float[sz.Width];
            for (int y = 0; y < sz.Height; y++)
            {
                for (int x = 0; x < sz.Width; x++)
                {
                    ry[x] = y;
                }
                Marshal.Copy(rx, 0, gx.Ptr(y), sz.Width);
                Marshal.Copy(ry, 0, gy.Ptr(y), sz.Width);
            }
            return (gx, gy);
        });
    }

    private static readonly ConcurrentDictionary<Size, (Mat X, Mat Y)> grids = new();

    /// Warps `src` by `(mapX, mapY)` with bicubic interpolation, border = reflect.
    public static Mat Remap(Mat src, Mat mapX, Mat mapY)
    {
        var o = new Mat();
        Cv2.Remap(
            src,
            o,
            mapX,
            mapY,
            OpenCvSharp.InterpolationFlags.Cubic,
            OpenCvSharp.BorderTypes.Reflect);
        return o;
    }

    /// Shifts a **float32 single-channel** image by sub-pixel `(dx, dy)` with
    /// bicubic resampling (inverse map, border = reflect).
    public static Mat Shift(Mat src, double dx, double dy)
    {
        var o = new Mat();
        using var m = new Mat(2, 3, MatType.CV_64F);
        m.Set(0, 0, 1.0);
        m.Set(0, 1, 0.0);
        m.Set(0, 2, dx);
        m.Set(1, 0, 0.0);
        m.Set(1, 1, 1.0);
        m.Set(1, 2, dy);
        Cv2.WarpAffine(
            src,
            o,
            m,
            src.Size(),
            OpenCvSharp.InterpolationFlags.Cubic | OpenCvSharp.InterpolationFlags.WarpInverseMap,
            OpenCvSharp.BorderTypes.Reflect);
        return o;
    }
}
