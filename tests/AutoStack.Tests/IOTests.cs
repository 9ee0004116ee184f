/*
 * Writes synthetic SER files and an MJPG AVI into fresh temp folders and opens them through
 * FrameSource.Open. The tests check size, frame count, channels, depth and description. They also
 * read a frame by index, expect null past the end, enumerate all frames and reject files that are
 * neither SER nor video.
 */
using AutoStack.IO;
using OpenCvSharp;

namespace AutoStack.Tests;

public class IOTests
{
    [Theory]
    [InlineData(0, 8, 1)]     // mono 8 bit
    [InlineData(0, 16, 1)]    // mono 16 bit
    [InlineData(8, 8, 3)]     // Bayer RGGB, demosaiced to BGR
    [InlineData(100, 8, 3)]   // RGB, reordered to BGR
    public void ReadsSerFramesOneByOneAndAll(int colorId, int depth, int channels)
    {
        var dir = Synthetic.TempDir();
        var frames = Synthetic.PlanetMovie(4, 64, 48, 14);
        // For RGB, each grey frame becomes a three-plane frame with signal only in the first plane
        // and zeros elsewhere.
        if (colorId == 100)
            for (int i = 0; i < frames.Count; i++)
            {
                // Red only in the first plane, which SER RGB stores first.
                var rgb = new Mat();
                using var zero = new Mat(frames[i].Size(), MatType.CV_32F, Scalar.All(0));
                Cv2.Merge(new[] { frames[i], zero, zero }, rgb);
                frames[i] = rgb;
            }
        var path = Synthetic.WriteSer(Path.Combine(dir, "a.ser"), frames, colorId, depth);

        using var src = FrameSource.Open(path);
        Assert.IsType<SerReader>(src);
        // The reader must report 64x48, four frames, and one or three channels as the theory case
        // says.
        Assert.Equal((64, 48, 4, channels), (src.Width, src.Height, src.FrameCount, src.Channels));
        Assert.Contains($"{depth}bit", src.Description);
        using var f2 = src.ReadFrame(2)!;
        Assert.Equal(channels, f2.Channels());
        // Depths above 8 bits come back as 16-bit unsigned, otherwise 8-bit.
        Assert.Equal(depth > 8 ? MatType.CV_16U : MatType.CV_8U, f2.Depth());
        if (colorId == 0)
        {
            using var expected = new Mat();
            // WriteSer scales 16-bit data by 256, so the expected frame applies the same scale and
            // rounding and must match exactly.
            frames[2].ConvertTo(expected, f2.Type(), depth > 8 ? 256 : 1);
            Assert.Equal(0, Cv2.Norm(expected, f2, NormTypes.INF));
        }
        if (colorId == 100)
            Assert.True(Cv2.Mean(f2).Val2 > 10 * Cv2.Mean(f2).Val0 + 1);   // red lands in BGR's last plane
        // Index 4 is one past the last of four frames.
        Assert.Null(src.ReadFrame(4));
        var all = src.ReadFrames().ToList();
        Assert.Equal(4, all.Count);
        all.ForEach(m => m.Dispose());
    }

    [Fact]
    public void SerFrameCountFollowsTheFileWhenTheHeaderIsWrong()
    {
        var dir = Synthetic.TempDir();
        var frames = Synthetic.PlanetMovie(3, 32, 24, 8);
        // The header claims 0 and then 10 frames while the data holds 3. The reader must count 3
        // either way.
        using (var s = new SerReader(Synthetic.WriteSer(Path.Combine(dir, "zero.ser"), frames, headerCount: 0)))
            Assert.Equal(3, s.FrameCount);
        using (var s = new SerReader(Synthetic.WriteSer(Path.Combine(dir, "more.ser"), frames, headerCount: 10)))
            Assert.Equal(3, s.FrameCount);
    }

    [Fact]
    public void RefusesFilesThatAreNotSerOrVideo()
    {
        var dir = Synthetic.TempDir();
        var fake = Path.Combine(dir, "fake.ser");
        // Four hundred zero bytes with a .ser name, then plain text with an .avi name, must both
        // raise InvalidDataException.
        File.WriteAllBytes(fake, new byte[400]);
        Assert.Throws<InvalidDataException>(() => FrameSource.Open(fake));
        var text = Path.Combine(dir, "notes.avi");
        File.WriteAllText(text, "not a video");
        Assert.Throws<InvalidDataException>(() => FrameSource.Open(text));
    }

    [Fact]
    public void ReadsAviVideo()
    {
        var path = Path.Combine(Synthetic.TempDir(), "jup.avi");
        // MJPG at 10 frames per second, so the grey float frames are converted to 8-bit BGR before
        // writing.
        using (var writer = new VideoWriter(path, FourCC.MJPG, 10, new Size(96, 64)))
        {
            Assert.True(writer.IsOpened());
            foreach (var f in Synthetic.PlanetMovie(6, 96, 64, 20))
            {
                using var u8 = new Mat();
                f.ConvertTo(u8, MatType.CV_8U);
                using var bgr = new Mat();
                Cv2.CvtColor(u8, bgr, ColorConversionCodes.GRAY2BGR);
                writer.Write(bgr);
            }
        }
        using var src = FrameSource.Open(path);
        Assert.Equal((96, 64, 6, 3), (src.Width, src.Height, src.FrameCount, src.Channels));
        Assert.StartsWith("AVI 96x64", src.Description);
        using var f3 = src.ReadFrame(3)!;
        Assert.Equal(new Size(96, 64), f3.Size());
        // The background is 12, so a mean above 20 shows the planet survived the compression.
        Assert.True(Cv2.Mean(f3).Val0 > 20);
        Assert.Equal(6, src.ReadFrames().Count());
    }
}
