using System.Text.Encodings.Web;
using System.Text.Json;

namespace AutoStack.App;

/// File di parametri condiviso fra i due programmi: accanto al video in esame, l'app principale lo salva al
/// "Salva parametri", l'elaborazione automatica lo ricarica e ricalcola il risultato in autonomia (puoi modificare
/// a mano il file prima dell'elaborazione). E' CONDIVISIONE SU DISCO — mai configurazioni separate fra app e CLI.
public sealed class ParamsFile
{
    public const string Extension = ".tarastack";
    public const string OldExtension = ".autostack";    // nome precedente, accettato in lettura

    public string Format { get; set; } = "TaraStack parametri";
    public int Version { get; set; } = 1;
    public string? Video { get; set; }
    public DateTime Saved { get; set; }
    public StackingParams Stacking { get; set; } = new();
    public SharpeningParams Sharpening { get; set; } = new();

    /// <summary>
    /// The full path is resolved first so a bare file name still gets its directory. Only the
    /// extension changes: "jup.avi" in C:\v gives C:\v\jup.tarastack.
    /// </summary>
    public static string PathFor(string video) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(video)) ?? ".",
                     Path.GetFileNameWithoutExtension(video) + Extension);

    /// File di parametri esistente accanto al video, nuovo o precedente (null se non esiste).
    public static string? Existing(string video)
    {
        string p = PathFor(video);
        // When both files exist, the new extension wins and the old file is ignored.
        if (File.Exists(p)) return p;
        string old = Path.ChangeExtension(p, OldExtension);
        return File.Exists(old) ? old : null;
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Overwrites any existing file at the path.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public static ParamsFile Load(string path)
    {
        var f = JsonSerializer.Deserialize<ParamsFile>(File.ReadAllText(path), Json);
        // An explicit null in the file would replace the default sections, so this keeps both
        // non-null for callers.
        if (f == null || f.Stacking == null || f.Sharpening == null)
            throw new InvalidDataException("file di parametri non valido");
        return f;
    }

    public sealed class StackingParams
    {
        public string? Target { get; set; }
        public int FromFrame { get; set; }
        public int ToFrame { get; set; }
        public double KeepPercent { get; set; }
        public double RefPercent { get; set; }
        public int Iterations { get; set; }
        public double MaxDispPercent { get; set; }
        public double Scale { get; set; }
        public bool LocalSelection { get; set; }
        public bool Comparison { get; set; }
        public bool FullFrame { get; set; }
        public bool AlignChannels { get; set; }
        public bool WhiteBalance { get; set; }
    }

    public sealed class SharpeningParams
    {
        public double DeconvRadius { get; set; }
        public int DeconvIterations { get; set; }
        public double DetailScale { get; set; }
        public double[]? Wavelets { get; set; }
        public double Denoise { get; set; }
        public double Saturation { get; set; }
        public double Red { get; set; }
        public double Blue { get; set; }
        public double Gamma { get; set; }
        public bool LuminanceOnly { get; set; }
        public bool ProtectLimb { get; set; }
    }
}
