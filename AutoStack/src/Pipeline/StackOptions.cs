using AutoStack.Processing;

namespace AutoStack.Pipeline;

/// <summary>
/// Processing options and their defaults.
/// </summary>
public sealed class StackOptions
{
    // Selection
    public double KeepFraction { get; set; } = 0.10;
    public double WeightPower { get; set; } = 2.0;
    public int Iterations { get; set; } = 2;

    // Local quality
    public bool LocalSelection { get; set; } = true;
    /// <summary>
    /// Values below 1 keep only that share of frames per patch instead of following the global
    /// selection.
    /// </summary>
    public double LocalKeep { get; set; } = 0.50;          // < 1 = patches don't follow
    public double LocalTileFraction { get; set; } = 0.10;
    public double QualitySigma { get; set; } = 2.5;

    // Alignment/geometry
    public double CropMargin { get; set; } = 1.35;
    /// <summary>
    /// Share of frames used for the reference, with MinRefFrames as the count it cannot go below.
    /// </summary>
    public double RefFraction { get; set; } = 0.03;        // reference = best frames
    public int MinRefFrames { get; set; } = 20;
    public bool AlignMoons { get; set; } = true;

    // Geometry over time and the narrow field
    public double RefCenterFraction { get; set; } = 1.0 / 3;  // temporal centre of the reference
    public bool FullFrame { get; set; }                    // don't crop: align the whole frame

    // Reconstruction
    public double Scale { get; set; } = 1.0;
    public double PreBlur { get; set; } = 1.5;
    public double Smooth { get; set; } = 2.0;
    /// <summary>
    /// When set, this absolute pixel limit is used and MaxDispFraction is ignored.
    /// </summary>
    public double? MaxDispPixels { get; set; }             // overrides MaxDispFraction
    public double MaxDispFraction { get; set; } = 0.05;
    public double LimbFraction { get; set; } = 0.08;
    public double SurfaceEdgeFraction { get; set; } = 0.02;
    public double Shrink { get; set; } = 0.01;
    public double FlowDetailFraction { get; set; }         // 0..1: field/batch averaging weight

    // End-of-chain finishing (also applied to the moon after tracking)
    public double[] Sharpen { get; set; } = { 4, 4, 2, 0.5 };
    public double Denoise { get; set; } = 0.4;
    public double SharpenBase { get; set; } = 0.7;

    // Target and timespan
    public TargetKind Target { get; set; } = TargetKind.Planet;
    public int FirstFrame { get; set; }
    /// <summary>
    /// -1 means up to the last frame; the RGB pipeline forces 0 and -1 for each channel.
    /// </summary>
    public int LastFrame { get; set; } = -1;
    /// <summary>
    /// RGB runs turn this off for each channel because they build their own comparison set.
    /// </summary>
    public bool Comparison { get; set; }

    // Colour (RGB input)
    public bool AlignChannels { get; set; } = true;            // align R/G/B by ECC
    public bool WhiteBalance { get; set; } = true;             // colour from the disc itself
    public double Saturation { get; set; } = 1.6;              // saturation boost (1 = neutral)
    public bool SharpenLuminanceOnly { get; set; } = true;     // sharpen on the luminance, restore colour
    public bool ProtectLimb { get; set; } = true;              // don't sharpen the planet's edge
    public double Gamma { get; set; } = 1.0;                   // >1 raises shadows
    public double DeconvSigma { get; set; }                    // 0 = no sharpening
    public int DeconvIterations { get; set; } = 30;

    // Performance
    public int MaxThreads { get; set; }                    // 0 = automatic

    /// <summary>
    /// Shallow copy: Sharpen is a shared array, so editing its elements in a clone also changes the
    /// original.
    /// </summary>
    public StackOptions Clone() => (StackOptions)MemberwiseClone();
}
