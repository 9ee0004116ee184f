/*
 * Reads SER recordings. The constructor parses the fixed 178-byte header, checks the color code
 * and sizes, and works out the bytes per frame and how many frames the file really holds. Each
 * frame read reopens the file and seeks to the header size plus index times the frame size. It
 * then copies the raw bytes into a Mat and demosaics the data or swaps channels to BGR when the
 * color code needs it.
 */
using OpenCvSharp;

namespace AutoStack.IO;

/// <summary>Lettore del formato SER (Lumenera): intestazione di 178 byte, frame grezzi uno dopo l'altro.</summary>
public sealed class SerReader : IFrameSource
{
    private const int HeaderSize = 178;
    private readonly string path;
    private readonly SerColor color;
    private readonly int bytesPerSample; // 1 o 2
    private readonly int planes;         // 1 mono/Bayer, 3 RGB/BGR
    private readonly long frameBytes;

    public int Width { get; }
    public int Height { get; }
    public int FrameCount { get; }
    /// <summary>
    /// Bayer and RGB frames come out of Decode as 3-channel BGR, and BGR data keeps its 3 planes,
    /// so only Mono stays single-channel.
    /// </summary>
    public int Channels => color == SerColor.Mono ? 1 : 3;   // dopo la decodifica
    public int PixelDepth { get; }
    public string Description => $"SER {Width}x{Height} {color} {PixelDepth}bit, " + L.F("{0} fotogrammi", FrameCount);

    public SerReader(string path)
    {
        this.path = path;
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        string magic = System.Text.Encoding.ASCII.GetString(br.ReadBytes(14));
        // Only the first 14 bytes are checked, and a mismatch stops construction before any size
        // field is used.
        if (!magic.StartsWith("LUCAM-RECORDER")) throw new InvalidDataException(L.T("non è un file SER"));
        br.ReadInt32();                       // LuID
        color = (SerColor)br.ReadInt32();
        br.ReadInt32();                       // ImageEndian
        Width = br.ReadInt32();
        Height = br.ReadInt32();
        PixelDepth = br.ReadInt32();
        int count = br.ReadInt32();
        if (!Enum.IsDefined(typeof(SerColor), color))
            throw new NotSupportedException(L.F("SER: ColorID {0} non supportato", (int)color));
        if (Width <= 0 || Height <= 0 || (long)Width * Height > Array.MaxLength)
            throw new InvalidDataException(L.F("SER: dimensioni {0}x{1} non valide", Width, Height));

        // A PixelDepth of 8 or less uses one byte per sample; anything higher, such as 12, uses
        // two bytes and maps to CV_16U.
        bytesPerSample = PixelDepth <= 8 ? 1 : 2;   // 10/12/16 bit → 2 byte/pixel
        planes = color == SerColor.RGB || color == SerColor.BGR ? 3 : 1;
        // For example, 640x480 RGB at 16 bits gives 640*480*3*2 = 1,843,200 bytes per frame; the
        // long arithmetic keeps the product from overflowing int.
        frameBytes = (long)Width * Height * planes * bytesPerSample;
        if (frameBytes > Array.MaxLength)
            throw new InvalidDataException(L.F("SER: dimensioni {0}x{1} non valide", Width, Height));

        // il conteggio dell'intestazione può mancare o non fidarsi: ricava il reale dalla dimensione del file
        long maxFrames = (fs.Length - HeaderSize) / frameBytes;
        // A zero or negative header count falls back to maxFrames, and a larger one is clipped.
        // For example, a header claiming 100 frames in a file holding 2.5 frames of data gives 2.
        FrameCount = (int)(Math.Min(count > 0 ? count : maxFrames, maxFrames));
    }

    public IEnumerable<Mat> ReadFrames()
    {
        for (int i = 0; i < FrameCount; i++)
        {
            var f = ReadFrame(i);
            if (f != null) yield return f;
        }
    }

    public Mat? ReadFrame(int index)
    {
        // Out-of-range indexes return null rather than throwing, and ReadFrames skips null
        // results.
        if (index < 0 || index >= FrameCount) return null;
        var buf = new byte[frameBytes];
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // frameBytes is long, so index is widened and offsets past 2 GB do not overflow.
            fs.Position = HeaderSize + index * frameBytes;
            int read = 0;
            while (read < buf.Length)
            {
                int n = fs.Read(buf, read, buf.Length - read);
                // A truncated file ends the loop early and yields null instead of a partial frame.
                if (n <= 0) return null;
                read += n;
            }
        }
        var raw = new Mat(Height, Width, MatType.MakeType(bytesPerSample == 1 ? MatType.CV_8U : MatType.CV_16U, planes));
        // The newly allocated Mat is continuous, so one bulk copy of exactly frameBytes fills it.
        System.Runtime.InteropServices.Marshal.Copy(buf, 0, raw.Data, buf.Length);
        return Decode(raw);
    }

    private Mat Decode(Mat raw)
    {
        ColorConversionCodes? code = color switch
        {
            // l'elenco fisso identifica i codici di griglia corrispondenti all'ordine OpenCV
            SerColor.RGGB => ColorConversionCodes.BayerBG2BGR_EA,
            SerColor.GRBG => ColorConversionCodes.BayerGB2BGR_EA,
            SerColor.GBRG => ColorConversionCodes.BayerGR2BGR_EA,
            SerColor.BGGR => ColorConversionCodes.BayerRG2BGR_EA,
            SerColor.RGB => ColorConversionCodes.RGB2BGR,
            _ => null
        };
        // Mono and BGR frames are returned unconverted, so the caller receives raw itself.
        if (code == null) return raw;
        var bgr = new Mat();
        // se la demosaicizzazione EA non riesce: ripiego sul bilineare
        try { Cv2.CvtColor(raw, bgr, code.Value); }
        catch (OpenCVException) { Cv2.CvtColor(raw, bgr, Bilinear(code.Value)); }
        // raw is released here because the converted bgr Mat replaces it.
        raw.Dispose();
        return bgr;
    }

    /// <summary>
    /// Non-Bayer codes such as RGB2BGR pass through unchanged, so the fallback simply retries the
    /// same conversion.
    /// </summary>
    private static ColorConversionCodes Bilinear(ColorConversionCodes ea) => ea switch
    {
        ColorConversionCodes.BayerBG2BGR_EA => ColorConversionCodes.BayerBG2BGR,
        ColorConversionCodes.BayerGB2BGR_EA => ColorConversionCodes.BayerGB2BGR,
        ColorConversionCodes.BayerGR2BGR_EA => ColorConversionCodes.BayerGR2BGR,
        ColorConversionCodes.BayerRG2BGR_EA => ColorConversionCodes.BayerRG2BGR,
        _ => ea
    };

    /// <summary>
    /// There is nothing to release, because every read opens and closes its own FileStream.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// These values are the header ColorID codes; the constructor rejects any other value.
    /// </summary>
    private enum SerColor { Mono = 0, RGGB = 8, GRBG = 9, GBRG = 10, BGGR = 11, RGB = 100, BGR = 101 }
}
