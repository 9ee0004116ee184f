/*
 * Estimates the translation between a reference frame and another frame by ECC (enhanced
 * correlation coefficient) alignment. Shift blurs both frames and hands them to ShiftBlurred.
 * ShiftBlurred turns an OpenCV exception from ECC into a zero shift.
 */
using OpenCvSharp;

namespace AutoStack.Processing;

public static class Aligner
{
    static readonly TermCriteria Criteria =
        new(CriteriaTypes.Eps | CriteriaTypes.Count, 100, 1e-4);

    /// ECC translation (dx,dy). Returns (0,0) on failure.
    public static (double dx, double dy) ShiftBlurred(Mat refBlurred, Mat imgBlurred)
    {
        // The identity warp starts the search at zero shift, and the refined x and y offsets end
        // up in column 2.
        using var warp = Mat.Eye(2, 3, MatType.CV_32F).ToMat();
        try
        {
            Cv2.FindTransformECC(refBlurred, imgBlurred, warp, MotionTypes.Translation,
                                 Criteria, null, gaussFiltSize: 1);
        }
        catch (OpenCVException)
        {
            return (0, 0);
        }
        return (warp.At<float>(0, 2), warp.At<float>(1, 2));
    }

    public static (double dx, double dy) Shift(Mat refGray, Mat gray, double blur = 2.0)
    {
        using var r = MatUtil.Blur(refGray, blur);
        using var b = MatUtil.Blur(gray, blur);
        return ShiftBlurred(r, b);
    }
}
