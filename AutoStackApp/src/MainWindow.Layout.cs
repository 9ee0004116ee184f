/*
 * Builds the whole main window in code: sets the window's title, icon and size, then fills a
 * two-by-two root grid with a scrolling settings sidebar, an image viewer and a status bar. Every
 * control that other code needs is given a name and registered in one shared NameScope through
 * Register. That scope is attached to the window only after all three parts are built, and then
 * completed. User-visible strings pass through Translate, which binds the property when the value
 * produced from the string is an IBinding and otherwise sets it once. Small helpers (AddSection,
 * AddLabelRow, AddSlider, AddCheck, NewButton) keep the repeated label, slider and checkbox rows
 * consistent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using System;
using System.Linq;

namespace AutoStack.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Wires the three top-level parts into the window. All of them register into the single
    /// nameScope created here, so every control name must be unique across the whole window, not
    /// just within its own part.
    /// </summary>
    private static void BuildContent(IServiceProvider serviceProvider, MainWindow window)
    {
        // One scope for the entire tree, filled while the builders run and attached to the window
        // at the end.
        var nameScope = new NameScope();

        window.Title = "TaraStack";
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TaraStack/Assets/autostack.ico")));
        window.Width = 1280;
        window.Height = 820;
        window.MinWidth = 900;
        window.MinHeight = 600;
        // Lets the window accept drag-and-drop so a file can be dropped anywhere over it,
        // including on the placeholder text shown in the image area.
        DragDrop.SetAllowDrop(window, true);

        // Column 0 is a fixed 310-pixel sidebar and column 1 takes the rest of the width. Row 0
        // takes all remaining height and row 1 sizes to the status bar.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("310,*"),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        window.Content = root;

        // Each builder sets its own Grid.Row and Grid.Column, so the order of these Add calls does
        // not decide placement.
        root.Children.Add(BuildSidebar(serviceProvider, nameScope));
        root.Children.Add(BuildViewer(serviceProvider, nameScope));
        root.Children.Add(BuildStatusBar(serviceProvider, nameScope));

        // The scope is attached and completed only after every builder has run, because controls
        // are registered during building. A control registered after Complete would not be part of
        // a finished scope.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds the left-hand settings column. From top to bottom it holds source file info, frame
    /// range, stacking options, run and cancel, live sharpening sliders, save buttons, language and
    /// result text, all in one vertical StackPanel inside a ScrollViewer so the column scrolls when
    /// it is taller than the window.
    /// </summary>
    private static Border BuildSidebar(IServiceProvider serviceProvider, NameScope nameScope)
    {
        var sidebar = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF15191F),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A313B),
            BorderThickness = new Thickness(0, 0, 1, 0)
        };
        // Row 0 only, so the status bar in row 1 spans underneath both the sidebar and the viewer.
        Grid.SetColumn(sidebar, 0);
        Grid.SetRow(sidebar, 0);

        var scroller = new ScrollViewer();
        sidebar.Child = scroller;

        var panel = new StackPanel { Margin = new Thickness(16, 12, 16, 16) };
        scroller.Content = panel;

        // Source video
        var openButton = NewButton("OpenButton", "Apri filmato\u2026", serviceProvider, nameScope);
        openButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        openButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        panel.Children.Add(openButton);

        // Its initial text comes from Translate and it is registered as FileText, so other code
        // can replace it by name.
        var fileText = new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        };
        Register(nameScope, fileText, "FileText");
        Translate(fileText, TextBlock.TextProperty, "Nessun filmato", serviceProvider);
        panel.Children.Add(fileText);

        // Starts empty and is registered as SourceText so it can be filled by name later. The
        // reduced opacity and size mark it as secondary detail under FileText.
        var sourceText = new TextBlock
        {
            Text = "",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12
        };
        Register(nameScope, sourceText, "SourceText");
        panel.Children.Add(sourceText);

        // Hidden and empty at build time. It is registered as RgbPanel so children can be added
        // and the panel shown later.
        var rgbPanel = new StackPanel
        {
            IsVisible = false,
            Spacing = 4,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Register(nameScope, rgbPanel, "RgbPanel");
        panel.Children.Add(rgbPanel);

        // Frame selection
        AddSection(panel, "Selezione fotogrammi", serviceProvider);

        // Four Auto rows hold two label/slider pairs: a caption row with its value text, then the
        // slider on the next row, for both the start and the end frame.
        var rangeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions(AutoRows(4))
        };
        AddLabelRow(rangeGrid, 0, "Da fotogramma", "FromText", serviceProvider, nameScope);
        // Both frame sliders start with a 0..0 range, so they have no usable range until their
        // Maximum is raised.
        var fromSlider = AddSlider(rangeGrid, 1, "FromSlider", 0, 0, nameScope);
        // TickFrequency 1 with snapping keeps the value on whole frame numbers. LargeChange 100
        // lets a page step jump 100 frames at a time.
        fromSlider.TickFrequency = 1;
        fromSlider.IsSnapToTickEnabled = true;
        fromSlider.SmallChange = 1;
        fromSlider.LargeChange = 100;
        AddLabelRow(rangeGrid, 2, "A fotogramma", "ToText", serviceProvider, nameScope);
        var toSlider = AddSlider(rangeGrid, 3, "ToSlider", 0, 0, nameScope);
        toSlider.TickFrequency = 1;
        toSlider.IsSnapToTickEnabled = true;
        toSlider.SmallChange = 1;
        toSlider.LargeChange = 100;
        panel.Children.Add(rangeGrid);

        // Text in the stretching column and the button in the Auto column, so a long suggestion
        // wraps instead of pushing the button out of view.
        var suggestGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        var suggestText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        Register(nameScope, suggestText, "SuggestText");
        suggestText.Classes.Add("label");
        Translate(suggestText, TextBlock.TextProperty, "Analisi della qualit\u00e0 in corso\u2026", serviceProvider);
        suggestGrid.Children.Add(suggestText);

        var useSuggestButton = NewButton("UseSuggestButton", "Usa suggerito", serviceProvider, nameScope);
        Grid.SetColumn(useSuggestButton, 1);
        // Starts disabled, so the button cannot be clicked until code enables it.
        useSuggestButton.IsEnabled = false;
        useSuggestButton.Margin = new Thickness(8, 0, 0, 0);
        suggestGrid.Children.Add(useSuggestButton);
        panel.Children.Add(suggestGrid);

        // Stacking
        var stackingHeader = new TextBlock { Text = "Stacking" };
        stackingHeader.Classes.Add("section");
        panel.Children.Add(stackingHeader);

        // Auto label column and stretching combo column, so the combo fills whatever width the
        // label leaves.
        var targetGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        var targetLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        targetLabel.Classes.Add("label");
        Translate(targetLabel, TextBlock.TextProperty, "Soggetto", serviceProvider);
        targetGrid.Children.Add(targetLabel);

        var targetCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(targetCombo, 1);
        Register(nameScope, targetCombo, "TargetCombo");
        // Each item's content is translated on its own, so the items follow the same Translate
        // path as the other labels while their order (and so their SelectedIndex) stays fixed.
        foreach (var text in new[] { "Automatico", "Pianeta", "Superficie (Luna, Sole)" })
        {
            var item = new ComboBoxItem();
            Translate(item, ContentControl.ContentProperty, text, serviceProvider);
            targetCombo.Items.Add(item);
        }
        // Index 0 selects the first item, "Automatico", as the default.
        targetCombo.SelectedIndex = 0;
        targetGrid.Children.Add(targetCombo);
        panel.Children.Add(targetGrid);

        // Ten Auto rows hold five label/slider pairs. Even rows carry the caption and value text,
        // and odd rows carry the slider.
        var stackGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions(AutoRows(10))
        };
        AddLabelRow(stackGrid, 0, "Fotogrammi usati", "KeepText", serviceProvider, nameScope);
        // The range is 1 to 100 with a default of 10. Snapping to TickFrequency 1 keeps it an
        // integer count.
        var keepSlider = AddSlider(stackGrid, 1, "KeepSlider", 1, 100, nameScope);
        keepSlider.Value = 10;
        keepSlider.TickFrequency = 1;
        keepSlider.IsSnapToTickEnabled = true;
        AddLabelRow(stackGrid, 2, "Riferimento (migliori)", "RefText", serviceProvider, nameScope);
        // The range is 1 to 30 with a default of 3, snapped to whole numbers.
        var refSlider = AddSlider(stackGrid, 3, "RefSlider", 1, 30, nameScope);
        refSlider.Value = 3;
        refSlider.TickFrequency = 1;
        refSlider.IsSnapToTickEnabled = true;
        AddLabelRow(stackGrid, 4, "Iterazioni dewarp", "IterText", serviceProvider, nameScope);
        var iterSlider = AddSlider(stackGrid, 5, "IterSlider", 1, 4, nameScope);
        iterSlider.Value = 2;
        iterSlider.TickFrequency = 1;
        iterSlider.IsSnapToTickEnabled = true;
        AddLabelRow(stackGrid, 6, "Spostamento max (% raggio)", "DispText", serviceProvider, nameScope);
        // The tick is 0.5, so with snapping the allowed values are 1, 1.5, 2 and so on up to 15.
        // The default of 5 already lies on a tick.
        var dispSlider = AddSlider(stackGrid, 7, "DispSlider", 1, 15, nameScope);
        dispSlider.Value = 5;
        dispSlider.TickFrequency = 0.5;
        dispSlider.IsSnapToTickEnabled = true;
        AddLabelRow(stackGrid, 8, "Ingrandimento stack", "ScaleText", serviceProvider, nameScope);
        // A 1 to 2 range with 0.5 ticks leaves exactly three positions: 1, 1.5 and 2.
        var scaleSlider = AddSlider(stackGrid, 9, "ScaleSlider", 1, 2, nameScope);
        scaleSlider.Value = 1;
        scaleSlider.TickFrequency = 0.5;
        scaleSlider.IsSnapToTickEnabled = true;
        panel.Children.Add(stackGrid);

        // The bool argument sets the starting check state. Only FullFrameCheck starts unchecked in
        // this group.
        AddCheck(panel, "LocalCheck", "Selezione locale (zona per zona)", true, serviceProvider, nameScope);
        AddCheck(panel, "CompareCheck", "Calcola anche lo stack classico", true, serviceProvider, nameScope);
        AddCheck(panel, "FullFrameCheck", "Nessun ritaglio (tutto il fotogramma)", false, serviceProvider, nameScope);
        AddCheck(panel, "AlignRgbCheck", "Allinea i canali RGB", true, serviceProvider, nameScope);
        AddCheck(panel, "WbCheck", "Bilanciamento del bianco", true, serviceProvider, nameScope);

        // Two equal star columns with a fixed 8-pixel gutter between them. The buttons go in
        // columns 0 and 2, and column 1 stays empty.
        var runGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        // The "accent" class gives styles a hook to set this primary action apart. The button
        // starts disabled.
        var runButton = NewButton("RunButton", "Avvia stacking", serviceProvider, nameScope);
        runButton.Classes.Add("accent");
        runButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        runButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        runButton.IsEnabled = false;
        runGrid.Children.Add(runButton);

        var cancelButton = NewButton("CancelButton", "Annulla", serviceProvider, nameScope);
        Grid.SetColumn(cancelButton, 2);
        cancelButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        cancelButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        // Starts disabled, like RunButton.
        cancelButton.IsEnabled = false;
        runGrid.Children.Add(cancelButton);
        panel.Children.Add(runGrid);

        // Live sharpening
        AddSection(panel, "Sharpening (dal vivo)", serviceProvider);

        // Four Auto rows hold two label/slider pairs for the deconvolution radius and iterations.
        var deconvGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions(AutoRows(4))
        };
        AddLabelRow(deconvGrid, 0, "Deconvoluzione: raggio", "DeconvText", serviceProvider, nameScope);
        // The range is 0 to 8 in 0.1 steps. The default of 0 is the slider's lowest position.
        var deconvSlider = AddSlider(deconvGrid, 1, "DeconvSlider", 0, 8, nameScope);
        deconvSlider.Value = 0;
        deconvSlider.TickFrequency = 0.1;
        deconvSlider.IsSnapToTickEnabled = true;
        AddLabelRow(deconvGrid, 2, "Deconvoluzione: iterazioni", "DeconvItText", serviceProvider, nameScope);
        // The range is 5 to 200, snapped to multiples of 5 counted from the minimum, so 5, 10 and
        // so on. The default of 30 lies on a tick.
        var deconvItSlider = AddSlider(deconvGrid, 3, "DeconvItSlider", 5, 200, nameScope);
        deconvItSlider.Value = 30;
        deconvItSlider.TickFrequency = 5;
        deconvItSlider.IsSnapToTickEnabled = true;
        panel.Children.Add(deconvGrid);

        var detailScaleGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions(AutoRows(2)),
            Margin = new Thickness(0, 6, 0, 0)
        };
        AddLabelRow(detailScaleGrid, 0, "Scala del dettaglio", "ScaleDetailText", serviceProvider, nameScope);
        // The range is 0.5 to 4 in 0.1 steps with a default of 0.7.
        var scaleDetailSlider = AddSlider(detailScaleGrid, 1, "ScaleDetailSlider", 0.5, 4, nameScope);
        scaleDetailSlider.Value = 0.7;
        scaleDetailSlider.TickFrequency = 0.1;
        scaleDetailSlider.IsSnapToTickEnabled = true;
        panel.Children.Add(detailScaleGrid);

        // Eighteen Auto rows hold nine label/slider pairs, from Sharp1 down to GammaSlider. Adding
        // a pair here means adding two rows to AutoRows.
        var sharpGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions(AutoRows(18))
        };
        AddLabelRow(sharpGrid, 0, "Dettaglio fine", "Sharp1Text", serviceProvider, nameScope);
        // These sliders set no TickFrequency or snapping, so their values are continuous within
        // each range. They are reached later only by name, so the returned slider is used just to
        // set the default.
        AddSlider(sharpGrid, 1, "Sharp1", 0, 20, nameScope).Value = 4;
        AddLabelRow(sharpGrid, 2, "Dettaglio medio", "Sharp2Text", serviceProvider, nameScope);
        AddSlider(sharpGrid, 3, "Sharp2", 0, 20, nameScope).Value = 4;
        AddLabelRow(sharpGrid, 4, "Strutture", "Sharp3Text", serviceProvider, nameScope);
        AddSlider(sharpGrid, 5, "Sharp3", 0, 10, nameScope).Value = 2;
        AddLabelRow(sharpGrid, 6, "Contrasto ampio", "Sharp4Text", serviceProvider, nameScope);
        AddSlider(sharpGrid, 7, "Sharp4", 0, 4, nameScope).Value = 0.5;
        AddLabelRow(sharpGrid, 8, "Riduzione rumore", "DenoiseText", serviceProvider, nameScope);
        AddSlider(sharpGrid, 9, "DenoiseSlider", 0, 1.5, nameScope).Value = 0.4;
        AddLabelRow(sharpGrid, 10, "Saturazione", "SatText", serviceProvider, nameScope);
        AddSlider(sharpGrid, 11, "SatSlider", 0, 3, nameScope).Value = 1.6;
        AddLabelRow(sharpGrid, 12, "Rosso", "RedText", serviceProvider, nameScope);
        // The red and blue sliders both run from 0.5 to 2 and default to 1, the midpoint of
        // neither range but a neutral factor.
        AddSlider(sharpGrid, 13, "RedSlider", 0.5, 2, nameScope).Value = 1;
        AddLabelRow(sharpGrid, 14, "Blu", "BlueText", serviceProvider, nameScope);
        AddSlider(sharpGrid, 15, "BlueSlider", 0.5, 2, nameScope).Value = 1;
        AddLabelRow(sharpGrid, 16, "Mezzitoni (gamma)", "GammaText", serviceProvider, nameScope);
        AddSlider(sharpGrid, 17, "GammaSlider", 0.5, 2.5, nameScope).Value = 1;
        panel.Children.Add(sharpGrid);

        AddCheck(panel, "LumOnlyCheck", "Solo sulla luminanza (niente frange colorate)", true, serviceProvider, nameScope);
        AddCheck(panel, "LimbCheck", "Proteggi il lembo (niente orlo e alone)", true, serviceProvider, nameScope);

        // Starts enabled, unlike the save buttons below.
        var resetSharpButton = NewButton("ResetSharpButton", "Valori predefiniti", serviceProvider, nameScope);
        resetSharpButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        resetSharpButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        panel.Children.Add(resetSharpButton);

        // Saving
        AddSection(panel, "Salva", serviceProvider);

        // Both save buttons start disabled.
        var saveTiffButton = NewButton("SaveTiffButton", "Stack TIFF 16 bit (senza sharpening)\u2026", serviceProvider, nameScope);
        saveTiffButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        saveTiffButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        saveTiffButton.IsEnabled = false;
        panel.Children.Add(saveTiffButton);

        var savePngButton = NewButton("SavePngButton", "Immagine visualizzata (PNG)\u2026", serviceProvider, nameScope);
        savePngButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        savePngButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        savePngButton.IsEnabled = false;
        savePngButton.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(savePngButton);

        // Same two-column layout with an 8-pixel gutter as runGrid. Only the save-parameters
        // button starts disabled, and loading stays available.
        var paramsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Margin = new Thickness(0, 6, 0, 0)
        };
        var saveParamsButton = NewButton("SaveParamsButton", "Salva parametri", serviceProvider, nameScope);
        saveParamsButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        saveParamsButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        saveParamsButton.IsEnabled = false;
        paramsGrid.Children.Add(saveParamsButton);

        var loadParamsButton = NewButton("LoadParamsButton", "Carica parametri\u2026", serviceProvider, nameScope);
        Grid.SetColumn(loadParamsButton, 2);
        loadParamsButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        loadParamsButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        paramsGrid.Children.Add(loadParamsButton);
        panel.Children.Add(paramsGrid);

        // Language
        var languageHeader = new TextBlock { Text = "Lingua / Language" };
        languageHeader.Classes.Add("section");
        panel.Children.Add(languageHeader);

        // Its items are plain text rather than Translate calls, so each language name shows in its
        // own language. No SelectedIndex is set here.
        var langCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Register(nameScope, langCombo, "LangCombo");
        langCombo.Items.Add(new ComboBoxItem { Content = "Italiano" });
        langCombo.Items.Add(new ComboBoxItem { Content = "English" });
        panel.Children.Add(langCombo);

        // Result
        AddSection(panel, "Risultato", serviceProvider);

        // Starts as an em dash and uses the monospace font so multi-line result text lines up in
        // columns.
        var resultText = new TextBlock
        {
            Text = "\u2014",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.85,
            FontFamily = MonospaceFont()
        };
        Register(nameScope, resultText, "ResultText");
        panel.Children.Add(resultText);

        return sidebar;
    }

    /// <summary>
    /// Builds the right-hand viewer as a DockPanel. The frame bar is docked at the bottom, the
    /// toolbar at the top, and the image area is added last so it fills the remaining space as the
    /// DockPanel's last child. Moving imageArea earlier in Children would stop it from filling the
    /// centre.
    /// </summary>
    private static DockPanel BuildViewer(IServiceProvider serviceProvider, NameScope nameScope)
    {
        var dock = new DockPanel();
        Grid.SetColumn(dock, 1);
        Grid.SetRow(dock, 0);

        // Frame navigation bar
        var frameBar = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1A1F26),
            Padding = new Thickness(10, 6, 10, 6),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A313B),
            BorderThickness = new Thickness(0, 1, 0, 0),
            IsVisible = false
        };
        Register(nameScope, frameBar, "FrameBar");
        DockPanel.SetDock(frameBar, Dock.Bottom);

        // The slider stretches in the star column while the frame text and overlay checkbox take
        // only their own width.
        var frameGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        frameBar.Child = frameGrid;

        // Like the range sliders, it starts with a 0..0 range and snaps to whole frames.
        var frameSlider = new Slider
        {
            Minimum = 0,
            Maximum = 0,
            SmallChange = 1,
            LargeChange = 10,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        Register(nameScope, frameSlider, "FrameSlider");
        frameGrid.Children.Add(frameSlider);

        var frameText = new TextBlock
        {
            Margin = new Thickness(12, 0, 12, 0),
            MinWidth = 380,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = MonospaceFont(),
            FontSize = 12
        };
        Register(nameScope, frameText, "FrameText");
        Grid.SetColumn(frameText, 1);
        frameGrid.Children.Add(frameText);

        // Starts checked.
        var overlayCheck = new CheckBox { IsChecked = true };
        Register(nameScope, overlayCheck, "OverlayCheck");
        Grid.SetColumn(overlayCheck, 2);
        Translate(overlayCheck, ContentControl.ContentProperty, "Disco rilevato", serviceProvider);
        frameGrid.Children.Add(overlayCheck);

        dock.Children.Add(frameBar);

        // View toolbar
        var toolbar = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1A1F26),
            Padding = new Thickness(10, 6, 10, 6),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A313B),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        DockPanel.SetDock(toolbar, Dock.Top);

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        toolbar.Child = tools;

        // Starts disabled with no items. It is registered as ViewCombo to be filled later.
        var viewCombo = new ComboBox
        {
            MinWidth = 230,
            IsEnabled = false
        };
        Register(nameScope, viewCombo, "ViewCombo");
        tools.Children.Add(viewCombo);

        tools.Children.Add(new TextBlock
        {
            Text = "Zoom",
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.8
        });

        // The zoom range is 0.25 to 8 with a default of 1. There is no snapping, so any factor in
        // between is possible.
        var zoomSlider = new Slider
        {
            Width = 160,
            Minimum = 0.25,
            Maximum = 8,
            Value = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Register(nameScope, zoomSlider, "ZoomSlider");
        tools.Children.Add(zoomSlider);

        // Fixed width, so the toolbar does not shift as the zoom readout changes length.
        var zoomText = new TextBlock
        {
            Width = 48,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = MonospaceFont()
        };
        Register(nameScope, zoomText, "ZoomText");
        tools.Children.Add(zoomText);

        tools.Children.Add(NewButton("FitButton", "Adatta", serviceProvider, nameScope));

        // Built directly instead of through NewButton, so its "1:1" label is not passed through
        // Translate.
        var oneButton = new Button { Content = "1:1" };
        Register(nameScope, oneButton, "OneButton");
        tools.Children.Add(oneButton);

        var pixelCheck = new CheckBox();
        Register(nameScope, pixelCheck, "PixelCheck");
        Translate(pixelCheck, ContentControl.ContentProperty, "Pixel netti", serviceProvider);
        tools.Children.Add(pixelCheck);

        // Starts disabled. Both its label and its tooltip go through Translate.
        var moonCheck = new CheckBox { IsEnabled = false };
        Register(nameScope, moonCheck, "MoonCheck");
        Translate(moonCheck, ContentControl.ContentProperty, "Satelliti", serviceProvider);
        Translate(moonCheck, ToolTip.TipProperty, "Cerchia i satelliti trovati nello stack (solo a schermo, non nei file salvati)", serviceProvider);
        tools.Children.Add(moonCheck);

        // Hidden at build time. The indeterminate bar animates without needing a progress value
        // while the panel is shown.
        var busyPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            IsVisible = false,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Register(nameScope, busyPanel, "BusyPanel");
        busyPanel.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 120,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center
        });
        var busyText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.8
        };
        Translate(busyText, TextBlock.TextProperty, "Elaborazione\u2026", serviceProvider);
        busyPanel.Children.Add(busyText);
        tools.Children.Add(busyPanel);

        dock.Children.Add(toolbar);

        // Image area
        var imageArea = new Grid { Background = new ImmutableSolidColorBrush(0xFF0B0D10) };

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Register(nameScope, scroller, "Scroller");

        // A LayoutTransformControl applies its transform during layout rather than at render time.
        // A scaled image therefore changes the measured size, and the ScrollViewer's scroll extent
        // follows the zoom.
        var zoomHost = new LayoutTransformControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Register(nameScope, zoomHost, "ZoomHost");
        scroller.Content = zoomHost;

        // Stretch.None shows the bitmap at its own pixel size, so only the transform on zoomHost
        // changes its on-screen scale.
        var view = new Image { Stretch = Stretch.None };
        Register(nameScope, view, "View");
        zoomHost.Child = view;
        imageArea.Children.Add(scroller);

        // Not hit-testable, so pointer input over the placeholder falls through to the scroller
        // beneath it.
        var placeholder = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.45,
            FontSize = 18,
            IsHitTestVisible = false
        };
        Register(nameScope, placeholder, "Placeholder");
        Translate(placeholder, TextBlock.TextProperty, "Trascina qui un filmato (SER, AVI, MOV\u2026)", serviceProvider);
        imageArea.Children.Add(placeholder);

        dock.Children.Add(imageArea);

        return dock;
    }

    /// <summary>
    /// Builds the bottom bar spanning both root columns. Its first row holds a stage label and a
    /// progress bar, and the second row holds a read-only log.
    /// </summary>
    private static Border BuildStatusBar(IServiceProvider serviceProvider, NameScope nameScope)
    {
        var statusBar = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF15191F),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A313B),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 8, 12, 8)
        };
        Grid.SetRow(statusBar, 1);
        Grid.SetColumnSpan(statusBar, 2);

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        statusBar.Child = grid;

        // Fixed width inside an Auto column, so the progress bar starts at the same x position
        // whatever stage text is shown.
        var stageText = new TextBlock
        {
            Width = 170,
            VerticalAlignment = VerticalAlignment.Center
        };
        Register(nameScope, stageText, "StageText");
        Translate(stageText, TextBlock.TextProperty, "Pronto", serviceProvider);
        grid.Children.Add(stageText);

        // The 0 to 1 range means progress is set as a fraction, for example 0.25 for a quarter
        // done.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Register(nameScope, progress, "Progress");
        Grid.SetColumn(progress, 1);
        grid.Children.Add(progress);

        // Read-only and AcceptsReturn so it can hold many lines of log text. NoWrap keeps each
        // entry on one line, and the fixed 96-pixel height limits how much of the window it takes.
        var logBox = new TextBox
        {
            Height = 96,
            Margin = new Thickness(0, 8, 0, 0),
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            AcceptsReturn = true,
            FontFamily = MonospaceFont(),
            FontSize = 12
        };
        Register(nameScope, logBox, "LogBox");
        Grid.SetRow(logBox, 1);
        Grid.SetColumnSpan(logBox, 2);
        grid.Children.Add(logBox);

        return statusBar;
    }

    /// <summary>
    /// Adds a header with the "section" style class, its text set through Translate.
    /// </summary>
    private static void AddSection(StackPanel panel, string text, IServiceProvider serviceProvider)
    {
        var header = new TextBlock();
        header.Classes.Add("section");
        Translate(header, TextBlock.TextProperty, text, serviceProvider);
        panel.Children.Add(header);
    }

    /// <summary>
    /// Fills one row of a two-column grid with a "label" caption in column 0 and a "value"
    /// TextBlock in column 1. The value starts empty and is registered under valueName so its text
    /// can be set by name. Callers put the matching slider on the next row.
    /// </summary>
    private static void AddLabelRow(Grid grid, int row, string label, string valueName, IServiceProvider serviceProvider, NameScope nameScope)
    {
        var caption = new TextBlock();
        Grid.SetRow(caption, row);
        caption.Classes.Add("label");
        Translate(caption, TextBlock.TextProperty, label, serviceProvider);
        grid.Children.Add(caption);

        var value = new TextBlock();
        Grid.SetRow(value, row);
        value.Classes.Add("value");
        Grid.SetColumn(value, 1);
        Register(nameScope, value, valueName);
        grid.Children.Add(value);
    }

    /// <summary>
    /// The slider spans both columns, under the caption and value text placed by AddLabelRow on the
    /// row above. It returns the slider so callers can set the value, ticks and snapping.
    /// </summary>
    private static Slider AddSlider(Grid grid, int row, string name, double minimum, double maximum, NameScope nameScope)
    {
        var slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum
        };
        Grid.SetRow(slider, row);
        Grid.SetColumnSpan(slider, 2);
        Register(nameScope, slider, name);
        grid.Children.Add(slider);
        return slider;
    }

    /// <summary>
    /// The box is checked only when isChecked is true. Otherwise IsChecked is left at its CheckBox
    /// default.
    /// </summary>
    private static void AddCheck(StackPanel panel, string name, string text, bool isChecked, IServiceProvider serviceProvider, NameScope nameScope)
    {
        var check = new CheckBox();
        Register(nameScope, check, name);
        Translate(check, ContentControl.ContentProperty, text, serviceProvider);
        if (isChecked)
        {
            check.IsChecked = true;
        }
        panel.Children.Add(check);
    }

    /// <summary>
    /// Every button made here is both registered by name and has its content translated.
    /// </summary>
    private static Button NewButton(string name, string text, IServiceProvider serviceProvider, NameScope nameScope)
    {
        var button = new Button();
        Register(nameScope, button, name);
        Translate(button, ContentControl.ContentProperty, text, serviceProvider);
        return button;
    }

    /// <summary>
    /// Sets Name on the element as well as registering it in the scope, so the element's own Name
    /// matches its key in the scope.
    /// </summary>
    private static void Register(NameScope nameScope, StyledElement element, string name)
    {
        element.Name = name;
        nameScope.Register(name, element);
    }

    /// <summary>
    /// ProvideValue is given the window-level service provider. When the result is an IBinding, the
    /// property is bound so later changes to the bound value reach the control. Any other result is
    /// set once as a fixed value.
    /// </summary>
    private static void Translate(AvaloniaObject target, AvaloniaProperty property, string text, IServiceProvider serviceProvider)
    {
        var value = new TExtension(text).ProvideValue(serviceProvider);
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// Builds a RowDefinitions string of count Auto entries. For example, 3 gives "Auto,Auto,Auto".
    /// </summary>
    private static string AutoRows(int count) => string.Join(",", Enumerable.Repeat("Auto", count));

    /// <summary>
    /// The comma list names fallback families in order, so the first one present on the system is
    /// used, ending with the generic monospace family. Each call returns a new FontFamily instance.
    /// </summary>
    private static FontFamily MonospaceFont() => new FontFamily("Consolas,Menlo,monospace");
}
