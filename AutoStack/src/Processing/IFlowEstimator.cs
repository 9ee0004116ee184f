using OpenCvSharp;

namespace AutoStack.Processing;

/// <summary>Stima, su immagini a 8 bit, i campi di spostamento di un fotogramma rispetto al fotogramma di riferimento.</summary>
public interface IFlowEstimator
{
    /// <summary>
    /// Calcola i campi di spostamento <paramref name="fx"/> e <paramref name="fy"/> di
    /// <paramref name="imgU8"/> rispetto a <paramref name="refU8"/>.
    /// </summary>
    void Compute(Mat refU8, Mat imgU8, out Mat fx, out Mat fy);
}
