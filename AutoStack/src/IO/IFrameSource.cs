/*
 * Describes a frame source that can stream all frames or fetch a single one by index, then be
 * disposed.
 */
using OpenCvSharp;

namespace AutoStack.IO;

/// <summary>Sorgente di fotogrammi.</summary>
public interface IFrameSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    int FrameCount { get; }
    int Channels { get; }
    string Description { get; }

    IEnumerable<Mat> ReadFrames();
    Mat? ReadFrame(int index);
}
