/*
 * Holds the main window's state: a parameterless constructor and the private fields shared across
 * the class's other parts, none of which are initialised here except the views list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AutoStack.IO;
using AutoStack.Pipeline;
using OpenCvSharp;
using Window = Avalonia.Controls.Window;

namespace AutoStack.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passes an empty array to the string-array constructor, so both ways of creating the window
    /// go through one constructor.
    /// </summary>
    public MainWindow() : this(new string[0])
    {
    }

    private string? videoPath;
    private IFrameSource? movie;
    private Mat? preview;
    private int frameIndex;
    private int pendingFrame;
    private bool loadingFrame;
    private double movieLo, movieHi;
    private Dictionary<int, FrameStat>? frameStats;
    private double bestQuality;
    private List<(string Path, ComboBox Combo)>? rgbFiles;
    private FrameAnalysis? analysis;
    private CancellationTokenSource? analysisCts;
    private double suggestedKeep;
    private Dictionary<int, int>? rangeRank;
    private StackResult? result;
    private double lo, hi;
    /// <summary>
    /// Kept apart from analysisCts, so each token source can be cancelled on its own.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Readonly fixes only the reference; entries can still be added or removed.
    /// </summary>
    private readonly List<ViewKind> views = new();
    private Mat? shown;
    private int renderVersion;
    private bool fitPending;
    private bool rendering, renderAgain;
    private bool openingVideo;

    /// <summary>
    /// Static, so one value is shared by every MainWindow instance.
    /// </summary>
    private static Action<object>? ObjectCallback;
}
