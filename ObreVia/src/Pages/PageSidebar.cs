/*
 * Shows an editor's document in one of three views picked by a radio group: page thumbnails, an
 * outline tree, and a signatures panel whose button appears only for signed documents. Attach
 * subscribes to the editor's property changes, and EditorChanged sends each one to Rebuild,
 * MarkCurrent, ShowSelection, RequestThumbnails or UpdateSignatures. Thumbnails are rendered in
 * the background only for rows near the viewport, and each result is kept only if its editor,
 * document and generation still match. Tunnel-phase pointer handlers do selection,
 * click-to-activate and drag-to-reorder with a drop line, while external file drags use the same
 * drop-target calculation and raise FilesDropped. The list selection and the editor's
 * SelectedPages are copied both ways, and _syncingSelection stops code-made list changes from
 * being written back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Viewer;
using EngineOutlineItem = ObreVia.Engine.OutlineItem;
using ObreVia.Resources;

namespace ObreVia.Pages;

public sealed class PageSidebar : UserControl
{
    /// <summary>
    /// Longest side of a thumbnail frame in device-independent pixels, and also the margin above
    /// and below the viewport within which InView still counts rows as visible.
    /// </summary>
    const double ThumbnailBox = 120;

    DocumentEditor? _editor;
    PageRenderer? _renderer;
    /// <summary>
    /// Where a left press landed on a page, in list coordinates. It is null when the press missed
    /// every page, so later moves and releases ignore that press.
    /// </summary>
    Point? _dragStart;
    /// <summary>
    /// Becomes true once the pointer moves 4 pixels from _dragStart. A release then moves pages
    /// instead of activating one.
    /// </summary>
    bool _draggingPages;
    /// <summary>
    /// Set while code changes the list's selection, so SelectionChanged does not push that change
    /// back to the editor.
    /// </summary>
    bool _syncingSelection;
    List<PageItem> _items = new();
    /// <summary>
    /// Generation the current _items were built for. Starting at -1 makes the first Rebuild always
    /// build the list.
    /// </summary>
    int _itemsGeneration = -1;

    readonly RadioButton _pagesMode;
    readonly RadioButton _contentsMode;
    readonly RadioButton _signaturesMode;
    readonly ListBox _thumbnails;
    readonly Border _dropLine;
    readonly Canvas _dropLayer;
    readonly Grid _contentsPanel;
    readonly TreeView _contentsTree;
    readonly TextBlock _noContents;
    public SignaturesPanel SignaturesPanel { get; }

    public event Action<int>? PageActivated;
    public event Action<int[], int>? PagesMoved;
    public event Action<string[], int>? FilesDropped;

    public PageSidebar()
    {
        // Adding this instance's hash code to the group name keeps these buttons out of the group
        // of another sidebar with a different hash.
        _pagesMode = new RadioButton { Content = Strings.Sidebar_Pages, IsChecked = true, GroupName = "SidebarMode" + GetHashCode() };
        _pagesMode.Classes.Add("selector");
        _contentsMode = new RadioButton { Content = Strings.Sidebar_Contents, GroupName = _pagesMode.GroupName };
        _contentsMode.Classes.Add("selector");
        // Hidden until UpdateSignatures finds the document signed.
        _signaturesMode = new RadioButton { Content = Strings.Sidebar_Signatures, GroupName = _pagesMode.GroupName, IsVisible = false };
        _signaturesMode.Classes.Add("selector");

        var segment = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 6, 10, 2) };
        segment.Children.Add(_pagesMode);
        segment.Children.Add(_contentsMode);
        segment.Children.Add(_signaturesMode);

        _thumbnails = new ListBox
        {
            // Focusable itself (a list is not by default), so a click on a page gives it the keyboard
            // and Delete reaches the window's sidebar handler.
            Focusable = true,
            SelectionMode = SelectionMode.Multiple,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4),
            ItemTemplate = new FuncDataTemplate<PageItem>((item, _) => ThumbnailView(), true)
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_thumbnails, ScrollBarVisibility.Disabled);
        _thumbnails.ItemContainerTheme = null;
        _thumbnails.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 8, 6, 6)),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5))
            }
        });
        DragDrop.SetAllowDrop(_thumbnails, true);

        _dropLine = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), IsVisible = false };
        // The drop line sits on an overlay that ignores hit tests, so pointer and drag events
        // still reach the list under it.
        _dropLayer = new Canvas { IsHitTestVisible = false };
        _dropLayer.Children.Add(_dropLine);

        _contentsTree = new TreeView
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemTemplate = new FuncTreeDataTemplate<EngineOutlineItem>(
                (item, _) => new TextBlock { Text = item.Title, TextTrimming = TextTrimming.CharacterEllipsis, [ToolTip.TipProperty] = item.Title },
                item => item.Children)
        };
        _noContents = new TextBlock
        {
            Text = Strings.Sidebar_NoContents,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16),
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            TextAlignment = TextAlignment.Center,
            IsVisible = false
        };
        _contentsPanel = new Grid { IsVisible = false };
        _contentsPanel.Children.Add(_contentsTree);
        _contentsPanel.Children.Add(_noContents);

        SignaturesPanel = new SignaturesPanel { IsVisible = false };

        // All four views share one grid cell. ShowMode makes only one of the list, tree and
        // signatures panel visible, and the drop layer stays on top.
        var modeView = new Grid();
        modeView.Children.Add(_thumbnails);
        modeView.Children.Add(_dropLayer);
        modeView.Children.Add(_contentsPanel);
        modeView.Children.Add(SignaturesPanel);

        var root = new DockPanel();
        DockPanel.SetDock(segment, Dock.Top);
        root.Children.Add(segment);
        root.Children.Add(modeView);
        Content = root;

        _pagesMode.IsCheckedChanged += (_, _) => { if (_pagesMode.IsChecked == true) ShowMode(Mode.Pages); };
        _contentsMode.IsCheckedChanged += (_, _) => { if (_contentsMode.IsChecked == true) ShowMode(Mode.Contents); };
        _signaturesMode.IsCheckedChanged += (_, _) => { if (_signaturesMode.IsChecked == true) ShowMode(Mode.Signatures); };
        _thumbnails.SelectionChanged += (_, _) => SelectionChanged();
        // Scrolling and resizing bring other rows into view, so both ask for thumbnails again.
        _thumbnails.AddHandler(ScrollViewer.ScrollChangedEvent, (object? _, ScrollChangedEventArgs _) => RequestThumbnails());
        // Tunnel routing runs these handlers before the list items' own pointer handling. The
        // pressed handler marks the event handled, so the list's built-in click selection does not
        // act a second time.
        _thumbnails.AddHandler(PointerPressedEvent, ThumbnailsPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _thumbnails.AddHandler(PointerMovedEvent, ThumbnailsPointerMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _thumbnails.AddHandler(PointerReleasedEvent, ThumbnailsPointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _thumbnails.AddHandler(DragDrop.DragOverEvent, ThumbnailsDragOver);
        _thumbnails.AddHandler(DragDrop.DragLeaveEvent, (object? _, DragEventArgs _) => _dropLine.IsVisible = false);
        _thumbnails.AddHandler(DragDrop.DropEvent, ThumbnailsDrop);
        _thumbnails.SizeChanged += (_, _) => RequestThumbnails();
        // Outline entries with no Page value are ignored.
        _contentsTree.SelectionChanged += (_, _) => { if (_contentsTree.SelectedItem is EngineOutlineItem { Page: { } p }) PageActivated?.Invoke(p); };
    }

    enum Mode { Pages, Contents, Signatures }

    /// <summary>
    /// Builds one row template that binds to PageItem properties by name. The frame size comes from
    /// FrameWidth and FrameHeight, the border turns accent-coloured when IsCurrent, and Label and
    /// Tooltip fill the caption and tip. Fill stretch makes any bitmap size cover the frame.
    /// </summary>
    static Control ThumbnailView()
    {
        var image = new Image
        {
            Stretch = Stretch.Fill
        };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        var paper = new Border
        {
            Background = Brushes.White,
            Child = image,
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 4, Color = Color.FromArgb(64, 0, 0, 0) })
        };
        var page = new Border
        {
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = paper
        };
        page.Bind(Layoutable.WidthProperty, new Binding("FrameWidth"));
        page.Bind(Layoutable.HeightProperty, new Binding("FrameHeight"));
        page.Bind(Border.BorderBrushProperty, new Binding("IsCurrent") { Converter = new FuncValueConverter<bool, IBrush>(current => current ? new SolidColorBrush(AppTheme.AccentColor) : Brushes.Transparent) });
        var caption = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), FontSize = 12, Opacity = 0.8 };
        caption.Bind(TextBlock.TextProperty, new Binding("Label"));
        var item = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        item.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        item.Children.Add(page);
        item.Children.Add(caption);
        return item;
    }

    /// <summary>
    /// May be called again with another editor. The old editor's handler is removed first so it
    /// stops driving this control, and then the list and the signatures button are filled from the
    /// new one.
    /// </summary>
    public void Attach(DocumentEditor editor, PageRenderer renderer)
    {
        if (_editor != null) _editor.PropertyChanged -= EditorChanged;
        _editor = editor;
        _renderer = renderer;
        editor.PropertyChanged += EditorChanged;
        SignaturesPanel.Attach(editor);
        Rebuild();
        UpdateSignatures();
    }

    void UpdateSignatures()
    {
        bool signed = _editor?.IsSigned == true;
        _signaturesMode.IsVisible = signed;
        // When the document stops being signed while its signatures are shown, checking Pages
        // switches the view back through its IsCheckedChanged handler.
        if (!signed && _signaturesMode.IsChecked == true) _pagesMode.IsChecked = true;
        SignaturesPanel.Rebuild();
    }

    public void ShowSignatures()
    {
        // Does nothing for unsigned documents, whose Signatures button is hidden.
        if (_editor?.IsSigned != true) return;
        _signaturesMode.IsChecked = true;
    }

    void EditorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Properties not listed here are ignored.
        switch (e.PropertyName)
        {
            case nameof(DocumentEditor.Generation):
            case nameof(DocumentEditor.PageCount):
            case nameof(DocumentEditor.Outline):
                Rebuild();
                break;
            case nameof(DocumentEditor.CurrentPage):
                MarkCurrent();
                break;
            case nameof(DocumentEditor.SelectedPages):
                ShowSelection();
                break;
            case nameof(DocumentEditor.PageStamp):
                RequestThumbnails();
                break;
            case nameof(DocumentEditor.Signatures):
            case nameof(DocumentEditor.IsCheckingSignatures):
                UpdateSignatures();
                break;
        }
    }

    void ShowMode(Mode mode)
    {
        _contentsPanel.IsVisible = mode == Mode.Contents;
        SignaturesPanel.IsVisible = mode == Mode.Signatures;
        _thumbnails.IsVisible = mode == Mode.Pages;
        // Posted at Loaded priority so the list, now visible, has laid out its containers before
        // RequestThumbnails looks for them. While the list is hidden, that method returns early.
        if (mode == Mode.Pages) Dispatcher.UIThread.Post(RequestThumbnails, DispatcherPriority.Loaded);
    }

    void Rebuild()
    {
        DocumentEditor? editor = _editor;
        if (editor == null) return;
        // Items are rebuilt only when the generation or the page count changes. A change to the
        // outline alone skips to the tree refresh below and keeps the bitmaps already drawn.
        if (_itemsGeneration != editor.Generation || _items.Count != editor.PageCount)
        {
            _itemsGeneration = editor.Generation;
            _items = editor.PageSizes.Select((size, index) =>
            {
                // Max with 1 avoids dividing by zero for an empty page size. For example, a 612 by
                // 792 page gets scale 120/792 ≈ 0.1515, so the frame is 93+4 = 97 wide and 120+4 =
                // 124 high, which leaves room for the 2-pixel border on each side.
                double scale = ThumbnailBox / Math.Max(Math.Max(size.Width, size.Height), 1);
                // Uses the one-based page number when the document gives no label.
                string label = editor.Pdf.PageLabel(index) ?? (index + 1).ToString();
                return new PageItem(index, label,
                    Math.Round(size.Width * scale) + 4, Math.Round(size.Height * scale) + 4);
            }).ToList();
            // Replacing ItemsSource can change the selection. The guard keeps that change from
            // being sent to the editor, and the forced ShowSelection then applies the editor's
            // selection again.
            _syncingSelection = true;
            _thumbnails.ItemsSource = _items;
            _syncingSelection = false;
            ShowSelection(force: true);
            MarkCurrent();
            Dispatcher.UIThread.Post(RequestThumbnails, DispatcherPriority.Loaded);
        }
        _contentsTree.ItemsSource = editor.Outline;
        _noContents.IsVisible = editor.Outline.Count == 0;
    }

    /// <summary>
    /// Selects the editor's pages in the list. Unless forced, a list that already shows them is
    /// left alone, so a selection the user is making is not redone under the pointer.
    /// </summary>
    void ShowSelection(bool force = false)
    {
        if (_editor is not { } editor || _thumbnails.SelectedItems is not { } selected) return;
        // Indices past the end of the list are dropped, so an editor selection that runs ahead of
        // the items cannot index out of range.
        var pages = editor.SelectedPages.Where(index => index < _items.Count).ToHashSet();
        if (!force && pages.SetEquals(selected.Cast<PageItem>().Select(item => item.Index))) return;
        _syncingSelection = true;
        selected.Clear();
        // Adds the pages in ascending index order.
        foreach (int index in pages.Order()) selected.Add(_items[index]);
        _syncingSelection = false;
    }

    void MarkCurrent()
    {
        DocumentEditor? editor = _editor;
        if (editor == null) return;
        foreach (PageItem page in _items) page.IsCurrent = page.Index == editor.CurrentPage;
        // Scrolls only when the current index has a row and the list is actually shown.
        if (editor.CurrentPage < _items.Count && _thumbnails.IsEffectivelyVisible)
            _thumbnails.ScrollIntoView(_items[editor.CurrentPage]);
    }

    void RequestThumbnails()
    {
        // Renders nothing while another view is showing. ShowMode asks again when the page list
        // returns.
        if (_editor is not { } editor || _renderer is not { } renderer || !_thumbnails.IsEffectivelyVisible) return;
        ObreVia.Engine.PdfDocument document = editor.Pdf;
        int generation = editor.Generation;
        // Renders at device pixels. For example, a scaling of 2 asks for thumbnails of 240 pixels.
        double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var jobs = new List<RenderJob>();
        foreach (PageItem page in _items)
        {
            Control? container = _thumbnails.ContainerFromIndex(page.Index);
            // Skips rows with no realized container and rows outside the widened viewport.
            if (container is not ListBoxItem || !container.IsEffectivelyVisible || !InView(container)) continue;
            int stamp = editor.PageStamp(page.Index);
            // Skips thumbnails already drawn for the page's current stamp. A changed PageStamp
            // makes the page render again.
            if (page.DrawnStamp == stamp) continue;
            int index = page.Index;
            double pixels = ThumbnailBox * scaling;
            // The key bundles document, generation, page and stamp, so it names one exact drawing
            // of one page.
            jobs.Add(new RenderJob((document, generation, index, stamp), 3,
                () => PageRenderer.Bitmap(document.Thumbnail(index, pixels)),
                bitmap =>
                {
                    // Drops the result if the editor was replaced, the document or generation
                    // changed, or the list shrank, because the index could then point at a
                    // different page.
                    if (bitmap == null || _editor != editor || document != editor.Pdf || generation != editor.Generation || index >= _items.Count) return;
                    _items[index].Thumbnail = bitmap;
                    _items[index].DrawnStamp = stamp;
                }));
        }
        // Hands over the full current job list on each call, even when it is empty.
        renderer.SetBackground(jobs);
    }

    bool InView(Control container)
    {
        // Rows whose top cannot be mapped into list coordinates count as out of view.
        if (container.TranslatePoint(new Point(0, 0), _thumbnails) is not { } top) return false;
        // Accepts rows that overlap the viewport widened by ThumbnailBox above and below, so
        // neighbouring rows are drawn before they scroll into view.
        return top.Y + container.Bounds.Height >= -ThumbnailBox
            && top.Y <= _thumbnails.Bounds.Height + ThumbnailBox;
    }

    void SelectionChanged()
    {
        // Ignores selection changes made by ShowSelection or Rebuild.
        if (_syncingSelection || _editor is not { } editor) return;
        // A null SelectedItems gives an empty set.
        var pages = new HashSet<int>(_thumbnails.SelectedItems?.Cast<PageItem>().Select(item => item.Index)
            ?? Array.Empty<PageItem>().Select(item => item.Index));
        editor.SelectedPages = pages;
    }

    /// <summary>
    /// Ascending page indices taken from the list's own selection rather than the editor's.
    /// </summary>
    public int[] SelectedPages => (_thumbnails.SelectedItems?.Cast<PageItem>()
        ?? Array.Empty<PageItem>()).Select(item => item.Index).Order().ToArray();

    public void FocusThumbnails() => _thumbnails.Focus();
    public bool HasKeyboard => _thumbnails.IsKeyboardFocusWithin;

    /// <summary>
    /// Linear hit test over realized rows. It returns the first row whose bounds contain the point,
    /// or null.
    /// </summary>
    PageItem? ItemAt(Point point)
    {
        foreach (PageItem page in _items)
        {
            Control? container = _thumbnails.ContainerFromIndex(page.Index);
            if (container is not ListBoxItem || !container.IsEffectivelyVisible) continue;
            // If the row cannot be mapped into list coordinates, its bounds are placed at the
            // origin.
            Point top = container.TranslatePoint(new Point(0, 0), _thumbnails) ?? default;
            var bounds = new Rect(top, container.Bounds.Size);
            if (bounds.Contains(point)) return page;
        }
        return null;
    }

    void ThumbnailsPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_thumbnails).Properties.IsLeftButtonPressed) return;
        Point point = e.GetPosition(_thumbnails);
        PageItem? page = ItemAt(point);
        // A drag can only start from a press on a page.
        _dragStart = page == null ? null : point;
        _draggingPages = false;
        if (page == null) return;
        var selection = _thumbnails.SelectedItems;
        // Ctrl adds the clicked page to the selection or removes it.
        bool toggle = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (toggle)
        {
            if (selection != null && selection.Contains(page)) selection.Remove(page);
            else selection?.Add(page);
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _thumbnails.SelectedItem is PageItem anchor)
        {
            // Shift selects a range between the list's SelectedItem and the clicked page. For
            // example, SelectedItem 2 and a click on 5 select pages 2, 3, 4 and 5.
            int from = Math.Min(anchor.Index, page.Index), to = Math.Max(anchor.Index, page.Index);
            selection?.Clear();
            for (int i = from; i <= to; i++) selection?.Add(_items[i]);
        }
        else if (selection is not { Count: > 1 } || !selection.Contains(page))
        {
            // A plain click on a page that is already part of a multi-selection leaves the
            // selection as it is, so the group can be dragged. The release handler reduces it to
            // that page if no drag took place.
            _thumbnails.SelectedItems?.Clear();
            _thumbnails.SelectedItem = page;
        }
        // Capture keeps moves and the release arriving even when the pointer leaves the list.
        e.Pointer.Capture(_thumbnails);
        e.Handled = true;
    }

    void ThumbnailsPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        Point point = e.GetPosition(_thumbnails);
        if (_draggingPages)
        {
            _dropLine.IsVisible = false;
            _draggingPages = false;
            // The moved pages are the list selection in ascending order. The target index is a
            // position in the list before the move.
            if (DropTarget(point) is { } target && SelectedPages is { Length: > 0 } pages)
                PagesMoved?.Invoke(pages, target.Index);
        }
        else if (_dragStart != null && ItemAt(point) is { } page)
        {
            // Finishes the plain click on a multi-selection that the press handler left untouched.
            if (e.KeyModifiers == 0 && _thumbnails.SelectedItems?.Count > 1)
            {
                _thumbnails.SelectedItems?.Clear();
                _thumbnails.SelectedItem = page;
            }
            PageActivated?.Invoke(page.Index);
        }
        _dragStart = null;
        // Releases the capture only if this list holds it.
        if (e.Pointer.Captured == _thumbnails) e.Pointer.Capture(null);
        _thumbnails.Focus();
    }

    void ThumbnailsPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves count only when a press began on a page and the left button is still down.
        if (_dragStart is not { } start || !e.GetCurrentPoint(_thumbnails).Properties.IsLeftButtonPressed) return;
        Point point = e.GetPosition(_thumbnails);
        Point delta = point - start;
        if (!_draggingPages)
        {
            // The drag starts only when the pointer has moved at least 4 pixels on either axis.
            if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4) return;
            _draggingPages = true;
        }
        ShowDropLine(point);
        e.Handled = true;
    }

    bool ShowDropLine(Point point)
    {
        (int Index, double Y)? target = DropTarget(point);
        // Returns false when there is no target, so ThumbnailsDragOver can refuse the drop.
        if (target == null) { _dropLine.IsVisible = false; return false; }
        // Insets the line by 12 pixels on each side and keeps it at least 10 pixels wide.
        _dropLine.Width = Math.Max(_thumbnails.Bounds.Width - 24, 10);
        Canvas.SetLeft(_dropLine, 12);
        // The -1 centres the 3-pixel line on the target Y.
        Canvas.SetTop(_dropLine, target.Value.Y - 1);
        _dropLine.Background = AppTheme.AccentBrush;
        _dropLine.IsVisible = true;
        if (_thumbnails.Scroll is ScrollViewer scroller)
        {
            // Auto-scroll: within 30 pixels of the top or bottom edge, each move scrolls 12
            // pixels, and the top is held at 0.
            if (point.Y < 30) scroller.Offset = new Vector(scroller.Offset.X, Math.Max(0, scroller.Offset.Y - 12));
            else if (point.Y > _thumbnails.Bounds.Height - 30) scroller.Offset = new Vector(scroller.Offset.X, scroller.Offset.Y + 12);
        }
        return true;
    }

    (int Index, double Y)? DropTarget(Point point)
    {
        // With no pages, the target is position 0 with the line at y 4. Otherwise realized rows
        // are checked in order, and the first row whose vertical midpoint lies below the point
        // gives an insert-before index with the line just above it. For example, rows at 0–150 and
        // 150–300 and a point at y 100 give index 1, because 100 is past row 0's midpoint of 75
        // but before row 1's midpoint of 225.
        if (_items.Count == 0) return (0, 4);
        double? lastBottom = null;
        int lastIndex = -1;
        foreach (PageItem page in _items)
        {
            Control? container = _thumbnails.ContainerFromIndex(page.Index);
            if (container is not ListBoxItem || !container.IsEffectivelyVisible) continue;
            if (container.TranslatePoint(new Point(0, 0), _thumbnails) is not { } top) continue;
            var bounds = new Rect(top, container.Bounds.Size);
            if (point.Y < bounds.Top + bounds.Height / 2) return (page.Index, bounds.Top - 1);
            lastBottom = bounds.Bottom;
            lastIndex = page.Index;
            // A point below the final page's midpoint means append, at index Count.
            if (page.Index == _items.Count - 1) return (_items.Count, bounds.Bottom + 1);
        }
        // When later rows are not realized, the target falls just after the last realized row. It
        // is null only when no row could be mapped.
        return lastBottom == null ? null : (lastIndex + 1, lastBottom.Value + 1);
    }

    void ThumbnailsDragOver(object? sender, DragEventArgs e)
    {
        // Only file drags are accepted here. Page reordering inside the list uses the pointer
        // handlers, not this event.
        if (!e.DataTransfer.Contains(DataFormat.File) || !ShowDropLine(e.GetPosition(_thumbnails)))
        {
            e.DragEffects = DragDropEffects.None;
            _dropLine.IsVisible = false;
            e.Handled = true;
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    void ThumbnailsDrop(object? sender, DragEventArgs e)
    {
        _dropLine.IsVisible = false;
        if (DropTarget(e.GetPosition(_thumbnails)) is not { } target) return;
        if (e.DataTransfer.TryGetFiles() is { Length: > 0 } items)
        {
            // Items with no local path are skipped, and nothing is raised if none remain.
            string[] paths = items.Select(item => item.TryGetLocalPath()).OfType<string>().ToArray();
            if (paths.Length > 0) FilesDropped?.Invoke(paths, target.Index);
        }
        e.Handled = true;
    }
}
