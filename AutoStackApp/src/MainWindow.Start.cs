/*
 * Sets up the main window from its start arguments: file paths are split from "--" flags, and
 * dragging files over the window is accepted. From and To sliders are kept ordered, and slider
 * changes refresh labels and may re-render the result. Once the window has opened, the given files
 * are loaded and the stack may run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace AutoStack.App;

public partial class MainWindow : Window
{
    enum ViewKind { Preview, Quality, DewarpSharp, Dewarp, ClassicSharp, BestSharp, BestFrame, Compare, ChannelL, ChannelR, ChannelG, ChannelB }

    public MainWindow(IEnumerable<string> startArgs)
    {
        InitializeComponent();

        var startFiles = startArgs.Where(a => !a.StartsWith("--")).ToList();
        // Auto-run needs at least one file plus the flag, matched ignoring case.
        var autoRun = startFiles.Count > 0 && startArgs.Any(a => string.Equals(a, "--run-selected", StringComparison.OrdinalIgnoreCase));

        AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None);

        foreach (var sl in new[] { FromSlider, ToSlider })
        {
            sl.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                // Keeps From at or below To; the pushed slider's own handler then sees an ordered
                // pair and changes nothing more.
                if (sl == FromSlider && FromSlider.Value > ToSlider.Value) ToSlider.Value = FromSlider.Value;
                if (sl == ToSlider && ToSlider.Value < FromSlider.Value) FromSlider.Value = ToSlider.Value;
                UpdateLabels();
                SelectionChanged();
            };
        }

        foreach (var sl in new[] { RedSlider, BlueSlider, FromSlider, ToSlider })
        {
            sl.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                UpdateLabels();
                // Red and Blue always re-render once a result exists; From and To only in
                // sharpened views.
                if (result is not null && (IsSharpenedView(CurrentView) || sl == RedSlider || sl == BlueSlider))
                    Render();
            };
        }

        this.Opened += async (_, _) =>
        {
            // Files finish loading before the stack runs.
            await OpenFiles(startFiles);
            if (autoRun)
                await RunStack();
        };
    }
}
