/*
 * A document window: it builds its controls in code, wires them to one DocumentEditor, and owns
 * the renderer and the page canvas. The constructor builds the layout first, then attaches the
 * sidebar, subscribes to editor and canvas events, and runs each SetUp method. Finally it
 * refreshes the title, page box, state and search once. Controls are fields made at declaration,
 * so the other partial files can reach the same instances. The static helpers at the end give
 * every toolbar button and menu item the same construction.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using ObreVia.Compare;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Resources;
using ObreVia.Sign;
using ObreVia.Viewer;

namespace ObreVia.Document;

/// <summary>
/// One document window: toolbar, options bar, page sidebar and the pages.
/// </summary>
public partial class DocumentWindow : Window
{
    /// <summary>The document this window edits.</summary>
    public DocumentEditor Editor { get; }

    /// <summary>The file on disk, or <c>null</c> for a document that doesn't exist yet.</summary>
    public string? FilePath { get; private set; }

    /// <summary>The name as shown in the title.</summary>
    public string DisplayName { get; private set; }

    /// <summary>
    /// Made in the constructor and shared by the canvas and the sidebar. It is disposed when the
    /// window closes.
    /// </summary>
    private readonly PageRenderer _renderer;
    private readonly PagesCanvas _canvas;

    /// <summary>
    /// These give other code in the assembly access to parts of the window without exposing the
    /// fields.
    /// </summary>
    internal PagesCanvas Canvas => _canvas;
    internal AppMenu TopMenu => MainMenu;
    internal Control TopRowFirst => SidebarToggle;
    internal Control TopRowLast => MatchCase;
    internal double SearchWidth => SearchBox.Bounds.Width;

    /// <summary>
    /// Built by BuildMenu. Its Button is the first control in the toolbar.
    /// </summary>
    private readonly AppMenu MainMenu = new();
    private readonly MenuItem RecentMenu = new();
    /// <summary>
    /// Fields rather than locals, so Item(into) fills these instances and the menu-opening handlers
    /// can update them later.
    /// </summary>
    private readonly MenuItem SaveItem = new(), SaveAsItem = new(), ShowInFolderItem = new(), PrintItem = new(), FlattenItem = new();
    private readonly MenuItem UndoItem = new(), RedoItem = new(), CopyItem = new(), FindNextItem = new(), FindPreviousItem = new();
    private readonly MenuItem SidebarItem = new();

    // Rebuilt on opening, because page selection changes what applies.
    private readonly MenuItem PagesMenu = new(), ToolsMenu = new(), HelpMenu = new();
    /// <summary>
    /// Its header and enabled state are refreshed on every Help opening.
    /// </summary>
    private readonly MenuItem _reviewItem = new();
    private readonly MenuItem _updateItem = new();

    // The toolbar, search and page fields.
    private readonly TextBox SearchBox = new(), PageBox = new();
    /// <summary>
    /// SearchSummary sits inside the search field's grid, and UpdateSearch widens the field's right
    /// padding to fit it.
    /// </summary>
    private readonly TextBlock SearchSummary = new(), PageOf = new();
    private readonly Button SearchPrevious = new(), SearchNext = new(), RotateLeftButton = new(), RotateRightButton = new(), PrintButton = new();
    /// <summary>
    /// Both hold their state in Preferences: the sidebar toggle through ApplySidebar and match case
    /// through MatchCaseClicked.
    /// </summary>
    private readonly ToggleButton MatchCase = new(), SidebarToggle = new();
    private readonly ComboBox ZoomBox = new();

    // The markup tools.
    private readonly StackPanel ToolButtons = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };
    private readonly ToggleButton SelectTool = new(), MarkTool = new(), PenTool = new(), ShapeTool = new(), TextTool = new(), NoteTool = new(), EditTextTool = new();
    private readonly Button MarkMenuButton = new(), ShapeMenuButton = new(), SignButton = new();
    private readonly Border OptionsBar = new();
    private readonly Button OptionsDone = new(), OptionsDelete = new();
    private readonly TextBlock OptionsGlyph = new(), OptionsTitle = new(), OptionsHint = new();
    private readonly StackPanel Swatches = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };
    private readonly ComboBox LineWidthBox = new(), FontSizeBox = new();

    // The layout: sidebar, page, notices.
    private readonly Grid MainGrid = new();
    private readonly PageSidebar Sidebar = new();
    private readonly GridSplitter Splitter = new();
    private readonly Border NoticeBar = new(), SignatureBar = new(), ScanBar = new();
    private readonly Button NoticeClose = new(), SignatureBarButton = new(), ScanBarButton = new();
    private readonly TextBlock NoticeGlyph = new(), NoticeText = new(), SignatureBarGlyph = new(), SignatureBarTitle = new(), SignatureBarDetail = new(), ScanBarGlyph = new(), ScanBarText = new();
    private readonly ProgressBar SignatureBarProgress = new(), ScanBarProgress = new();
    private readonly Border PasswordPanel = new();
    private readonly TextBlock PasswordPrompt = new(), PasswordWrong = new();
    private readonly TextBox PasswordInput = new();

    // The scroll bars are ours.
    private readonly ScrollBar VerticalBar = new() { Orientation = Avalonia.Layout.Orientation.Vertical };
    /// <summary>
    /// Driven by UpdateScrollBars from the canvas's ScrollChanged. Their Scroll events set the
    /// canvas offsets in return.
    /// </summary>
    private readonly ScrollBar HorizontalBar = new() { Orientation = Avalonia.Layout.Orientation.Horizontal };

    /// <summary>
    /// Which tool each variant button last produced, so the button always
    /// shows the one you were about to use rather than make you guess.
    /// </summary>
    private Tool _lastMark = Tool.Highlight;
    /// <summary>
    /// Starting variants before any mark or shape tool has been chosen.
    /// </summary>
    private Tool _lastShape = Tool.Rectangle;

    private readonly ToggleButton RedactTool = new();
    private readonly Button RedactSearchButton = new(), RedactApplyButton = new();
    private readonly TextBlock OptionsDeleteText = new();

    /// <summary>
    /// A click outside the popup closes it. That runs the Closed handler in SetUpRedaction, which
    /// cancels the panel.
    /// </summary>
    private readonly Popup _redactPopup = new() { IsLightDismissEnabled = true };

    private readonly MenuItem ReduceItem = new();

    public DocumentWindow(DocumentEditor editor, string path, string displayName)
    {
        Editor = editor;
        FilePath = path;
        DisplayName = displayName;
        Width = 1180;
        Height = 860;
        MinWidth = 560;
        MinHeight = 420;

        _renderer = new PageRenderer();
        // The canvas starts at the zoom saved in preferences.
        _canvas = new PagesCanvas(editor, _renderer, Preferences.Shared.OpenZoom);

        // Must come before the steps below: ApplySidebar reads MainGrid's first column definition,
        // which BuildLayout creates.
        Content = BuildLayout();

        Sidebar.Attach(editor, _renderer);
        Sidebar.PageActivated += page => _canvas.ShowPage(page);
        // Dragging thumbnails reorders pages, and dropping files on the sidebar inserts them at
        // the drop index.
        Sidebar.PagesMoved += (pages, index) => Editor.Move(pages, index);
        Sidebar.FilesDropped += (files, index) => InsertFiles(files, index);
        Sidebar.ContextMenu = PageContextMenu();

        // Tunnelling lets SidebarKeyDown see Delete before the thumbnails do.
        Sidebar.AddHandler(InputElement.KeyDownEvent, SidebarKeyDown, RoutingStrategies.Tunnel);

        SidebarToggle.IsChecked = Preferences.Shared.ShowSidebar;
        ApplySidebar();
        MatchCase.IsChecked = Preferences.Shared.MatchCase;

        editor.PropertyChanged += EditorChanged;
        editor.Search.PropertyChanged += (_, _) => UpdateSearch();
        editor.EditedChanged += UpdateTitle;
        // The message box is posted, so it does not open inside the editor's own event call.
        editor.ErrorRaised += (message, detail) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => MessageDialog.Show(this, message, detail, MessageBoxImage.Warning));

        // Zoom and scroll changes come from the canvas, so the zoom box and the bars follow
        // changes made with the mouse wheel or keys.
        _canvas.ZoomChanged += UpdateZoomBox;
        _canvas.ScrollChanged += UpdateScrollBars;

        // The bars move the canvas. The canvas then raises ScrollChanged, which sets the bars to
        // the offset it actually reached.
        VerticalBar.Scroll += (_, e) => _canvas.SetVerticalOffset(e.NewValue);
        HorizontalBar.Scroll += (_, e) => _canvas.SetHorizontalOffset(e.NewValue);

        // Each SetUp method wires controls that BuildLayout has already placed. SetUpRedaction
        // also adds the popup to MainGrid.
        SetUpZoomBox();
        SetUpTools();
        SetUpSigning();
        SetUpRecognition();
        SetUpRedaction();

        PageBox.KeyDown += PageBoxKeyDown;
        PageBox.GotFocus += (_, _) => PageBox.SelectAll();        // one click away from typing a new number
        SearchBox.KeyDown += SearchBoxKeyDown;
        SearchBox.TextChanged += (_, _) => SearchTextChanged();   // as you type, not only on Enter

        // Tunnelling runs the window's shortcuts before a focused text box or combo box handles
        // the key.
        AddHandler(InputElement.KeyDownEvent, WindowPreviewKeyDown, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        // Drops are handled only in Direct and Bubble, so a child that already handled the drop
        // keeps it; WindowDrop also checks e.Handled.
        AddHandler(DragDrop.DropEvent, WindowDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only when nobody claimed it — pages, rows and the canvas handle
            // theirs themselves, and may have a different meaning for it.
            if (!e.Handled)
                e.DragEffects = e.DataTransfer.Contains(Avalonia.Input.DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The canvas gets focus when the window opens, so keys reach the pages at once.
        Opened += (_, _) => _canvas.Focus();
        Closing += WindowClosing;
        Closed += (_, _) =>
        {
            // The window owns both the renderer and the editor, so both are disposed when it
            // closes.
            _renderer.Dispose();
            Editor.Dispose();
        };

        AppWindows.Track(this);
        // The first pass of each refresh, since no editor event has fired yet.
        UpdateTitle();
        UpdatePageBox();
        UpdateState();
        UpdateSearch();
    }

    // --— Layout

    private Control BuildLayout()
    {
        // The menu is built first because the toolbar puts MainMenu.Button at its start.
        BuildMenu();

        // Search on the right, with its own field.
        var right = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // Starts at 190 pixels; SizeSearchField narrows it down to 110 when the toolbar is
        // crowded.
        var searchGrid = new Grid { Width = 190 };
        // The 30-pixel left padding leaves room for the search icon drawn over the field.
        // UpdateSearch changes the right side.
        SearchBox.Padding = new Avalonia.Thickness(30, 6, 8, 6);
        SearchBox.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        SearchBox.Watermark = Strings.Search_Placeholder;
        searchGrid.Children.Add(SearchBox);
        // The icon doesn't take hits, so clicking it puts the caret in the field beneath.
        searchGrid.Children.Add(new TextBlock { Text = "\uF690", FontFamily = Icons.Regular, FontSize = 15, Margin = new Avalonia.Thickness(10, 0, 0, 0), IsHitTestVisible = false, Opacity = 0.7, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        SearchSummary.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        SearchSummary.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        SearchSummary.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        SearchSummary.Opacity = 0.75;
        SearchSummary.FontSize = 12;
        // Clicks on the result count also pass through to the text box.
        SearchSummary.IsHitTestVisible = false;
        searchGrid.Children.Add(SearchSummary);
        right.Children.Add(searchGrid);

        // Previous, next and match case follow the search field.
        Glyph(SearchPrevious, "\uF2B7", Strings.Search_Previous, 14);
        SearchPrevious.Margin = new Avalonia.Thickness(4, 0, 0, 0);
        SearchPrevious.Click += (_, _) => Editor.Search.Previous();
        Glyph(SearchNext, "\uF2A4", Strings.Search_Next, 14);
        SearchNext.Click += (_, _) => Editor.Search.Next();
        right.Children.Add(SearchPrevious);
        right.Children.Add(SearchNext);
        MatchCase.Classes.Add("glyph");
        // Match case shows the letters in the default font, not the icon font.
        MatchCase.Content = new TextBlock { Text = "Aa", FontSize = 13, FontFamily = Avalonia.Media.FontFamily.Default };
        ToolTip.SetTip(MatchCase, Strings.Search_MatchCase);
        MatchCase.Click += MatchCaseClicked;
        right.Children.Add(MatchCase);

        var left = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        left.Children.Add(MainMenu.Button);
        left.Children.Add(Separator());

        GlyphToggle(SidebarToggle, "\uE8B1", Strings.Toolbar_Sidebar);
        SidebarToggle.Click += SidebarToggleClicked;
        left.Children.Add(SidebarToggle);
        left.Children.Add(Separator());

        // Width and MinWidth are both fixed at 52, so the page field does not change size as
        // numbers grow.
        PageBox.Width = 52; PageBox.MinWidth = 52;
        PageBox.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        PageBox.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        ToolTip.SetTip(PageBox, Strings.Toolbar_PageNumber);
        left.Children.Add(PageBox);
        PageOf.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        PageOf.Margin = new Avalonia.Thickness(8, 0, 4, 0);
        PageOf.Opacity = 0.75;
        left.Children.Add(PageOf);
        left.Children.Add(Separator());

        // The zoom buttons are locals because nothing else refers to them.
        var zoomOut = new Button();
        Glyph(zoomOut, "\uF8C7", Strings.Toolbar_ZoomOut);
        zoomOut.Click += (_, _) => _canvas.ZoomOut();
        left.Children.Add(zoomOut);

        ZoomBox.Width = 112;
        ZoomBox.Margin = new Avalonia.Thickness(2, 0);
        ZoomBox.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center;
        ToolTip.SetTip(ZoomBox, Strings.Toolbar_Zoom);
        left.Children.Add(ZoomBox);

        var zoomIn = new Button();
        Glyph(zoomIn, "\uF8C5", Strings.Toolbar_ZoomIn);
        zoomIn.Click += (_, _) => _canvas.ZoomIn();
        left.Children.Add(zoomIn);
        left.Children.Add(Separator());

        Glyph(RotateLeftButton, "\uF188", Strings.Pages_RotateLeft);
        RotateLeftButton.Click += (_, _) => Editor.Rotate(Editor.TargetPages, -1);
        Glyph(RotateRightButton, "\uF186", Strings.Pages_RotateRight);
        RotateRightButton.Click += (_, _) => Editor.Rotate(Editor.TargetPages, 1);
        left.Children.Add(RotateLeftButton);
        left.Children.Add(RotateRightButton);
        left.Children.Add(Separator());

        // The markup tools sit in their own panel, so they can be disabled together.
        GlyphToggle(SelectTool, "\uE444", null);
        GlyphToggle(MarkTool, "\uF47D", null);
        // A narrow drop-down arrow. The negative left margin tucks it against its tool button.
        Glyph(MarkMenuButton, "\uF2A4", Strings.Toolbar_MoreMarks, 9);
        MarkMenuButton.Width = 16;
        MarkMenuButton.Margin = new Avalonia.Thickness(-2, 0, 2, 0);
        GlyphToggle(PenTool, "\uF4A8", null);
        GlyphToggle(ShapeTool, "\uEB76", null);
        Glyph(ShapeMenuButton, "\uF2A4", Strings.Toolbar_MoreShapes, 9);
        ShapeMenuButton.Width = 16;
        ShapeMenuButton.Margin = new Avalonia.Thickness(-2, 0, 2, 0);
        GlyphToggle(TextTool, "\uED64", null);
        GlyphToggle(NoteTool, "\uF56C", null);
        GlyphToggle(EditTextTool, "\uF7DA", null);
        GlyphToggle(RedactTool, "\uE5F6", null);
        SignButton.Classes.Add("glyph");
        SignButton.Width = 52;
        ToolTip.SetTip(SignButton, Strings.Sign_Tooltip);
        var signContent = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        signContent.Children.Add(new TextBlock { Text = "\uF6DD", FontFamily = Icons.Regular, FontSize = 18, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        signContent.Children.Add(new TextBlock { Text = "\uF2A4", FontFamily = Icons.Regular, FontSize = 9, Margin = new Avalonia.Thickness(4, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        SignButton.Content = signContent;
        // This is the toolbar's button order. Everything in ToolButtons is enabled and disabled
        // together by UpdateTools.
        foreach (Control tool in new Control[] { SelectTool, MarkTool, MarkMenuButton, PenTool, ShapeTool, ShapeMenuButton, TextTool, NoteTool, EditTextTool, RedactTool, Separator(), SignButton })
            ToolButtons.Children.Add(tool);
        left.Children.Add(ToolButtons);
        left.Children.Add(Separator());

        // The toolbar button checks Ready itself through Print, but it is also disabled by
        // UpdateState while locked.
        Glyph(PrintButton, "\uF62B", Strings.Toolbar_Print);
        PrintButton.Click += (_, _) => Print();
        left.Children.Add(PrintButton);

        // Tools on the left, search on the right. When the window gets
        // narrow, the row scrolls instead of clipping.
        var content = new DockPanel();
        // The right panel is docked first, so search keeps its place and the tools take the rest
        // as the last child.
        DockPanel.SetDock(right, Avalonia.Controls.Dock.Right);
        content.Children.Add(right);
        content.Children.Add(left);

        // The toolbar scrolls sideways with a hidden bar, so a narrow window does not cut off
        // buttons.
        var toolbar = new Border
        {
            Padding = new Avalonia.Thickness(6, 4, 8, 4),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Child = new ScrollViewer
            {
                Content = content,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            },
        };
        // The brush is bound to the resource, so the divider follows theme changes.
        toolbar.Bind(Border.BorderBrushProperty, toolbar.GetResourceObservable("PdfDividerBrush"));

        // When the toolbar is crowded, the search field gives up width to it.
        void SizeSearchField()
        {
            // Worked example: toolbar 1000 wide, padding 6 + 8, tools 700, and a right panel of
            // 330 with the search at 190 (140 of other controls) gives 1000 − 14 − 700 − 140 =
            // 146. That is inside 110..190, so 146 is used.
            double width = Math.Clamp(
                toolbar.Bounds.Width - toolbar.Padding.Left - toolbar.Padding.Right - left.DesiredSize.Width
                    - (right.DesiredSize.Width - searchGrid.Width),
                110, 190);
            // Changes smaller than half a pixel are ignored, so rounding does not cause another
            // layout pass.
            if (Math.Abs(width - searchGrid.Width) > 0.5)
                searchGrid.Width = width;
        }
        // Both the toolbar's size and the tools' size affect the room left for search, so either
        // change recomputes it.
        toolbar.SizeChanged += (_, _) => SizeSearchField();
        left.SizeChanged += (_, _) => SizeSearchField();

        // Options bar
        OptionsDone.Content = Strings.Options_Done;
        OptionsDone.MinWidth = 72;
        OptionsDone.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        OptionsDone.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;

        // A trash icon and OptionsDeleteText, which UpdateTools relabels for redaction marks.
        var deleteRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        deleteRow.Children.Add(new TextBlock { Text = "\uF34D", FontFamily = Icons.Regular, FontSize = 15, Margin = new Avalonia.Thickness(0, 0, 6, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        OptionsDeleteText.Text = Strings.Options_Delete;
        OptionsDeleteText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        deleteRow.Children.Add(OptionsDeleteText);
        OptionsDelete.Content = deleteRow;
        OptionsDelete.MinWidth = 72;
        OptionsDelete.Margin = new Avalonia.Thickness(8, 0, 0, 0);

        OptionsGlyph.FontFamily = Icons.Regular;
        OptionsGlyph.FontSize = 17;
        OptionsGlyph.Margin = new Avalonia.Thickness(0, 0, 8, 0);
        OptionsGlyph.Opacity = 0.8;
        OptionsGlyph.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        OptionsTitle.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        OptionsTitle.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        OptionsTitle.Margin = new Avalonia.Thickness(0, 0, 16, 0);
        OptionsTitle.Opacity = 0.8;
        Swatches.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Swatches.Margin = new Avalonia.Thickness(0, 0, 16, 0);
        LineWidthBox.Width = 130;
        LineWidthBox.Margin = new Avalonia.Thickness(0, 0, 16, 0);
        ToolTip.SetTip(LineWidthBox, Strings.Options_LineWidth);
        FontSizeBox.Width = 100;
        FontSizeBox.Margin = new Avalonia.Thickness(0, 0, 16, 0);
        ToolTip.SetTip(FontSizeBox, Strings.Options_FontSize);
        OptionsHint.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        OptionsHint.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        OptionsHint.Classes.Add("tertiary");

        var controls = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        foreach (Control c in new Control[] { OptionsGlyph, OptionsTitle, Swatches, LineWidthBox, FontSizeBox, OptionsHint })
            controls.Children.Add(c);

        // Done, Delete and the redaction buttons dock to the right in that order. The controls
        // added last fill the remaining width.
        var bar = new DockPanel();
        DockPanel.SetDock(OptionsDone, Avalonia.Controls.Dock.Right);
        DockPanel.SetDock(OptionsDelete, Avalonia.Controls.Dock.Right);
        bar.Children.Add(OptionsDone);
        bar.Children.Add(OptionsDelete);
        foreach (Button b in RedactionStripButtons())
        {
            DockPanel.SetDock(b, Avalonia.Controls.Dock.Right);
            bar.Children.Add(b);
        }
        bar.Children.Add(controls);
        OptionsBar.Child = bar;
        OptionsBar.Padding = new Avalonia.Thickness(14, 5, 10, 5);
        OptionsBar.BorderThickness = new Avalonia.Thickness(0, 0, 0, 1);
        // Hidden until UpdateTools has a tool or a selection to show.
        OptionsBar.IsVisible = false;
        OptionsBar.Bind(Border.BorderBrushProperty, OptionsBar.GetResourceObservable("PdfDividerBrush"));
        OptionsBar.Bind(Border.BackgroundProperty, OptionsBar.GetResourceObservable("PdfBarBrush"));

        // Canvas with our scroll bars
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("*,Auto") };
        grid.Children.Add(_canvas);
        Grid.SetColumn(VerticalBar, 1);
        grid.Children.Add(VerticalBar);
        Grid.SetRow(HorizontalBar, 1);
        grid.Children.Add(HorizontalBar);
        // The bars stay fully drawn instead of shrinking to thin overlays.
        VerticalBar.AllowAutoHide = false;
        HorizontalBar.AllowAutoHide = false;

        // Notice, signature and scan bars
        Glyph(NoticeClose, "\uF36A", Strings.Common_Close, 12);
        NoticeGlyph.FontFamily = Icons.Regular;
        NoticeGlyph.FontSize = 16;
        NoticeGlyph.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        NoticeGlyph.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        NoticeText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        NoticeText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // Close on the right, icon on the left, and the wrapping message in between.
        NoticeBar.Child = Bar(NoticeClose, NoticeGlyph, NoticeText);
        NoticeBar.Padding = new Avalonia.Thickness(14, 6, 6, 6);
        StyleBar(NoticeBar, tinted: true);

        SignatureBarButton.Content = Strings.Signatures_Button;
        SignatureBarButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        SignatureBarGlyph.FontFamily = Icons.FilledFont;
        SignatureBarGlyph.FontSize = 16;
        SignatureBarGlyph.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        SignatureBarGlyph.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // The signature bar's progress never has a value; it only signals that checking is in
        // progress.
        SignatureBarProgress.IsIndeterminate = true;
        SignatureBarProgress.Width = SignatureBarProgress.MinWidth = 40;
        SignatureBarProgress.Height = SignatureBarProgress.MinHeight = 3;
        SignatureBarProgress.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        SignatureBarProgress.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        SignatureBarTitle.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        SignatureBarTitle.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        SignatureBarDetail.Classes.Add("secondary");
        SignatureBarDetail.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        SignatureBarDetail.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        var signatureText = new DockPanel();
        DockPanel.SetDock(SignatureBarTitle, Dock.Left);
        signatureText.Children.Add(SignatureBarTitle);
        signatureText.Children.Add(SignatureBarDetail);
        var signatureRow = new DockPanel();
        DockPanel.SetDock(SignatureBarButton, Avalonia.Controls.Dock.Right);
        DockPanel.SetDock(SignatureBarGlyph, Avalonia.Controls.Dock.Left);
        DockPanel.SetDock(SignatureBarProgress, Avalonia.Controls.Dock.Left);
        signatureRow.Children.Add(SignatureBarButton);
        signatureRow.Children.Add(SignatureBarGlyph);
        signatureRow.Children.Add(SignatureBarProgress);
        signatureRow.Children.Add(signatureText);
        SignatureBar.Child = signatureRow;
        SignatureBar.Padding = new Avalonia.Thickness(14, 6, 10, 6);
        // Not tinted: UpdateSignatureBar sets its background from the worst status.
        StyleBar(SignatureBar, tinted: false);

        ScanBarButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        ScanBarGlyph.Text = "\uEA66";
        ScanBarGlyph.FontFamily = Icons.Regular;
        ScanBarGlyph.FontSize = 16;
        ScanBarGlyph.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        ScanBarGlyph.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        ScanBarProgress.Width = ScanBarProgress.MinWidth = 90;
        ScanBarProgress.Height = ScanBarProgress.MinHeight = 4;
        ScanBarProgress.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        ScanBarProgress.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        ScanBarProgress.IsVisible = false;
        ScanBarText.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        ScanBarText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var scanRow = new DockPanel();
        DockPanel.SetDock(ScanBarButton, Avalonia.Controls.Dock.Right);
        DockPanel.SetDock(ScanBarGlyph, Avalonia.Controls.Dock.Left);
        DockPanel.SetDock(ScanBarProgress, Avalonia.Controls.Dock.Left);
        scanRow.Children.Add(ScanBarButton);
        scanRow.Children.Add(ScanBarGlyph);
        scanRow.Children.Add(ScanBarProgress);
        scanRow.Children.Add(ScanBarText);
        ScanBar.Child = scanRow;
        ScanBar.Padding = new Avalonia.Thickness(14, 6, 10, 6);
        // The scan bar is hidden here, and UpdateScanBar decides when it shows.
        StyleBar(ScanBar, tinted: true);

        // Bars stack at the top in this order, each only when visible. The page grid fills what
        // remains.
        var stack = new DockPanel();
        foreach (Border notice in new[] { NoticeBar, SignatureBar, ScanBar })
        {
            DockPanel.SetDock(notice, Avalonia.Controls.Dock.Top);
            stack.Children.Add(notice);
        }
        stack.Children.Add(grid);

        // Sidebar width comes from preferences, with MinWidth 0 so ApplySidebar can collapse it to
        // nothing. The splitter column sizes to its content, and the pages take the rest.
        MainGrid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(Preferences.Shared.SidebarWidth, Avalonia.Controls.GridUnitType.Pixel) { MinWidth = 0 },
            new ColumnDefinition(Avalonia.Controls.GridLength.Auto),
            new ColumnDefinition(1, Avalonia.Controls.GridUnitType.Star),
        };
        Grid.SetColumn(Sidebar, 0);
        Splitter.Width = 5;
        Splitter.Background = Avalonia.Media.Brushes.Transparent;
        Splitter.ResizeDirection = Avalonia.Controls.GridResizeDirection.Columns;
        Splitter.BorderThickness = new Avalonia.Thickness(1, 0, 0, 0);
        Splitter.Bind(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, Splitter.GetResourceObservable("PdfDividerBrush"));
        // The width is saved only when a drag ends, not during it.
        Splitter.DragCompleted += (_, _) => Preferences.Shared.SidebarWidth = MainGrid.ColumnDefinitions[0].ActualWidth;
        Grid.SetColumn(Splitter, 1);
        Grid.SetColumn(stack, 2);
        MainGrid.Children.Add(Sidebar);
        MainGrid.Children.Add(Splitter);
        MainGrid.Children.Add(stack);
        MainGrid.Children.Add(BuildPasswordPanel());   // last, so it goes over the page

        var outer = new DockPanel();
        DockPanel.SetDock(toolbar, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(OptionsBar, Avalonia.Controls.Dock.Top);
        outer.Children.Add(toolbar);
        outer.Children.Add(OptionsBar);
        outer.Children.Add(MainGrid);
        return outer;
    }

    /// <summary>
    /// An encrypted document asks for its password here, and the page is
    /// not even in the background to be seen — nothing can be done with the
    /// file until it is answered.
    /// </summary>
    private Control BuildPasswordPanel()
    {
        PasswordPrompt.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        PasswordPrompt.TextAlignment = Avalonia.Media.TextAlignment.Center;
        PasswordPrompt.Margin = new Avalonia.Thickness(0, 8, 0, 16);
        // Masks the typed password.
        PasswordInput.PasswordChar = '●';
        PasswordWrong.Text = Strings.Password_Wrong;
        PasswordWrong.Foreground = AppTheme.CriticalBrush;
        PasswordWrong.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        PasswordWrong.IsVisible = false;

        var open = new Button
        {
            Content = Strings.Common_Open,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            MinWidth = 96,
            Margin = new Avalonia.Thickness(0, 16, 0, 0),
            IsDefault = true,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        open.Classes.Add("accent");
        open.Click += (_, _) => PasswordOpenClicked();
        // Enter in the password field tries the password and stops the key there.
        PasswordInput.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            PasswordOpenClicked();
            e.Handled = true;
        };

        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = "\uE790",
            FontFamily = Icons.Regular,
            FontSize = 34,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
        });
        content.Children.Add(new TextBlock
        {
            Text = Strings.Password_Title,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        });
        content.Children.Add(PasswordPrompt);
        content.Children.Add(PasswordInput);
        content.Children.Add(PasswordWrong);
        content.Children.Add(open);

        // A centred card, 360 to 460 pixels wide, with the prompt, field and Open button.
        var card = new Border
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Padding = new Avalonia.Thickness(28, 24),
            CornerRadius = new Avalonia.CornerRadius(8),
            MinWidth = 360,
            MaxWidth = 460,
            BorderThickness = new Avalonia.Thickness(1),
            Child = content,
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("PdfCardBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("PdfCardStrokeBrush"));
        PasswordPanel.Child = card;
        PasswordPanel.IsVisible = false;
        // The panel covers its cells with the canvas brush. It spans all three columns, so the
        // sidebar is covered too.
        PasswordPanel.Bind(Border.BackgroundProperty, PasswordPanel.GetResourceObservable("PdfCanvasBrush"));
        Grid.SetColumnSpan(PasswordPanel, 3);
        return PasswordPanel;
    }

    /// <summary>
    /// The close button is docked before the others, because in a DockPanel the last child fills
    /// the remaining space, which here is the message.
    /// </summary>
    private static DockPanel Bar(Button close, TextBlock glyph, TextBlock text)
    {
        var row = new DockPanel();
        DockPanel.SetDock(close, Avalonia.Controls.Dock.Right);
        DockPanel.SetDock(glyph, Avalonia.Controls.Dock.Left);
        row.Children.Add(close);
        row.Children.Add(glyph);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Every bar starts hidden and gets a divider line. Only tinted bars take the shared bar
    /// background.
    /// </summary>
    private static void StyleBar(Border bar, bool tinted)
    {
        bar.BorderThickness = new Avalonia.Thickness(0, 0, 0, 1);
        bar.IsVisible = false;
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("PdfDividerBrush"));
        if (tinted)
            bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("PdfBarBrush"));
    }

    /// <summary>
    /// A new Border each call, because a control can sit in only one parent.
    /// </summary>
    private static Border Separator()
    {
        var separator = new Border();
        separator.Classes.Add("separator");
        return separator;
    }

    /// <summary>A borderless button around an icon glyph.</summary>
    private static void Glyph(Button button, string glyph, string? tip, double size = 18)
    {
        button.Classes.Add("glyph");
        // At the default size 18 the glyph is set as plain content, leaving its look to the
        // button's glyph class. Any other size gets its own TextBlock in Icons.Regular at that
        // size.
        button.Content = size == 18
            ? glyph
            : new TextBlock { Text = glyph, FontFamily = Icons.Regular, FontSize = size };
        if (tip is not null)
        {
            // Access-key markers are removed from the tooltip and the accessible name, so the
            // marker character is not shown or read out.
            tip = AccessKeys.Remove(tip);
            ToolTip.SetTip(button, tip);
            Avalonia.Automation.AutomationProperties.SetName(button, tip);
        }
    }

    private static void GlyphToggle(ToggleButton button, string glyph, string? tip)
    {
        button.Classes.Add("glyph");
        button.Content = glyph;
        if (tip is not null)
        {
            tip = AccessKeys.Remove(tip);
            ToolTip.SetTip(button, tip);
            Avalonia.Automation.AutomationProperties.SetName(button, tip);
        }
    }

    private static MenuItem Item(string header, string? gesture, Action action, MenuItem? into = null)
    {
        // A supplied field is filled instead of a new item, so later code can update that same
        // instance.
        var item = into ?? new MenuItem();
        item.Header = header;
        if (gesture is not null)
            item.InputGesture = KeyGesture.Parse(gesture);
        // Posted, not run inline: the menu has to close first or the window
        // it opens steals focus in the middle of its own opening.
        item.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(action);
        // The caller adds the item to a menu; this helper only fills it and wires its click.
        return item;
    }
}
