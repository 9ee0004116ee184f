using OpenCvSharp;

namespace AutoStack.App;

/// <summary>Punti di nero e di bianco raccolti da una o più immagini.</summary>
public struct IntensityBounds
{
    public List<double> lows;
    public List<double> highs;

    public IntensityBounds()
    {
        lows = new List<double>();
        highs = new List<double>();
    }
}

static class IntensityBoundsExtensions
{
    /// <summary>Nero e bianco di un fotogramma grezzo (8 o 16 bit, uno o tre canali): i percentili
    /// 0.5 e 99.99 di una sua copia float.</summary>
    public static (double Black, double White) BlackPointWhitePoint(this Mat m)
    {
        var bounds = new IntensityBounds();
        MainWindow.AddPercentiles(m, ref bounds);
        return (bounds.lows[0], bounds.highs[0]);
    }
}
