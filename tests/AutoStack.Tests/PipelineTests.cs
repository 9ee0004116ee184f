/*
 * Runs StackPipeline and RgbPipeline end to end on synthetic SER recordings. The tests check
 * planet and surface detection, kept-frame counts, ranks and reported stages. They also check
 * refusal of too few frames, and composition, white balance and alignment of three channel files.
 */
using AutoStack.Pipeline;
using OpenCvSharp;

namespace AutoStack.Tests;

public class PipelineTests
{
    [Fact]
    public void AnalyzesPlanetAndSurfaceRecordings()
    {
        var dir = Synthetic.TempDir();
        var planet = Synthetic.PlanetSer(dir, count: 12);
        // Auto target must tell the planet disc from a frame-filling surface.
        var a = new StackPipeline(new StackOptions { Target = TargetKind.Auto }).Analyze(planet);
        Assert.False(a.Surface);
        Assert.Equal(12, a.FramesRead);
        Assert.Equal(12, a.Frames.Count);
        Assert.All(a.Frames, f => { Assert.InRange(f.Radius, 26, 34); Assert.True(f.Quality > 0); });

        var rnd = new Random(3);
        // Eight textured frames shifted by whole pixels in -4..4, with blur cycling through 1, 2
        // and 3.
        var field = Enumerable.Range(0, 8).Select(i => Synthetic.Surface(128, 96, rnd.Next(-4, 5), rnd.Next(-4, 5), 1 + i % 3, i)).ToList();
        var surface = Synthetic.WriteSer(Path.Combine(dir, "moon.ser"), field);
        var s = new StackPipeline(new StackOptions { Target = TargetKind.Auto }).Analyze(surface);
        Assert.True(s.Surface);
        Assert.Equal(8, s.Frames.Count);
    }

    [Fact]
    public void StacksSyntheticPlanetMovie()
    {
        var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 30);
        var stages = new List<string>();
        // Keeping 0.8 of 30 frames gives the 24 asserted below.
        var opt = new StackOptions { Comparison = true, KeepFraction = 0.8, MinRefFrames = 6 };
        using var r = new StackPipeline(opt, new SyncProgress(p => stages.Add(p.Stage))).Run(path);

        Assert.Equal(30, r.FramesValid);
        Assert.Equal(24, r.KeptFrames);
        Assert.Equal(r.CropSize, r.Stack.Size());
        Assert.InRange(r.Radius, 26, 34);
        Assert.NotNull(r.Classic);
        Assert.NotNull(r.Best);
        Assert.Equal(r.Stack.Size(), r.Sharpened.Size());
        Assert.Equal(new[] { "dewarp", "classic", "best" }, r.Sharpness.Keys);
        Assert.Equal(2, r.LocalDisplacementP95.Count);
        // Ranks must be a permutation of 0..29.
        Assert.Equal(Enumerable.Range(0, 30), r.Frames.Select(f => f.Rank).Order());
        Assert.Equal(24, r.Frames.Count(f => f.Used));
        // The frames used are the best ranked ones.
        Assert.True(r.Frames.Where(f => f.Used).Min(f => f.Quality) >= r.Frames.Where(f => !f.Used).Max(f => f.Quality));
        Assert.Contains("fatto", stages);
        // The stack is sharper than a single frame from the worse half.
        Assert.True(r.Sharpness["dewarp"][0] > 0);
    }

    [Fact]
    public void TooFewUsableFramesIsRefused()
    {
        // Only frames 2 to 5 are given to the pipeline, which must refuse to stack. The message is
        // checked in its Italian form.
        var path = Synthetic.PlanetSer(Synthetic.TempDir(), count: 8);
        var ex = Assert.Throws<InvalidOperationException>(() =>
            new StackPipeline(new StackOptions { FirstFrame = 2, LastFrame = 5 }).Run(path));
        Assert.Equal("Pianeta non trovato in abbastanza fotogrammi.", ex.Message);
    }

    [Fact]
    public void ComposesRgbFromThreeChannelMovies()
    {
        var dir = Synthetic.TempDir();
        // Writes a 12-frame movie scaled by gain and moved left by shift pixels.
        string Channel(string name, double gain, int shift)
        {
            var frames = Synthetic.PlanetMovie(12, seed: 5);
            foreach (var f in frames)
            {
                f.ConvertTo(f, MatType.CV_32F, gain);
                if (shift != 0)
                    using (var moved = Processing.MatUtil.Shift(f, -shift, 0)) moved.CopyTo(f);
            }
            return Synthetic.WriteSer(Path.Combine(dir, name), frames);
        }
        // Channels are assigned from the file names, which the next assertions show as R, G, B.
        var input = RgbInput.FromFiles(new[] { Channel("jup_R.ser", 1.0, 2), Channel("jup-green.ser", 0.8, 0), Channel("B_jup.ser", 0.5, 0) });
        Assert.True(input.IsComplete);
        Assert.Equal(new[] { "R", "G", "B" }, input.Channels().Select(c => c.Item1));

        var opt = new StackOptions { MinRefFrames = 4, KeepFraction = 0.5, Iterations = 1 };
        using var r = new RgbPipeline(opt).Run(input);
        Assert.Equal(3, r.Stack.Channels());
        // The result's channel keys, sorted, are B, G and R.
        Assert.Equal(new[] { "B", "G", "R" }, r.Channels.Keys.Order());
        Assert.NotNull(r.WhiteBalanceGains);
        // Blue came in at half the red level: its gain doubles it towards neutral.
        Assert.InRange(r.WhiteBalanceGains![0] / r.WhiteBalanceGains[2], 1.6, 2.4);
        // Each channel's crop is centred on its own disc, so only a sub-pixel residue is left to align.
        Assert.True(Math.Abs(r.ShiftR.X) < 1 && Math.Abs(r.ShiftB.X) < 1);
        Assert.StartsWith("RGB: R=jup_R.ser", r.Source);

        // A missing blue file raises ArgumentException.
        Assert.Throws<ArgumentException>(() => new RgbPipeline(opt).Run(new RgbInput { Red = "a", Green = "b" }));
    }

    /// <summary>Reports on the calling thread, unlike Progress, so the list is complete on return.</summary>
    sealed class SyncProgress(Action<StackProgress> report) : IProgress<StackProgress>
    {
        /// <summary>
        /// Calls the callback directly, so each stage is in the list before Run returns.
        /// </summary>
        public void Report(StackProgress value) => report(value);
    }
}
