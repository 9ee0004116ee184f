using AutoStack.IO;
using OpenCvSharp;

namespace AutoStack;

/// <summary>
/// Apre un filmato secondo l'estensione: SER col lettore proprio, gli altri formati tramite
/// OpenCV. Sta nel namespace AutoStack perché vinca sull'omonima classe di OpenCvSharp.
/// </summary>
public static class FrameSource
{
    public static IFrameSource Open(string path) =>
        string.Equals(Path.GetExtension(path), ".ser", StringComparison.OrdinalIgnoreCase)
            ? new SerReader(path)
            : new VideoReader(path);

    /// <summary>Filmato AVI, MOV, MP4, MKV… letto con VideoCapture; fotogrammi BGR 8 bit.</summary>
    private sealed class VideoReader : IFrameSource
    {
        private readonly string path;
        private readonly VideoCapture capture;

        public int Width { get; }
        public int Height { get; }
        public int FrameCount { get; }
        public int Channels => 3;
        public string Description =>
            $"{Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} {Width}x{Height}, " + L.F("{0} fotogrammi", FrameCount);

        public VideoReader(string path)
        {
            this.path = path;
            capture = new VideoCapture(path);
            if (!capture.IsOpened())
            {
                capture.Dispose();
                throw new InvalidDataException(L.T("formato del filmato non riconosciuto"));
            }
            Width = capture.FrameWidth;
            Height = capture.FrameHeight;
            FrameCount = Math.Max(0, capture.FrameCount);
        }

        public IEnumerable<Mat> ReadFrames()
        {
            // A capture of its own, so a full pass doesn't move the position ReadFrame seeks.
            using var pass = new VideoCapture(path);
            while (true)
            {
                var f = new Mat();
                if (!pass.Read(f) || f.Empty()) { f.Dispose(); yield break; }
                yield return f;
            }
        }

        public Mat? ReadFrame(int index)
        {
            if (index < 0 || index >= FrameCount) return null;
            lock (capture)
            {
                capture.PosFrames = index;
                var f = new Mat();
                if (capture.Read(f) && !f.Empty()) return f;
                f.Dispose();
                return null;
            }
        }

        public void Dispose() => capture.Dispose();
    }
}
