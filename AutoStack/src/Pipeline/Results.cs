using OpenCvSharp;

namespace AutoStack.Pipeline;

/// <summary>Avanzamento: nome della fase (già tradotto) e frazione 0..1.</summary>
public sealed record StackProgress(string Stage, double Fraction);

/// <summary>Misura di un fotogramma: posizione e dimensioni del bersaglio, qualità, posto in classifica.</summary>
public sealed class FrameStat
{
    public int Index { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Radius { get; set; }
    public double HalfWidth { get; set; }
    public double HalfHeight { get; set; }
    public double Quality { get; set; }
    /// <summary>Posto nella classifica di qualità (0 = migliore); -1 = non classificato.</summary>
    public int Rank { get; set; } = -1;
    public bool Used { get; set; }
}

/// <summary>Analisi di tutti i fotogrammi di un filmato, riusabile da <see cref="StackPipeline.Run"/>.</summary>
public sealed class FrameAnalysis
{
    public string Path { get; set; } = "";
    public int FramesRead { get; set; }
    public bool Surface { get; set; }
    public List<FrameStat> Frames { get; } = new();
}

/// <summary>Risultato di uno stacking: immagini (float32), figure di merito e statistiche per fotogramma.</summary>
public sealed class StackResult : IDisposable
{
    public string Source { get; set; } = "";
    public int FramesRead { get; set; }
    public int FramesValid { get; set; }
    public int KeptFrames { get; set; }
    public int RefFrames { get; set; }
    public bool Surface { get; set; }
    public double Radius { get; set; }
    public Size CropSize { get; set; }
    public double Scale { get; set; }
    public double MaxDisp { get; set; }
    public List<FrameStat> Frames { get; } = new();
    public List<double> LocalDisplacementP95 { get; } = new();
    public List<double> Confidence { get; } = new();
    public Mat Stack { get; set; } = null!;
    public Mat? Classic { get; set; }
    public Mat? Best { get; set; }
    public Mat BestFrame { get; set; } = null!;
    public Mat Sharpened { get; set; } = null!;
    public Dictionary<string, Mat> Channels { get; } = new();
    public List<(double X, double Y, int Radius)> MoonsFound { get; } = new();
    public int Moons { get; set; }
    /// <summary>Guadagni del bilanciamento del bianco, in ordine B, G, R.</summary>
    public double[]? WhiteBalanceGains { get; set; }
    public Dictionary<string, double[]> Sharpness { get; } = new();
    public (double X, double Y) ShiftB { get; set; }
    public (double X, double Y) ShiftR { get; set; }
    public double Seconds { get; set; }

    public void Dispose()
    {
        Stack?.Dispose(); Classic?.Dispose(); Best?.Dispose(); BestFrame?.Dispose(); Sharpened?.Dispose();
        foreach (var m in Channels.Values) m.Dispose();
        Channels.Clear();
    }
}
