/*
 * Tests QualityChart's frame-range filter, its keep-fraction suggestion and its chart drawing on a
 * small hand-made analysis. A separate test checks that OutputWriter maps a black-to-white range
 * onto the full 8- or 16-bit scale.
 */
using AutoStack.App;
using AutoStack.Pipeline;
using OpenCvSharp;

namespace AutoStack.Tests;

public class OutputTests
{
    /// <summary>
    /// Frame i gets quality qualities[i] and frame 3 is dropped, while FramesRead still counts
    /// every frame.
    /// </summary>
    static FrameAnalysis Analysis(params double[] qualities)
    {
        var a = new FrameAnalysis { Path = "x.ser", FramesRead = qualities.Length };
        // Frame 3 had no planet: it is missing from the analysis.
        a.Frames.AddRange(qualities.Select((q, i) => new FrameStat { Index = i, Quality = q }).Where(f => f.Index != 3));
        return a;
    }

    [Fact]
    public void QualityChartRangeAndSuggestion()
    {
        var a = Analysis(5, 1, 4, 9, 2, 8, 3, 7, 6, 10);
        // Range 2..5 yields 2, 4 and 5, since 3 is absent. An upper bound of -1 runs to the last
        // frame.
        Assert.Equal(new[] { 2, 4, 5 }, QualityChart.InRange(a, 2, 5).Select(f => f.Index));
        Assert.Equal(new[] { 7, 8, 9 }, QualityChart.InRange(a, 7, -1).Select(f => f.Index));

        // No qualities suggest keeping nothing. Equal qualities and a steady ramp from 1 to 20
        // suggest keeping everything.
        Assert.Equal(0, QualityChart.SuggestKeepFraction(Array.Empty<double>()));
        Assert.Equal(1, QualityChart.SuggestKeepFraction(new double[] { 3, 3, 3 }));
        Assert.Equal(1, QualityChart.SuggestKeepFraction(Enumerable.Range(1, 20).Select(i => (double)i)));
        // A few sharp frames over a long blurred tail: keep the few.
        var fewSharp = new double[] { 10, 9.5, 9 }.Concat(Enumerable.Repeat(2.0, 27)).Select((q, i) => q - 0.01 * i);
        Assert.InRange(QualityChart.SuggestKeepFraction(fewSharp), 0.05, 0.15);
        // Most frames good, a few ruined at the end: keep nearly all.
        var fewBad = Enumerable.Repeat(10.0, 27).Concat(new double[] { 2, 1.5, 1 }).Select((q, i) => q - 0.01 * i);
        Assert.InRange(QualityChart.SuggestKeepFraction(fewBad), 0.85, 0.95);
    }

    [Fact]
    public void QualityChartMarksTheFramesThatWouldBeUsed()
    {
        var a = Analysis(5, 1, 4, 9, 2, 8, 3, 7, 6, 10);
        // Frames 2 to 8 with half of them kept.
        using var chart = QualityChart.Draw(a, 2, 8, 0.5);
        Assert.Equal(MatType.CV_8UC3, chart.Type());
        // Frames 2..8 hold six analysed frames; the best three (5, 7, 8) are drawn green.
        var green = new HashSet<int>();
        var idx = chart.GetGenericIndexer<Vec3b>();
        // Skips 40 rows at top and bottom and collects each column holding the green used for kept
        // frames.
        for (int y = 40; y < chart.Rows - 40; y++)
            for (int x = 0; x < chart.Cols; x++)
                if (idx[y, x] == new Vec3b(90, 210, 90)) green.Add(x);
        Assert.Equal(3, green.Count);
    }

    [Fact]
    public void OutputWriterStretchesToTheFullRangeOfTheBits()
    {
        var dir = Synthetic.TempDir();
        // A 4x6 float image of (10, 60, 110), with pixel (0,0) set to 10 in every channel.
        using var img = new Mat(4, 6, MatType.CV_32FC3, new Scalar(10, 60, 110));
        img.Set(0, 0, new Vec3f(10, 10, 10));
        // Black 10 and white 110 map 10 to 0 and 110 to 65535. The value 60 lands at 32767.5, so
        // either rounding is accepted.
        OutputWriter.Save(Path.Combine(dir, "s.tif"), img, 10, 110, 16);
        using var tif = Cv2.ImRead(Path.Combine(dir, "s.tif"), ImreadModes.Unchanged);
        Assert.Equal(MatType.CV_16UC3, tif.Type());
        var mid = tif.At<Vec3w>(1, 1);
        Assert.Equal((0, 65535), ((int)mid.Item0, (int)mid.Item2));
        Assert.InRange(mid.Item1, 32767, 32768);
        Assert.Equal(new Vec3w(0, 0, 0), tif.At<Vec3w>(0, 0));
        // At 8 bits the same mapping puts 60 at 127.5.
        OutputWriter.Save(Path.Combine(dir, "s.png"), img, 10, 110, 8);
        using var png = Cv2.ImRead(Path.Combine(dir, "s.png"), ImreadModes.Unchanged);
        var px = png.At<Vec3b>(1, 1);
        Assert.Equal((0, 255), ((int)px.Item0, (int)px.Item2));
        Assert.InRange(px.Item1, 127, 128);
    }
}
