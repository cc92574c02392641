/*
 * Builds and runs the PDF document window in code: a menu bar, a toolbar row, a tool options bar,
 * the notice, signature and scan bars, a page sidebar with a splitter, a page canvas with its own
 * scroll bars, and a password panel laid over the sidebar and viewer. The constructor builds the
 * layout first. It then wires the sidebar, the DocumentEditor's events, the canvas's zoom and
 * scroll events and the text boxes, and pushes the editor's current state into the controls. After
 * that, controls follow the editor: EditorChanged routes property names to UpdatePageBox,
 * UpdateState and UpdateTools, while menus rebuild their items each time they open. Saving writes
 * a temp file beside the target and renames it over the target, and closing asks to save when the
 * editor reports edits.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Sign;
using ObreVia.Viewer;
using ObreVia.Home;
using FileManager = ObreVia.Platform.FileManager;
using ObreVia.Resources;

namespace ObreVia.Document;

/// The window that shows a PDF: its pages, menus, tools, editing and saving.
public partial class DocumentWindow : Window
{
    /// <summary>
    /// Shared by the canvas and the sidebar, which is attached in the constructor; it is disposed
    /// together with the editor when the window closes.
    /// </summary>
    private readonly PageRenderer _renderer;
    private readonly PagesCanvas _canvas;
    /// <summary>
    /// Set only by CloseWithoutAsking; it makes WindowClosing skip the form commit and the save
    /// question.
    /// </summary>
    private bool _closeWithoutAsking;
    /// <summary>
    /// True while UpdateZoomBox resets the combo box, so the SelectionChanged handler ignores that
    /// programmatic change instead of zooming.
    /// </summary>
    private bool _updatingZoomBox;

    public DocumentEditor Editor { get; }
    public string? FilePath { get; private set; }
    public string DisplayName { get; private set; }

    internal PagesCanvas Canvas => _canvas;

    /// <summary>
    /// Controls are created as fields up front, and BuildLayout and the set-up methods configure
    /// and place them, so any method may touch them once the constructor has run.
    /// </summary>
    private readonly Menu MainMenu = new();
    private readonly MenuItem RecentMenu = new(), SaveItem = new(), SaveAsItem = new(), ShowInFolderItem = new(),
        PrintItem = new(), FlattenItem = new(), UndoItem = new(), RedoItem = new(), CopyItem = new(),
        FindNextItem = new(), FindPreviousItem = new(), SidebarItem = new(), PagesMenu = new(), ToolsMenu = new(),
        HelpMenu = new(), _reviewItem = new(), _updateItem = new();
    private readonly TextBox SearchBox = new();
    private readonly TextBlock SearchSummary = new();
    private readonly TextBlock PageOf = new();
    private readonly Button SearchPrevious = new(), SearchNext = new(), RotateLeftButton = new(),
        RotateRightButton = new(), PrintButton = new();
    private readonly ToggleButton MatchCase = new(), SidebarToggle = new();
    private readonly TextBox PageBox = new();
    private readonly ComboBox ZoomBox = new();
    private readonly StackPanel ToolButtons = new() { Orientation = Orientation.Horizontal };
    private readonly ToggleButton SelectTool = new(), MarkTool = new(), PenTool = new(), ShapeTool = new(),
        TextTool = new(), NoteTool = new(), EditTextTool = new();
    private readonly Button MarkMenuButton = new(), ShapeMenuButton = new(), SignButton = new();
    private readonly Border OptionsBar = new();
    private readonly Button OptionsDone = new(), OptionsDelete = new();
    private readonly TextBlock OptionsGlyph = new(), OptionsTitle = new(), OptionsHint = new();
    private readonly StackPanel Swatches = new() { Orientation = Orientation.Horizontal };
    private readonly ComboBox LineWidthBox = new(), FontSizeBox = new();
    private readonly Grid MainGrid = new();
    private readonly PageSidebar Sidebar = new();
    private readonly GridSplitter Splitter = new();
    private readonly Border NoticeBar = new(), SignatureBar = new(), ScanBar = new();
    private readonly Button NoticeClose = new(), SignatureBarButton = new(), ScanBarButton = new();
    private readonly TextBlock NoticeGlyph = new(), NoticeText = new(), SignatureBarGlyph = new(), SignatureBarTitle = new(),
        SignatureBarDetail = new(), ScanBarGlyph = new(), ScanBarText = new();
    private readonly ProgressBar SignatureBarProgress = new(), ScanBarProgress = new();
    private readonly Border PasswordPanel = new();
    private readonly TextBlock PasswordPrompt = new(), PasswordWrong = new();
    private readonly TextBox PasswordInput = new();
    private readonly ScrollBar VerticalBar = new() { Orientation = Orientation.Vertical };
    private readonly ScrollBar HorizontalBar = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Both timers are created on first use: one holds the search back while the user types, the
    /// other hides a timed notice.
    /// </summary>
    private DispatcherTimer? _searchDelay, _noticeTimer;
    /// <summary>
    /// True while the notice bar holds a lasting state notice rather than a timed one;
    /// UpdateStateNotice and the notice timer check it before hiding the bar.
    /// </summary>
    private bool _stateNotice;
    /// <summary>
    /// Last text-mark and shape variants chosen; the combined Mark and Shape buttons show them and
    /// pick them again when clicked.
    /// </summary>
    private MarkupTools.Tool _lastMark = MarkupTools.Tool.Highlight;
    private MarkupTools.Tool _lastShape = MarkupTools.Tool.Rectangle;
    /// <summary>
    /// Set by UpdateTools while it writes control state, so the change events those writes raise do
    /// not call back into the editor.
    /// </summary>
    private bool _updatingOptions, _updatingTools;

    public DocumentWindow(DocumentEditor editor, string path, string displayName)
    {
        Editor = editor;
        FilePath = path;
        DisplayName = displayName;
        Width = 1180;
        Height = 860;
        MinWidth = 560;
        MinHeight = 420;
        // The renderer and canvas must exist before BuildLayout, which places the canvas in the
        // viewport grid.
        _renderer = new PageRenderer();
        _canvas = new PagesCanvas(editor, _renderer, Preferences.Shared.OpenZoom);
        // Layout must come before the sidebar set-up below, because ApplySidebar resizes
        // MainGrid's first column and checks SidebarItem, and both are set up inside BuildLayout.
        Content = BuildLayout();

        // For a locked file this attach happens before the pages can be read, and
        // PasswordOpenClicked attaches the sidebar again after a successful unlock.
        Sidebar.Attach(editor, _renderer);
        Sidebar.PageActivated += page => _canvas.ShowPage(page);
        Sidebar.PagesMoved += (pages, index) => Editor.Move(pages, index);
        Sidebar.FilesDropped += (files, index) => InsertFiles(files, index);
        // The sidebar's right-click menu gets the same page commands as the Pages menu, refilled
        // on every opening.
        Sidebar.ContextMenu = PageContextMenu();
        // Tunnel routing lets the Delete key reach SidebarKeyDown before the sidebar's own
        // children handle it.
        Sidebar.AddHandler(KeyDownEvent, SidebarKeyDown, RoutingStrategies.Tunnel);
        SidebarToggle.IsChecked = Preferences.Shared.ShowSidebar;
        ApplySidebar();
        MatchCase.IsChecked = Preferences.Shared.MatchCase;

        editor.PropertyChanged += EditorChanged;
        editor.Search.PropertyChanged += (_, _) => UpdateSearch();
        editor.EditedChanged += UpdateTitle;
        // The warning is posted to the UI dispatcher rather than shown inside the event, so the
        // dialog opens on the UI thread whichever thread raised the error.
        editor.ErrorRaised += (message, detail) => Dispatcher.UIThread.Post(() =>
            MessageDialog.Show(this, message, detail, MessageBoxImage.Warning));
        _canvas.ZoomChanged += UpdateZoomBox;
        _canvas.ScrollChanged += UpdateScrollBars;
        // The scroll bars are separate controls. Dragging them sets the canvas offset, and the
        // canvas's ScrollChanged event writes its state back to them through UpdateScrollBars.
        VerticalBar.Scroll += (_, e) => _canvas.SetVerticalOffset(e.NewValue);
        HorizontalBar.Scroll += (_, e) => _canvas.SetHorizontalOffset(e.NewValue);
        SetUpZoomBox();
        SetUpTools();
        SetUpSigning();
        SetUpRecognition();
        PageBox.KeyDown += PageBoxKeyDown;
        PageBox.GotFocus += (_, _) => PageBox.SelectAll();
        SearchBox.KeyDown += SearchBoxKeyDown;
        SearchBox.TextChanged += (_, _) => SearchTextChanged();

        // Tunnel routing lets window shortcuts run before the focused control handles the key.
        AddHandler(KeyDownEvent, WindowPreviewKeyDown, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        // Direct plus Bubble routing lets drops on the window itself and drops bubbling up from
        // children reach WindowDrop, which skips those a child already handled.
        AddHandler(DragDrop.DropEvent, WindowDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only drags that carry files show the copy effect; a drag a child already handled
            // keeps the effects that child set.
            if (!e.Handled) e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        Opened += (_, _) => _canvas.Focus();
        Closing += WindowClosing;
        // Closing disposes both the renderer and the editor, so neither may be used after the
        // window has closed.
        Closed += (_, _) => { _renderer.Dispose(); Editor.Dispose(); };
        AppWindows.Track(this);
        // Pushes the editor's starting state into the title, page box, locked state and search
        // controls.
        UpdateTitle();
        UpdatePageBox();
        UpdateState();
        UpdateSearch();
    }

    private Control BuildLayout()
    {
        BuildMenu();

        var LeftGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The search box is a grid that overlays a magnifier icon on the left and the hit summary
        // on the right of the text box. The left padding of 30 leaves room for the icon, and
        // UpdateSearch widens the right padding to clear the summary.
        var searchBox = new Grid { Width = 190 };
        SearchBox.Padding = new Thickness(30, 6, 8, 6);
        SearchBox.VerticalContentAlignment = VerticalAlignment.Center;
        SearchBox.Watermark = Strings.Search_Placeholder;
        searchBox.Children.Add(SearchBox);
        // The icon is not hit-testable, so clicks on it reach the text box underneath.
        searchBox.Children.Add(new TextBlock
        {
            Text = "\uF690", FontFamily = Icons.Regular, FontSize = 15,
            Margin = new Thickness(10, 0, 0, 0), IsHitTestVisible = false, Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left
        });
        SearchSummary.HorizontalAlignment = HorizontalAlignment.Right;
        SearchSummary.VerticalAlignment = VerticalAlignment.Center;
        SearchSummary.Margin = new Thickness(0, 0, 10, 0);
        SearchSummary.Opacity = 0.75;
        SearchSummary.FontSize = 12;
        // The summary is not hit-testable either, so clicking on the counter still places the
        // caret in the text box.
        SearchSummary.IsHitTestVisible = false;
        searchBox.Children.Add(SearchSummary);
        LeftGroup.Children.Add(searchBox);
        Glyph(SearchPrevious, "\uF2B7", Strings.Search_Previous, 14);
        SearchPrevious.Margin = new Thickness(4, 0, 0, 0);
        SearchPrevious.Click += (_, _) => Editor.Search.Previous();
        Glyph(SearchNext, "\uF2A4", Strings.Search_Next, 14);
        SearchNext.Click += (_, _) => Editor.Search.Next();
        LeftGroup.Children.Add(SearchPrevious);
        LeftGroup.Children.Add(SearchNext);
        MatchCase.Classes.Add("glyph");
        // Match case shows a plain "Aa" in the default font instead of an icon glyph.
        MatchCase.Content = new TextBlock { Text = "Aa", FontSize = 13, FontFamily = FontFamily.Default };
        ToolTip.SetTip(MatchCase, Strings.Search_MatchCase);
        MatchCase.Click += MatchCaseClicked;
        LeftGroup.Children.Add(MatchCase);

        var FindGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        GlyphToggle(SidebarToggle, "\uE8B1", Strings.Toolbar_Sidebar);
        SidebarToggle.Click += SidebarToggleClicked;
        FindGroup.Children.Add(SidebarToggle);
        FindGroup.Children.Add(Separator());

        // A narrow box for a one-based page number; PageOf beside it shows the page count.
        PageBox.Width = 52; PageBox.MinWidth = 52;
        PageBox.HorizontalContentAlignment = HorizontalAlignment.Center;
        PageBox.VerticalContentAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(PageBox, Strings.Toolbar_PageNumber);
        FindGroup.Children.Add(PageBox);
        PageOf.VerticalAlignment = VerticalAlignment.Center;
        PageOf.Margin = new Thickness(8, 0, 4, 0);
        PageOf.Opacity = 0.75;
        FindGroup.Children.Add(PageOf);
        FindGroup.Children.Add(Separator());

        // The two zoom buttons step the canvas zoom; ZoomBox between them offers the fit modes and
        // fixed steps set up in SetUpZoomBox.
        var zoomOut = new Button();
        Glyph(zoomOut, "\uF8C7", Strings.Toolbar_ZoomOut);
        zoomOut.Click += (_, _) => _canvas.ZoomOut();
        FindGroup.Children.Add(zoomOut);
        ZoomBox.Width = 112;
        ZoomBox.Margin = new Thickness(2, 0);
        ZoomBox.VerticalContentAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(ZoomBox, Strings.Toolbar_Zoom);
        FindGroup.Children.Add(ZoomBox);
        var zoomIn = new Button();
        Glyph(zoomIn, "\uF8C5", Strings.Toolbar_ZoomIn);
        zoomIn.Click += (_, _) => _canvas.ZoomIn();
        FindGroup.Children.Add(zoomIn);
        FindGroup.Children.Add(Separator());

        Glyph(RotateLeftButton, "\uF188", Strings.Pages_RotateLeft);
        // Rotation acts on Editor.TargetPages, read at click time: -1 turns the pages left, 1
        // turns them right.
        RotateLeftButton.Click += (_, _) => Editor.Rotate(Editor.TargetPages, -1);
        Glyph(RotateRightButton, "\uF186", Strings.Pages_RotateRight);
        RotateRightButton.Click += (_, _) => Editor.Rotate(Editor.TargetPages, 1);
        FindGroup.Children.Add(RotateLeftButton);
        FindGroup.Children.Add(RotateRightButton);
        FindGroup.Children.Add(Separator());

        // The tool toggles get no tooltip here; SetUpTools and UpdateTools set them, because the
        // Mark and Shape buttons change to the variant used last.
        GlyphToggle(SelectTool, "\uE444", null);
        GlyphToggle(MarkTool, "\uF47D", null);
        Glyph(MarkMenuButton, "\uF2A4", Strings.Toolbar_MoreMarks, 9);
        // The narrow arrow button has a negative left margin so that it sits tight against the
        // toggle before it and the two read as one control.
        MarkMenuButton.Width = 16;
        MarkMenuButton.Margin = new Thickness(-2, 0, 2, 0);
        GlyphToggle(PenTool, "\uF4A8", null);
        GlyphToggle(ShapeTool, "\uEB76", null);
        Glyph(ShapeMenuButton, "\uF2A4", Strings.Toolbar_MoreShapes, 9);
        ShapeMenuButton.Width = 16;
        ShapeMenuButton.Margin = new Thickness(-2, 0, 2, 0);
        GlyphToggle(TextTool, "\uED64", null);
        GlyphToggle(NoteTool, "\uF56C", null);
        GlyphToggle(EditTextTool, "\uF7DA", null);
        // The Sign button shows its icon followed by a small arrow, marking it as a button that
        // opens a menu.
        SignButton.Classes.Add("glyph");
        SignButton.Width = 52;
        ToolTip.SetTip(SignButton, Strings.Sign_Tooltip);
        var signContent = new StackPanel { Orientation = Orientation.Horizontal };
        signContent.Children.Add(new TextBlock
        {
            Text = "\uF6DD", FontFamily = Icons.Regular, FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center
        });
        signContent.Children.Add(new TextBlock
        {
            Text = "\uF2A4", FontFamily = Icons.Regular, FontSize = 9,
            Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        });
        SignButton.Content = signContent;
        // ToolButtons holds all the tool controls, so UpdateTools can enable or disable them as
        // one group.
        foreach (var button in new Control[]
                 { SelectTool, MarkTool, MarkMenuButton, PenTool, ShapeTool, ShapeMenuButton, TextTool, NoteTool, EditTextTool, Separator(), SignButton })
            ToolButtons.Children.Add(button);
        FindGroup.Children.Add(ToolButtons);
        FindGroup.Children.Add(Separator());

        Glyph(PrintButton, "\uF62B", Strings.Toolbar_Print);
        PrintButton.Click += (_, _) => Print();
        FindGroup.Children.Add(PrintButton);

        var center = new DockPanel();
        // Docking LeftGroup to the right puts the search controls at the right end of the row;
        // FindGroup, added last, fills the rest from the left.
        DockPanel.SetDock(LeftGroup, Dock.Right);
        center.Children.Add(LeftGroup);
        center.Children.Add(FindGroup);

        var bar = new Border { Padding = new Thickness(6, 4, 8, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
        // A scroll viewer with a hidden horizontal bar lets the toolbar row run past the edge of a
        // narrow window instead of squeezing its controls.
        bar.Child = new ScrollViewer
        {
            Content = center,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Binding to the resource observable keeps the divider brush in step when the theme
        // resource changes.
        bar[!Border.BorderBrushProperty] = bar.GetResourceObservable("PdfDividerBrush").ToBinding();

        // The options bar belongs to the tool: picked tool, its settings.
        OptionsDone.Content = Strings.Options_Done;
        // Done and Delete dock to the right; the glyph, title, colour swatches, width and font
        // size boxes and the hint fill the rest of the line.
        OptionsDone.MinWidth = 72; OptionsDone.Margin = new Thickness(8, 0, 0, 0);
        OptionsDone.HorizontalContentAlignment = HorizontalAlignment.Center;
        var optionsDeleteContent = new StackPanel { Orientation = Orientation.Horizontal };
        optionsDeleteContent.Children.Add(new TextBlock
        {
            Text = "\uF34D", FontFamily = Icons.Regular, FontSize = 15,
            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
        });
        optionsDeleteContent.Children.Add(new TextBlock
        {
            Text = Strings.Options_Delete, VerticalAlignment = VerticalAlignment.Center
        });
        OptionsDelete.Content = optionsDeleteContent;
        OptionsDelete.MinWidth = 72; OptionsDelete.Margin = new Thickness(8, 0, 0, 0);
        OptionsGlyph.FontFamily = Icons.Regular; OptionsGlyph.FontSize = 17;
        OptionsGlyph.Margin = new Thickness(0, 0, 8, 0); OptionsGlyph.Opacity = 0.8;
        OptionsGlyph.VerticalAlignment = VerticalAlignment.Center;
        OptionsTitle.VerticalAlignment = VerticalAlignment.Center; OptionsTitle.FontWeight = FontWeight.SemiBold;
        OptionsTitle.Margin = new Thickness(0, 0, 16, 0); OptionsTitle.Opacity = 0.8;
        Swatches.VerticalAlignment = VerticalAlignment.Center; Swatches.Margin = new Thickness(0, 0, 16, 0);
        LineWidthBox.Width = 130; LineWidthBox.Margin = new Thickness(0, 0, 16, 0);
        ToolTip.SetTip(LineWidthBox, Strings.Options_LineWidth);
        FontSizeBox.Width = 100; FontSizeBox.Margin = new Thickness(0, 0, 16, 0);
        ToolTip.SetTip(FontSizeBox, Strings.Options_FontSize);
        OptionsHint.VerticalAlignment = VerticalAlignment.Center;
        OptionsHint.TextTrimming = TextTrimming.CharacterEllipsis;
        OptionsHint.Classes.Add("tertiary");
        var optionsRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var part in new Control[] { OptionsGlyph, OptionsTitle, Swatches, LineWidthBox, FontSizeBox, OptionsHint })
            optionsRow.Children.Add(part);
        var optionsLine = new DockPanel();
        DockPanel.SetDock(OptionsDone, Dock.Right);
        DockPanel.SetDock(OptionsDelete, Dock.Right);
        optionsLine.Children.Add(OptionsDone);
        optionsLine.Children.Add(OptionsDelete);
        optionsLine.Children.Add(optionsRow);
        OptionsBar.Child = optionsLine;
        OptionsBar.Padding = new Thickness(14, 5, 10, 5);
        OptionsBar.BorderThickness = new Thickness(0, 0, 0, 1);
        // Hidden until UpdateTools shows it for a tool other than select or for a selected
        // annotation.
        OptionsBar.IsVisible = false;
        OptionsBar[!Border.BorderBrushProperty] = OptionsBar.GetResourceObservable("PdfDividerBrush").ToBinding();
        OptionsBar[!Border.BackgroundProperty] = OptionsBar.GetResourceObservable("PdfBarBrush").ToBinding();

        // A two-by-two grid: the canvas fills the star cell, the vertical bar takes the auto
        // column to its right and the horizontal bar takes the auto row below it.
        var viewport = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        viewport.Children.Add(_canvas);
        Grid.SetColumn(VerticalBar, 1);
        viewport.Children.Add(VerticalBar);
        Grid.SetRow(HorizontalBar, 1);
        viewport.Children.Add(HorizontalBar);
        // Auto-hide is turned off so both bars stay fully shown instead of collapsing while idle.
        VerticalBar.AllowAutoHide = false;
        HorizontalBar.AllowAutoHide = false;

        // A short notice above the canvas: a hint, a warning, or the signing state.
        Glyph(NoticeClose, "\uF36A", Strings.Common_Close, 12);
        NoticeGlyph.FontFamily = Icons.Regular;
        NoticeGlyph.FontSize = 16;
        NoticeGlyph.Margin = new Thickness(0, 0, 10, 0);
        NoticeGlyph.VerticalAlignment = VerticalAlignment.Center;
        NoticeText.TextWrapping = TextWrapping.Wrap;
        NoticeText.VerticalAlignment = VerticalAlignment.Center;
        // Bar docks the close button right and the glyph left, and the text fills the space
        // between them.
        NoticeBar.Child = Bar(NoticeClose, NoticeGlyph, NoticeText);
        NoticeBar.Padding = new Thickness(14, 6, 6, 6);
        StyleBar(NoticeBar, tinted: true);

        // Signed documents get a bar above the viewer.
        SignatureBarButton.Content = Strings.Signatures_Button;
        SignatureBarButton.Margin = new Thickness(8, 0, 0, 0);
        SignatureBarGlyph.FontFamily = Icons.FilledFont;
        SignatureBarGlyph.FontSize = 16;
        SignatureBarGlyph.Margin = new Thickness(0, 0, 10, 0);
        SignatureBarGlyph.VerticalAlignment = VerticalAlignment.Center;
        // The indeterminate strip takes the glyph's place while signatures are being checked, as
        // UpdateSignatureBar switches between them.
        SignatureBarProgress.IsIndeterminate = true;
        SignatureBarProgress.Width = 40;
        SignatureBarProgress.MinWidth = 40;
        SignatureBarProgress.Height = 3;
        SignatureBarProgress.MinHeight = 3;
        SignatureBarProgress.Margin = new Thickness(0, 0, 10, 0);
        SignatureBarProgress.VerticalAlignment = VerticalAlignment.Center;
        SignatureBarTitle.FontWeight = FontWeight.SemiBold;
        SignatureBarTitle.VerticalAlignment = VerticalAlignment.Center;
        SignatureBarDetail.Classes.Add("secondary");
        SignatureBarDetail.VerticalAlignment = VerticalAlignment.Center;
        SignatureBarDetail.TextTrimming = TextTrimming.CharacterEllipsis;
        var signatureText = new DockPanel();
        DockPanel.SetDock(SignatureBarTitle, Dock.Left);
        signatureText.Children.Add(SignatureBarTitle);
        signatureText.Children.Add(SignatureBarDetail);
        var signatureLine = new DockPanel();
        DockPanel.SetDock(SignatureBarButton, Dock.Right);
        DockPanel.SetDock(SignatureBarGlyph, Dock.Left);
        DockPanel.SetDock(SignatureBarProgress, Dock.Left);
        signatureLine.Children.Add(SignatureBarButton);
        signatureLine.Children.Add(SignatureBarGlyph);
        signatureLine.Children.Add(SignatureBarProgress);
        signatureLine.Children.Add(signatureText);
        SignatureBar.Child = signatureLine;
        SignatureBar.Padding = new Thickness(14, 6, 10, 6);
        StyleBar(SignatureBar, tinted: false);

        // The scan bar: the one sign that images are not text, plus recognition.
        ScanBarButton.Margin = new Thickness(8, 0, 0, 0);
        ScanBarGlyph.Text = "\uEA66";
        ScanBarGlyph.FontFamily = Icons.Regular;
        ScanBarGlyph.FontSize = 16;
        ScanBarGlyph.Margin = new Thickness(0, 0, 10, 0);
        ScanBarGlyph.VerticalAlignment = VerticalAlignment.Center;
        ScanBarProgress.Width = 90;
        ScanBarProgress.MinWidth = 90;
        ScanBarProgress.Height = 4;
        ScanBarProgress.MinHeight = 4;
        ScanBarProgress.Margin = new Thickness(0, 0, 10, 0);
        ScanBarProgress.VerticalAlignment = VerticalAlignment.Center;
        // Hidden until recognition runs; UpdateScanBar swaps it with the glyph.
        ScanBarProgress.IsVisible = false;
        ScanBarText.TextTrimming = TextTrimming.CharacterEllipsis;
        ScanBarText.VerticalAlignment = VerticalAlignment.Center;
        var scanLine = new DockPanel();
        DockPanel.SetDock(ScanBarButton, Dock.Right);
        DockPanel.SetDock(ScanBarGlyph, Dock.Left);
        DockPanel.SetDock(ScanBarProgress, Dock.Left);
        scanLine.Children.Add(ScanBarButton);
        scanLine.Children.Add(ScanBarGlyph);
        scanLine.Children.Add(ScanBarProgress);
        scanLine.Children.Add(ScanBarText);
        ScanBar.Child = scanLine;
        ScanBar.Padding = new Thickness(14, 6, 10, 6);
        StyleBar(ScanBar, tinted: true);

        var notices = new DockPanel();
        // Each bar docks to the top in this order and stacks above the viewport; the viewport is
        // added last so it fills the remaining space.
        foreach (var notice in new[] { NoticeBar, SignatureBar, ScanBar })
        {
            DockPanel.SetDock(notice, Dock.Top);
            notices.Children.Add(notice);
        }
        notices.Children.Add(viewport);

        // Column 0 holds the sidebar at its remembered pixel width (ApplySidebar sets it to 0
        // while hidden), column 1 holds the splitter, and column 2 holds the bars and the
        // viewport.
        MainGrid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(Preferences.Shared.SidebarWidth, GridUnitType.Pixel) { MinWidth = 0 },
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(1, GridUnitType.Star)
        };
        Grid.SetColumn(Sidebar, 0);
        Splitter.Width = 5;
        Splitter.Background = Brushes.Transparent;
        Splitter.ResizeDirection = GridResizeDirection.Columns;
        Splitter.BorderThickness = new Thickness(1, 0, 0, 0);
        Splitter[!TemplatedControl.BorderBrushProperty] = Splitter.GetResourceObservable("PdfDividerBrush").ToBinding();
        // After a drag the sidebar column's actual width is saved, so ApplySidebar restores that
        // width the next time the sidebar is shown.
        Splitter.DragCompleted += (_, _) => Preferences.Shared.SidebarWidth = MainGrid.ColumnDefinitions[0].ActualWidth;
        Grid.SetColumn(Splitter, 1);
        Grid.SetColumn(notices, 2);
        MainGrid.Children.Add(Sidebar);
        MainGrid.Children.Add(Splitter);
        MainGrid.Children.Add(notices);
        // Added last and spanning all three columns, the password panel draws over the sidebar and
        // the viewer while it is visible.
        MainGrid.Children.Add(BuildPasswordPanel());

        var root = new DockPanel();
        // The menu, toolbar and options bar stack at the top in that order; MainGrid is added last
        // and takes the rest of the window.
        DockPanel.SetDock(MainMenu, Dock.Top);
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(OptionsBar, Dock.Top);
        root.Children.Add(MainMenu);
        root.Children.Add(bar);
        root.Children.Add(OptionsBar);
        root.Children.Add(MainGrid);
        return root;
    }

    /// The box that asks for a protected file's password. It takes the place
    /// of every pane, because nothing in one can work before the file opens.
    private Control BuildPasswordPanel()
    {
        PasswordPrompt.TextWrapping = TextWrapping.Wrap;
        PasswordPrompt.TextAlignment = TextAlignment.Center;
        PasswordPrompt.Margin = new Thickness(0, 8, 0, 16);
        // Masks the typed password.
        PasswordInput.PasswordChar = '●';
        PasswordWrong.Text = Strings.Password_Wrong;
        PasswordWrong.Foreground = AppTheme.CriticalBrush;
        PasswordWrong.Margin = new Thickness(0, 6, 0, 0);
        PasswordWrong.IsVisible = false;

        // The Open button and Enter in the input both go through PasswordOpenClicked.
        var open = new Button
        {
            Content = Strings.Common_Open,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 96,
            Margin = new Thickness(0, 16, 0, 0),
            IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        open.Classes.Add("accent");
        open.Click += (_, _) => PasswordOpenClicked();
        // Enter in the input submits the password and is marked handled so it goes no further;
        // other keys pass through.
        PasswordInput.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            PasswordOpenClicked();
            e.Handled = true;
        };

        var box = new StackPanel();
        box.Children.Add(new TextBlock
        {
            Text = "\uE790", FontFamily = Icons.Regular, FontSize = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        });
        box.Children.Add(new TextBlock
        {
            Text = Strings.Password_Title, FontSize = 18, FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        box.Children.Add(PasswordPrompt);
        box.Children.Add(PasswordInput);
        box.Children.Add(PasswordWrong);
        box.Children.Add(open);

        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(28, 24),
            CornerRadius = new CornerRadius(8),
            MinWidth = 360,
            MaxWidth = 460,
            BorderThickness = new Thickness(1),
            Child = box
        };
        card[!Border.BackgroundProperty] = card.GetResourceObservable("PdfCardBrush").ToBinding();
        card[!Border.BorderBrushProperty] = card.GetResourceObservable("PdfCardStrokeBrush").ToBinding();
        PasswordPanel.Child = card;
        PasswordPanel.IsVisible = false;
        PasswordPanel[!Border.BackgroundProperty] = PasswordPanel.GetResourceObservable("PdfCanvasBrush").ToBinding();
        // Spans all three MainGrid columns, so the panel covers the sidebar, the splitter and the
        // viewer.
        Grid.SetColumnSpan(PasswordPanel, 3);
        return PasswordPanel;
    }

    /// <summary>
    /// Dock order matters in a DockPanel: the close button is docked right first, then the glyph
    /// left, and the text, added last, fills what remains.
    /// </summary>
    private static DockPanel Bar(Button close, TextBlock glyph, TextBlock text)
    {
        var panel = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(glyph, Dock.Left);
        panel.Children.Add(close);
        panel.Children.Add(glyph);
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>
    /// Every bar starts hidden with a bottom divider; tinted bars also take the theme's bar
    /// background.
    /// </summary>
    private static void StyleBar(Border bar, bool tinted)
    {
        bar.BorderThickness = new Thickness(0, 0, 0, 1);
        bar.IsVisible = false;
        bar[!Border.BorderBrushProperty] = bar.GetResourceObservable("PdfDividerBrush").ToBinding();
        if (tinted) bar[!Border.BackgroundProperty] = bar.GetResourceObservable("PdfBarBrush").ToBinding();
    }

    /// <summary>
    /// A new border on each call, because an Avalonia control can have only one parent.
    /// </summary>
    private static Border Separator() => new() { Classes = { "separator" } };

    /// <summary>
    /// At the default size of 18 the glyph string itself becomes the content; other sizes wrap it
    /// in a TextBlock with the icon font and that size. A null tip leaves the button with no
    /// tooltip or automation name; otherwise the text, after AccessKeys.Remove, serves as both.
    /// </summary>
    private static void Glyph(Button button, string glyph, string? tip, double size = 18)
    {
        button.Classes.Add("glyph");
        button.Content = size == 18 ? glyph : new TextBlock
            { Text = glyph, FontFamily = Icons.Regular, FontSize = size };
        if (tip == null) return;
        tip = AccessKeys.Remove(tip);
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, tip);
    }

    /// <summary>
    /// Works like Glyph for toggle buttons, always at the default size.
    /// </summary>
    private static void GlyphToggle(ToggleButton button, string glyph, string? tip)
    {
        button.Classes.Add("glyph");
        button.Content = glyph;
        if (tip == null) return;
        tip = AccessKeys.Remove(tip);
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, tip);
    }

    /// <summary>
    /// Creates a menu item, or fills the field item passed as into, with a header and an optional
    /// displayed gesture. The click posts the action to the UI dispatcher, so it runs after the
    /// click event has finished. The gesture is only displayed; WindowPreviewKeyDown handles the
    /// actual keys.
    /// </summary>
    private static MenuItem Item(string header, string? gesture, Action action, MenuItem? into = null)
    {
        var item = into ?? new MenuItem();
        item.Header = header;
        if (gesture != null) item.InputGesture = KeyGesture.Parse(gesture);
        item.Click += (_, _) => Dispatcher.UIThread.Post(action);
        return item;
    }

    private void BuildMenu()
    {
        var file = new MenuItem { Header = Strings.Menu_File };
        // SubmenuOpened bubbles up from nested submenus such as Open Recent, so only the File
        // menu's own opening refreshes it.
        file.SubmenuOpened += (_, e) => { if (e.Source == file) FileMenuOpened(); };
        RecentMenu.Header = Strings.File_OpenRecent;
        // A placeholder so Open Recent has an item before FileMenuOpened first replaces its
        // contents.
        RecentMenu.Items.Add(new MenuItem { Header = Strings.File_ClearRecent, IsEnabled = false });
        file.Items.Add(Item(Strings.File_New, "Ctrl+N", DocumentOpener.NewBlank));
        file.Items.Add(Item(Strings.File_NewFromClipboard, "Ctrl+Shift+N", () => DocumentOpener.NewFromClipboard(this)));
        file.Items.Add(Item(Strings.File_NewFromPictures, null, () => DocumentOpener.NewFromPicturesWithDialog(this)));
        file.Items.Add(Item(Strings.File_Combine, null, () => DocumentOpener.CombineWithDialog(this)));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Open, "Ctrl+O", () => DocumentOpener.OpenWithDialog(this)));
        file.Items.Add(RecentMenu);
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Save, "Ctrl+S", () => Save(), SaveItem));
        file.Items.Add(Item(Strings.File_SaveAs, "Ctrl+Shift+S", () => SaveAs(), SaveAsItem));
        file.Items.Add(Item(Strings.Linux_ShowInFolder, null, ShowInFolderClicked, ShowInFolderItem));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Print, "Ctrl+P", Print, PrintItem));
        file.Items.Add(Item(Strings.File_Flatten, null, FlattenClicked, FlattenItem));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Settings, "Ctrl+OemComma", () => SettingsWindow.ShowSingle()));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Close, "Ctrl+W", () => Close()));
        file.Items.Add(Item(Strings.Linux_Quit, "Ctrl+Q", () => AppWindows.CloseAll(true)));

        var edit = new MenuItem { Header = Strings.Menu_Edit };
        edit.SubmenuOpened += (_, e) => { if (e.Source == edit) EditMenuOpened(); };
        // The Undo and Redo headers and enabled states are set each time the Edit menu opens.
        edit.Items.Add(Item(Strings.Edit_Undo, "Ctrl+Z", Editor.Undo, UndoItem));
        edit.Items.Add(Item(Strings.Edit_Redo, "Ctrl+Y", Editor.Redo, RedoItem));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item(Strings.Edit_Copy, "Ctrl+C", () => _canvas.CopySelection(), CopyItem));
        edit.Items.Add(Item(Strings.Edit_SelectAll, "Ctrl+A", () => Editor.SelectAllText(Editor.CurrentPage)));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item(Strings.Edit_Find, "Ctrl+F", FocusSearch));
        edit.Items.Add(Item(Strings.Edit_FindNext, "F3", () => Editor.Search.Next(), FindNextItem));
        edit.Items.Add(Item(Strings.Edit_FindPrevious, "Shift+F3", () => Editor.Search.Previous(), FindPreviousItem));

        var view = new MenuItem { Header = Strings.Menu_View };
        SidebarItem.ToggleType = MenuItemToggleType.CheckBox;
        view.Items.Add(Item(Strings.View_Sidebar, null, SidebarItemClicked, SidebarItem));
        view.Items.Add(new Separator());
        view.Items.Add(Item(Strings.View_ActualSize, "Ctrl+D1", () => _canvas.ActualSize()));
        view.Items.Add(Item(Strings.View_FitWidth, "Ctrl+D2", () => _canvas.FitWidth()));
        view.Items.Add(Item(Strings.View_FitPage, "Ctrl+D0", () => _canvas.FitPage()));
        view.Items.Add(Item(Strings.View_ZoomIn, "Ctrl+OemPlus", () => _canvas.ZoomIn()));
        view.Items.Add(Item(Strings.View_ZoomOut, "Ctrl+OemMinus", () => _canvas.ZoomOut()));

        var go = new MenuItem { Header = Strings.Menu_Go };
        go.Items.Add(Item(Strings.Go_PreviousPage, "Ctrl+Left", () => Editor.ShowPage(Editor.CurrentPage - 1)));
        go.Items.Add(Item(Strings.Go_NextPage, "Ctrl+Right", () => Editor.ShowPage(Editor.CurrentPage + 1)));
        go.Items.Add(new Separator());
        go.Items.Add(Item(Strings.Go_FirstPage, "Home", () => Editor.ShowPage(0)));
        go.Items.Add(Item(Strings.Go_LastPage, "End", () => Editor.ShowPage(Editor.PageCount - 1)));
        go.Items.Add(new Separator());
        go.Items.Add(Item(Strings.Go_ToPage, "Ctrl+G", FocusPageBox));

        PagesMenu.Header = Strings.Menu_Pages;
        // A placeholder so the menu can open; FillPageCommands replaces the items on every
        // opening.
        PagesMenu.Items.Add(new MenuItem());
        PagesMenu.SubmenuOpened += (_, e) =>
        {
            if (e.Source == PagesMenu) FillPageCommands(PagesMenu.Items, shortcuts: true);
        };
        ToolsMenu.Header = Strings.Menu_Tools;
        ToolsMenu.Items.Add(new MenuItem());
        ToolsMenu.SubmenuOpened += (_, e) =>
        {
            if (e.Source == ToolsMenu) ToolsMenuOpened();
        };

        HelpMenu.Header = Strings.Menu_Help;
        HelpMenu.Items.Add(Item(Strings.Help_Window, "F1", () => HelpWindow.ShowSingle(null)));
        HelpMenu.Items.Add(Item(Strings.Help_WelcomeGuide, null, WelcomeWindow.ShowSingle));
        HelpMenu.Items.Add(new Separator());
        HelpMenu.Items.Add(Item(Strings.Help_Sample, null, () => SampleDocument.Open()));
        HelpMenu.Items.Add(Item(Strings.Linux_SourceCode, null, () => LinkOpener.Open(new Uri("https://source.example/pdf-viewer"))));
        HelpMenu.Items.Add(new Separator());
        HelpMenu.Items.Add(Item(Strings.Help_About, null, () => AboutWindow.ShowSingle(this)));
        HelpMenu.Items.Add(Item(ReviewWindow.CommandText, null, () => ReviewWindow.ShowSingle(this), _reviewItem));
        // With no shared updater the update item is never added, and the Help opening handler
        // checks for the updater again before renaming the item.
        Updater? updater = Updater.Shared;
        if (updater != null)
            HelpMenu.Items.Add(Item(updater.MenuTitle, null, updater.CheckFromMenu, _updateItem));
        _reviewItem.IsEnabled = ReviewWindow.CanReview;
        // The review and update labels can change while the window is open, so they are refreshed
        // each time Help opens.
        HelpMenu.SubmenuOpened += (_, e) =>
        {
            if (e.Source != HelpMenu) return;
            _reviewItem.Header = ReviewWindow.CommandText;
            _reviewItem.IsEnabled = ReviewWindow.CanReview;
            Updater? u = Updater.Shared;
            if (u != null) _updateItem.Header = u.MenuTitle;
        };

        foreach (var menu in new[] { file, edit, view, go, PagesMenu, ToolsMenu, HelpMenu })
            MainMenu.Items.Add(menu);
        MainMenu.Padding = new Thickness(2, 2, 2, 0);
    }

    private void FileMenuOpened()
    {
        // Print and Flatten need a ready document, and Show in Folder needs a file path.
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        PrintItem.IsEnabled = ready;
        FlattenItem.IsEnabled = ready;
        ShowInFolderItem.IsEnabled = FilePath != null;
        RecentMenu.Items.Clear();
        // Lists at most 12 recent paths, rebuilt on every opening. Underscores are doubled so they
        // show literally rather than acting as access-key markers, and the full path becomes the
        // tooltip.
        foreach (var path in RecentDocuments.Paths.Take(12))
        {
            var item = new MenuItem
            {
                Header = Path.GetFileNameWithoutExtension(path).Replace("_", "__")
            };
            ToolTip.SetTip(item, path);
            // Opens through DocumentOpener with a one-path array, posted so that it runs after the
            // click event.
            item.Click += (_, _) => Dispatcher.UIThread.Post(() => DocumentOpener.Open([path]));
            RecentMenu.Items.Add(item);
        }
        // The separator appears only when at least one recent item was added; Clear is always
        // present, but disabled when the list is empty.
        if (RecentMenu.Items.Count > 0) RecentMenu.Items.Add(new Separator());
        var clear = new MenuItem { Header = Strings.File_ClearRecent, IsEnabled = RecentDocuments.Paths.Count > 0 };
        clear.Click += (_, _) => RecentDocuments.Clear();
        RecentMenu.Items.Add(clear);
    }

    private void EditMenuOpened()
    {
        // When the editor names the action, the header is the formatted undo or redo text with
        // that name inserted; otherwise it is the plain command text.
        UndoItem.Header = Editor.UndoName is { } undo ? string.Format(Strings.Edit_UndoAction, undo) : Strings.Edit_Undo;
        UndoItem.IsEnabled = Editor.CanUndo;
        RedoItem.Header = Editor.RedoName is { } redo ? string.Format(Strings.Edit_RedoAction, redo) : Strings.Edit_Redo;
        RedoItem.IsEnabled = Editor.CanRedo;
        // Copy needs a text selection, and Find Next and Find Previous need at least one search
        // hit.
        CopyItem.IsEnabled = Editor.TextSelection != null;
        FindNextItem.IsEnabled = FindPreviousItem.IsEnabled = Editor.Search.Hits.Count > 0;
    }

    /// <summary>The page commands, for the Pages menu and the page list's menu.
    /// They act on the pages the user has selected.</summary>
    private void FillPageCommands(ItemCollection items, bool shortcuts)
    {
        items.Clear();
        // TargetPages is read once here for the enabled states and the insert position, while each
        // action reads it again when clicked.
        int[] targets = Editor.TargetPages;
        bool ready = targets.Length > 0 && Editor.State == DocumentEditor.EditorState.Ready;
        // New pages go after the last targeted page, or after the current page if nothing is
        // targeted. For example, targets 2 and 5 give after = 6, and no targets with CurrentPage 0
        // give 1. The value is fixed when the menu fills.
        int after = (targets.Length > 0 ? targets.Max() : Editor.CurrentPage) + 1;
        // Local helper: builds the item through Item, shows the gesture only when shortcuts is
        // true, and adds the item as enabled or disabled.
        void command(string header, string? gesture, bool enabled, Action action)
        {
            var item = Item(header, shortcuts ? gesture : null, action);
            item.IsEnabled = enabled;
            items.Add(item);
        }
        command(Strings.Pages_RotateLeft, "Ctrl+L", ready, () => Editor.Rotate(Editor.TargetPages, -1));
        command(Strings.Pages_RotateRight, "Ctrl+R", ready, () => Editor.Rotate(Editor.TargetPages, 1));
        items.Add(new Separator());
        command(Strings.Pages_InsertBlank, null, ready, () => Editor.InsertBlankPage(after));
        command(Strings.Pages_InsertFromFile, null, ready, () => InsertFromFile(after));
        command(Strings.Pages_Duplicate, null, ready, () => Editor.Duplicate(Editor.TargetPages));
        command(Strings.Pages_Extract, null, ready, () => ExtractPages(Editor.TargetPages));
        items.Add(new Separator());
        // Delete is disabled when the targets cover every page, so this command cannot remove them
        // all. With 3 pages and all 3 selected, it is greyed out.
        command(Strings.Pages_Delete, "Delete", ready && targets.Length < Editor.PageCount,
            () => Editor.Delete(Editor.TargetPages));
    }

    private ContextMenu PageContextMenu()
    {
        // Filled each time it opens, so it matches the selection at right-click time; the empty
        // item lets it open the first time.
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem());
        menu.Opening += (_, _) => FillPageCommands(menu.Items, shortcuts: true);
        return menu;
    }

    private void ShowInFolderClicked()
    {
        // Does nothing when there is no path or when the file is no longer on disk.
        if (FilePath == null || !File.Exists(FilePath)) return;
        FileManager.ShowItem(FilePath);
    }

    private void FlattenClicked()
    {
        // Flattening runs only if the confirm button (index 0) is chosen; any other answer leaves
        // the document as it is.
        int choice = MessageDialog.Ask(this, Strings.Flatten_Title, Strings.Flatten_Detail,
            [Strings.Flatten_Confirm, Strings.Common_Cancel], 0, 1, MessageBoxImage.Question);
        if (choice == 0) Editor.Flatten();
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Maps editor property names to the refreshes they need. A state or wrong-password change
        // also refreshes the tools, because UpdateTools enables the tool buttons only when the
        // document is ready.
        switch (e.PropertyName)
        {
            case nameof(DocumentEditor.CurrentPage):
            case nameof(DocumentEditor.PageCount):
                UpdatePageBox();
                break;
            case nameof(DocumentEditor.State):
            case nameof(DocumentEditor.WrongPassword):
                UpdateState();
                UpdateTools();
                break;
            case nameof(DocumentEditor.Tool):
            case nameof(DocumentEditor.SelectedAnnotation):
                UpdateTools();
                break;
        }
    }

    private void UpdateTitle()
    {
        // The edited variant of the title format is used while the editor reports unsaved changes.
        Title = string.Format(Editor.IsEdited ? Strings.App_WindowTitleEdited : Strings.App_WindowTitle, DisplayName);
    }

    private void UpdatePageBox()
    {
        // The box is left alone while it has focus, so a number being typed is not overwritten. An
        // empty document shows no number, and otherwise the number is one-based: CurrentPage 0
        // shows as 1.
        if (!PageBox.IsFocused)
            PageBox.Text = Editor.PageCount == 0 ? "" : (Editor.CurrentPage + 1).ToString(CultureInfo.CurrentCulture);
        PageOf.Text = string.Format(Strings.Toolbar_PageOf, Editor.PageCount);
    }

    /// A locked file: only the password box works until it opens.
    private void UpdateState()
    {
        bool locked = Editor.State == DocumentEditor.EditorState.Locked;
        PasswordPanel.IsVisible = locked;
        // The prompt is rebuilt on every call, so a name change after SaveAs also reaches it.
        PasswordPrompt.Text = string.Format(Strings.Password_Prompt, DisplayName);
        PasswordWrong.IsVisible = Editor.WrongPassword;
        // While the file is locked, the Pages menu and these toolbar controls are disabled; the
        // tool buttons follow through UpdateTools.
        PagesMenu.IsEnabled = !locked;
        foreach (var control in new Control[] { PageBox, ZoomBox, SearchBox, RotateLeftButton,
            RotateRightButton, PrintButton, SidebarToggle })
            control.IsEnabled = !locked;
        // Focus for the password box is posted at input priority rather than set at once, so it
        // runs after the panel has been made visible.
        if (locked)
            Dispatcher.UIThread.Post(() => PasswordInput.Focus(), DispatcherPriority.Input);
        else
            _canvas.Focus();
        UpdatePageBox();
    }

    private void PasswordOpenClicked()
    {
        // Unlock reports whether the password worked. On success the input is cleared and the
        // sidebar is attached again so it loads the readable pages; on failure the text is
        // selected for retyping. UpdateState then hides the panel or shows the wrong-password
        // line.
        if (Editor.Unlock(PasswordInput.Text ?? ""))
        {
            PasswordInput.Text = "";
            Sidebar.Attach(Editor, _renderer);
        }
        else
        {
            PasswordInput.SelectAll();
            PasswordInput.Focus();
        }
        UpdateState();
    }

    private void UpdateScrollBars()
    {
        // Extent, viewport and offset come from the canvas itself;
        // ScrollViewer's own properties lag behind these events.
        double extentHeight = _canvas.ExtentHeight, viewportHeight = _canvas.ViewportHeight;
        // Maximum is the scrollable distance, not the extent. For example, an extent of 3000 with
        // a viewport of 800 gives 2200, a page step of 720 (90% of the viewport) and a line step
        // of 48.
        VerticalBar.Maximum = Math.Max(0, extentHeight - viewportHeight);
        VerticalBar.ViewportSize = viewportHeight;
        VerticalBar.LargeChange = viewportHeight * 0.9;
        VerticalBar.SmallChange = 48;
        VerticalBar.Value = _canvas.VerticalOffset;
        // The vertical bar stays visible even when nothing scrolls. The horizontal bar shows only
        // when the content is wider than the viewport by more than half a pixel, which ignores
        // rounding differences.
        VerticalBar.IsVisible = true;
        double extentWidth = _canvas.ExtentWidth, viewportWidth = _canvas.ViewportWidth;
        HorizontalBar.Maximum = Math.Max(0, extentWidth - viewportWidth);
        HorizontalBar.ViewportSize = viewportWidth;
        HorizontalBar.LargeChange = viewportWidth * 0.9;
        HorizontalBar.SmallChange = 48;
        HorizontalBar.Value = _canvas.HorizontalOffset;
        HorizontalBar.IsVisible = extentWidth > viewportWidth + 0.5;
    }

    /// The window's shortcuts. Handled before the controls below react,
    /// so they work with the canvas, the sidebar and the text boxes alike.
    private void WindowPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        Key k = e.Key;
        // Only Ctrl, Shift and Alt are compared, so other modifier flags do not prevent a match.
        KeyModifiers m = e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Alt);
        var focused = FocusManager?.GetFocusedElement();
        // Inside a text box or combo box, editing keys such as Ctrl+Z, Ctrl+Home and the Ctrl+C
        // and Ctrl+A fallback are left to that control.
        bool inText = focused is TextBox or ComboBox;
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;

        // Each modifier-and-key pair maps to an action. Document commands also require a ready
        // document, so while the password panel shows, only the file, window, settings and help
        // shortcuts work.
        Action? action = (m, k) switch
        {
            (KeyModifiers.Control, Key.N) => DocumentOpener.NewBlank,
            (KeyModifiers.Control | KeyModifiers.Shift, Key.N) => () => DocumentOpener.NewFromClipboard(this),
            (KeyModifiers.Control, Key.O) => () => DocumentOpener.OpenWithDialog(this),
            (KeyModifiers.Control, Key.S) => () => Save(),
            (KeyModifiers.Control | KeyModifiers.Shift, Key.S) => () => SaveAs(),
            (KeyModifiers.Control, Key.P) when ready => Print,
            (KeyModifiers.Control, Key.W) => Close,
            (KeyModifiers.Control, Key.Q) => () => AppWindows.CloseAll(true),
            (KeyModifiers.Control, Key.OemComma) => () => SettingsWindow.ShowSingle(),
            (KeyModifiers.None, Key.F1) => () => HelpWindow.ShowSingle(null),
            (KeyModifiers.Control, Key.F) when ready => FocusSearch,
            (KeyModifiers.Control, Key.G) when ready => FocusPageBox,
            (KeyModifiers.None, Key.F3) when ready => () => Editor.Search.Next(),
            (KeyModifiers.Shift, Key.F3) when ready => () => Editor.Search.Previous(),
            ((KeyModifiers.Control, Key.D1) or (KeyModifiers.Control, Key.NumPad1)) when ready
                => () => _canvas.ActualSize(),
            ((KeyModifiers.Control, Key.D2) or (KeyModifiers.Control, Key.NumPad2)) when ready
                => () => _canvas.FitWidth(),
            ((KeyModifiers.Control, Key.D0) or (KeyModifiers.Control, Key.NumPad0)) when ready
                => () => _canvas.FitPage(),
            // Ctrl+= as well as Ctrl++.
            ((KeyModifiers.Control, Key.OemPlus) or (KeyModifiers.Control, Key.Add)
                or (KeyModifiers.Control | KeyModifiers.Shift, Key.OemPlus)
                or (KeyModifiers.Control | KeyModifiers.Shift, Key.Add)) when ready
                => () => _canvas.ZoomIn(),
            ((KeyModifiers.Control, Key.OemMinus) or (KeyModifiers.Control, Key.Subtract)) when ready
                => () => _canvas.ZoomOut(),
            (KeyModifiers.Control, Key.L) when ready => () => Editor.Rotate(Editor.TargetPages, -1),
            (KeyModifiers.Control, Key.R) when ready => () => Editor.Rotate(Editor.TargetPages, 1),
            (KeyModifiers.Control, Key.Home) when ready && !inText => () => Editor.ShowPage(0),
            (KeyModifiers.Control, Key.End) when ready && !inText
                => () => Editor.ShowPage(Editor.PageCount - 1),
            (KeyModifiers.Control | KeyModifiers.Shift, Key.H) when ready && Editor.TextSelection != null
                => () => Editor.MarkSelectedText(Engine.Markup.Kind.Highlight),
            (KeyModifiers.Control | KeyModifiers.Shift, Key.E) when ready && !inText
                => () => ChooseTool(Editor.Tool == MarkupTools.Tool.EditText ? MarkupTools.Tool.Select : MarkupTools.Tool.EditText),
            (KeyModifiers.Control, Key.Z) when ready && !inText => Editor.Undo,
            (KeyModifiers.Control, Key.Y) when ready && !inText => Editor.Redo,
            (KeyModifiers.Control | KeyModifiers.Shift, Key.Z) when ready && !inText => Editor.Redo,
            _ => null
        };
        // Copy and select-all are handled here only when no other shortcut matched, the document
        // is ready, neither a text control nor the sidebar has the keyboard, and no form field has
        // focus. This lets those controls keep their own Ctrl+C and Ctrl+A.
        if (action == null && !inText && ready && m == KeyModifiers.Control && !Sidebar.HasKeyboard)
        {
            if (k == Key.C && Editor.Pdf.Form?.FocusedPage == null) action = () => _canvas.CopySelection();
            if (k == Key.A && Editor.Pdf.Form?.FocusedPage == null) action = () => Editor.SelectAllText(Editor.CurrentPage);
        }
        if (action == null) return;
        // The key is marked handled before the action runs, so it does not also reach the focused
        // control.
        e.Handled = true;
        action();
    }

    /// Delete removes the targeted pages, as the Pages menu does.
    private void SidebarKeyDown(object? sender, KeyEventArgs e)
    {
        // Acts only on a bare Delete while the document is ready; every other key goes on to the
        // sidebar.
        if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None
            && Editor.State == DocumentEditor.EditorState.Ready)
        {
            Editor.Delete(Editor.TargetPages);
            e.Handled = true;
        }
    }

    private void FocusPageBox()
    {
        // Selecting the text lets typing replace the shown page number.
        PageBox.Focus();
        PageBox.SelectAll();
    }

    private void PageBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The typed number is one-based and is clamped to the page range before conversion.
            // With 10 pages, 0 goes to page 1 and 99 goes to page 10 (index 9); with no pages the
            // range is 1 to 1. Text that is not a whole number is ignored.
            if (int.TryParse((PageBox.Text ?? "").Trim(), NumberStyles.Integer,
                    CultureInfo.CurrentCulture, out int value))
                Editor.ShowPage(Math.Clamp(value, 1, Math.Max(Editor.PageCount, 1)) - 1);
            // Both Enter and Escape return focus to the canvas and rewrite the box from the
            // editor, which discards any text that was not accepted.
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Fixed zoom factors, listed after the two fit entries in ZoomBox; a factor of 1 is 100%.
    /// </summary>
    private static readonly double[] ZoomSteps = [0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4];

    private void SetUpZoomBox()
    {
        // Index 0 is fit width and index 1 is fit page; any index i of 2 or more is ZoomSteps[i -
        // 2], so index 4 picks 1, which is 100%.
        ZoomBox.Items.Add(Strings.Zoom_FitWidth);
        ZoomBox.Items.Add(Strings.Zoom_FitPage);
        foreach (double factor in ZoomSteps) ZoomBox.Items.Add(Percent(factor));
        ZoomBox.SelectionChanged += (_, _) =>
        {
            if (_updatingZoomBox || ZoomBox.SelectedIndex < 0) return;
            switch (ZoomBox.SelectedIndex)
            {
                case 0 : _canvas.FitWidth(); break;
                case 1 : _canvas.FitPage(); break;
                default: _canvas.SetZoomFactor(ZoomSteps[ZoomBox.SelectedIndex - 2]); break;
            }
            _canvas.Focus();
        };
        ZoomBox.PlaceholderText = Percent(1);
        // UpdateZoomBox replaces the placeholder with the canvas's current zoom.
        UpdateZoomBox();
    }

    /// <summary>
    /// Converts a factor to a whole percent in the current culture: 1.25 gives "125%" and 0.333
    /// gives "33%".
    /// </summary>
    private static string Percent(double factor)
        => (factor * 100).ToString("0", CultureInfo.CurrentCulture) + "%";

    /// Shows the current zoom as the box's placeholder, with nothing selected.
    private void UpdateZoomBox()
    {
        // Clearing the selection means that picking the same entry again still counts as a change
        // and zooms; the flag stops this reset itself from zooming.
        _updatingZoomBox = true;
        ZoomBox.SelectedIndex = -1;
        ZoomBox.PlaceholderText = Percent(_canvas.Zoom);
        _updatingZoomBox = false;
    }

    // Search: type and hits collect as you go; Enter moves to the next one,
    // Escape gives the canvas back.

    private void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void SearchTextChanged()
    {
        // Rebuilding the hit list is the expensive part, so let typing finish first.
        if (_searchDelay == null)
        {
            // Created on the first keystroke. Each later keystroke stops and restarts it, so the
            // search runs 250 ms after the last change.
            _searchDelay = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(250) };
            _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); RunSearch(); };
        }
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    /// Runs whatever the box holds, immediately, and stops the pending delay.
    private void RunSearch()
    {
        _searchDelay?.Stop();
        var query = SearchBox.Text ?? "";
        // An unchanged query does nothing, so Enter and the timer do not both search the same
        // text; an empty box clears the hits.
        if (query == Editor.Search.Query) return;
        if (query.Length == 0) Editor.Search.Clear();
        else Editor.Search.Run(query, Preferences.Shared.MatchCase);
    }

    private void SearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // After the text is current, Shift+Enter steps back and plain Enter steps forward.
        if (e.Key == Key.Enter)
        {
            // The box may hold text the delay has not picked up yet: search it now.
            if ((SearchBox.Text ?? "") != Editor.Search.Query) RunSearch();
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) Editor.Search.Previous();
            else Editor.Search.Next();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape empties the box and clears the search directly instead of waiting for the
            // delay, then gives focus back to the canvas.
            SearchBox.Text = "";
            Editor.Search.Clear();
            _canvas.Focus();
            e.Handled = true;
        }
    }

    private void UpdateSearch()
    {
        SearchSummary.Text = Editor.Search.Summary ?? "";
        // Keep a counter from hiding under it, whatever language it is.
        SearchSummary.Measure(Size.Infinity);
        // The right padding becomes the summary's natural width plus 16, so a 40-pixel counter
        // gives 56; with no summary it falls back to 8.
        SearchBox.Padding = new Thickness(30, 6, SearchSummary.Text.Length == 0 ? 8
            : SearchSummary.DesiredSize.Width + 16, 6);
        // The step buttons need at least one hit.
        bool any = Editor.Search.Hits.Count > 0;
        SearchPrevious.IsEnabled = any;
        SearchNext.IsEnabled = any;
    }

    private void MatchCaseClicked(object? sender, RoutedEventArgs e)
    {
        // Saves the preference and runs a non-empty current query again with the new setting.
        Preferences.Shared.MatchCase = MatchCase.IsChecked == true;
        if (Editor.Search.Query.Length > 0)
            Editor.Search.Run(Editor.Search.Query, Preferences.Shared.MatchCase);
    }

    /// The sidebar: its width while it shows, its own remembered width.
    private void ApplySidebar()
    {
        bool on = SidebarToggle.IsChecked == true;
        Sidebar.IsVisible = on;
        Splitter.IsVisible = on;
        // Hiding sets the column to zero width without touching the saved width, so showing the
        // sidebar again restores the last dragged width.
        MainGrid.ColumnDefinitions[0].Width = on
            ? new GridLength(Preferences.Shared.SidebarWidth) : new GridLength(0);
        // Keeps the View menu's check mark in step with the toggle.
        SidebarItem.IsChecked = on;
    }

    private void SidebarToggleClicked(object? sender, RoutedEventArgs e)
    {
        Preferences.Shared.ShowSidebar = SidebarToggle.IsChecked == true;
        ApplySidebar();
    }

    private void SidebarItemClicked()
    {
        // Flips the toolbar toggle itself, then reuses the toggle's click handler so the
        // preference and layout follow.
        SidebarToggle.IsChecked = SidebarToggle.IsChecked != true;
        SidebarToggleClicked(null, new RoutedEventArgs());
    }

    /// Asks for files and puts their pages in at the given place.
    private void InsertFromFile(int index)
    {
        var files = DocumentOpener.AskForFiles(this, Strings.Dialog_InsertTitle, true, true);
        // A null result means no files were chosen, and nothing is inserted.
        if (files != null) InsertFiles(files, index);
    }

    private void InsertFiles(string[] files, int index)
    {
        if (Editor.State != DocumentEditor.EditorState.Ready) return;
        // Only PDFs and images are passed on, and other files are dropped without notice. The
        // callback forwards the file name and the wrong flag to PasswordDialog for protected
        // files.
        Editor.InsertFiles(files.Where(file => ImportSource.IsPdf(file) || ImagePage.IsImage(file)).ToArray(),
            index, (name, wrong) => PasswordDialog.Ask(this, name, wrong));
    }

    /// The chosen pages in a new window; the document itself is untouched.
    private void ExtractPages(int[] pages)
    {
        PdfDocument? extracted = Editor.Extract(pages);
        // A null result from Extract opens no window.
        if (extracted == null) return;
        // Names use the name's stem and one-based page numbers, taking the first and last entries
        // of pages for a range. For example, pages [2, 3, 4] from report.pdf give report with 3
        // and 5.
        string name = pages.Length == 1 ? string.Format(Strings.Name_ExtractedPage,
                Path.GetFileNameWithoutExtension(DisplayName), pages[0] + 1)
            : string.Format(Strings.Name_ExtractedPages, Path.GetFileNameWithoutExtension(DisplayName),
                pages[0] + 1, pages[^1] + 1);
        DocumentOpener.OpenNew(extracted, name, true);
    }

    /// Opens the files dropped onto the window.
    private void WindowDrop(object? sender, DragEventArgs e)
    {
        // Skips drops a child already handled and leaves out items with no local path; only if
        // some files remain is the drop marked handled, and the opening is posted to run after the
        // drop event.
        if (e.Handled || e.DataTransfer.TryGetFiles() is not { Length: > 0 } items) return;
        var files = items.Select(item => item.TryGetLocalPath()).OfType<string>().ToArray();
        if (files.Length == 0) return;
        e.Handled = true;
        Dispatcher.UIThread.Post(() => DocumentOpener.Open(files));
    }

    /// Writes to <see cref="FilePath"/>, or asks for a place first if there is
    /// none (a newly created document). Returns false if nothing was saved.
    public bool Save()
    {
        return FilePath == null ? SaveAs() : WriteTo(FilePath);
    }

    public bool SaveAs()
    {
        // The dialog starts in the current file's folder, or in the user's documents folder for a
        // document never saved, and suggests the display name's stem plus .pdf.
        string dir = FilePath == null
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(FilePath) ?? "";
        string? path = DocumentOpener.AskForSaveLocation(
            this, Path.GetFileNameWithoutExtension(DisplayName) + ".pdf", dir);
        // Window state changes only after a successful write: the path and name switch to the new
        // file, the title and password prompt pick up the new name, and the file is recorded as
        // recently opened.
        if (path == null || !WriteTo(path)) return false;
        FilePath = path;
        DisplayName = Path.GetFileName(path);
        UpdateTitle();
        UpdateState();
        RecentDocuments.Opened(FilePath, Editor);
        return true;
    }

    /// Writes atomically: into a hidden temp file beside the target, then a
    /// rename over it. Any write failure leaves the original untouched.
    private bool WriteTo(string path)
    {
        // Same directory: the rename stays on one filesystem (only there is
        // POSIX rename(2) atomic) and the temp file sees the same permissions.
        string temp = Path.Combine(Path.GetDirectoryName(path) ?? ".",
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        // The temp name wraps the target's name in a leading dot and an 8-hex-digit random suffix:
        // report.pdf becomes .report.pdf.<8 hex digits>.tmp in the same folder.
        try
        {
            // The whole compressed file is built in memory before anything is written to disk.
            byte[] data = Editor.FileData(compressed: true);
            File.WriteAllBytes(temp, data);
            // Outside Windows, when an existing file is replaced, its Unix mode is copied onto the
            // temp file; a failure there is ignored and the save goes on.
            if (File.Exists(path) && !OperatingSystem.IsWindows())
            {
                // The new file keeps the permissions of the one it replaces.
                try { File.SetUnixFileMode(temp, File.GetUnixFileMode(path)); } catch { }
            }
            // The editor is marked saved only after the rename succeeds, so a failed save keeps
            // the edited state.
            File.Move(temp, path, overwrite: true);
            Editor.MarkSaved();
            return true;
        }
        catch (Exception error)
        {
            // On any failure the temp file is removed if possible and the error is shown; false
            // tells Save, SaveAs and WindowClosing that nothing was written.
            try { File.Delete(temp); } catch { }
            MessageDialog.Show(this, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(path)),
                ErrorText.Describe(error), MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Exposes the private Print to callers outside the window.
    /// </summary>
    public void PrintForChecks() => Print();

    private void Print()
    {
        // Printing is ignored unless the document is ready.
        if (Editor.State != DocumentEditor.EditorState.Ready) return;
        PrintJob.Run(this, Editor, DisplayName);
    }

    /// Closes the window without asking to save changes.
    public void CloseWithoutAsking()
    {
        // The flag is set before Close, so WindowClosing returns at once.
        _closeWithoutAsking = true;
        Close();
    }

    private void WindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closeWithoutAsking) return;
        // Form input is committed first, so a field still being typed in counts toward IsEdited.
        Editor.CommitFormInput();
        if (!Editor.IsEdited) return;
        // The buttons are Save (0), Don't Save (1) and Cancel (2).
        var choice = MessageDialog.Ask(this, string.Format(Strings.Close_SaveChanges, DisplayName), null,
            [Strings.Close_Save, Strings.Close_DontSave, Strings.Common_Cancel], 0, 2, MessageBoxImage.Question);
        // Cancel, or Save followed by a failed or cancelled save, keeps the window open; Don't
        // Save lets it close without writing.
        if (choice == 2 || (choice == 0 && !Save()))
            e.Cancel = true;
    }
}
