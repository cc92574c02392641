using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;

namespace ObreVia.Viewer;

/// <summary>
/// The core the other parts stand on: the pages laid out in one column, the zoom, the scroll
/// position the window's own bars show, the pictures of the pages, and the mapping between the
/// control's points and the pages' own.
///
/// <para>Three spaces meet here. View space is the control's, in device-independent pixels.
/// Display space is the whole column at zoom 1, in points, with y growing downward: every page
/// has its frame in it (<c>_frames</c>), and "page display space" is the same measured from a
/// frame's top-left corner. Page space is PDF's own, which <see cref="PageGeometry"/> turns
/// into page display space.</para>
/// </summary>
public sealed partial class PagesCanvas : Control, IEditorCanvas
{
    /// <summary>
    /// Pages as made on paper: zoom 1 puts 72 points in 96 device-independent pixels, an inch.
    /// </summary>
    private const double PixelsPerPoint = 96.0 / 72.0;

    private const double MinZoom = 0.1;
    private const double MaxZoom = 8;

    /// <summary>Zoom in and out go by this factor; a notch of Ctrl+wheel does too.</summary>
    private const double ZoomStep = 1.25;

    /// <summary>What an arrow key scrolls, as the window's scroll bars step.</summary>
    private const double LineStep = 48;

    /// <summary>What one notch of the wheel scrolls.</summary>
    private const double WheelStep = 64;

    /// <summary>The side of a page picture, in device pixels.</summary>
    private const int TileSize = 512;

    /// <summary>The gap around and between pages, in points.</summary>
    private const double PageMargin = 24;

    /// <summary>FWL_EVENTFLAG_LeftButtonDown: told to a form while it is dragged in.</summary>
    private const int LeftButtonFlag = 0x40;

    public PagesCanvas(DocumentEditor editor, PageRenderer renderer, OpenZoom zoom)
    {
        Editor = editor;
        _renderer = renderer;
        Children = new ChildList(this);
        // The preference only chooses how the first view fits; the zoom itself is worked out
        // once the canvas knows its size.
        _mode = zoom switch
        {
            OpenZoom.FitWidth => ZoomMode.FitWidth,
            OpenZoom.FitPage => ZoomMode.FitPage,
            _ => ZoomMode.Custom,
        };
        _autoscroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _autoscroll.Tick += (_, _) => Autoscroll();

        Focusable = true;
        ClipToBounds = true;
        // Pictures of another zoom stand in, stretched, until the new ones are made.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
        ContextRequested += ContextMenuRequested;

        LayOut();
        editor.Canvas = this;
    }

    public DocumentEditor Editor { get; }

    /// <summary>Raised when <see cref="Zoom"/> changes.</summary>
    public event Action? ZoomChanged;

    /// <summary>Raised when the offsets, the extent or the viewport change.</summary>
    public event Action? ScrollChanged;

    private readonly PageRenderer _renderer;
    private readonly TileCache _tiles = new();

    /// <summary>Bumped whenever the cache is cleared, so pictures asked for before are dropped.</summary>
    private int _tileGeneration;

    /// <summary>Tiles that came back as no picture; asked for again only after the page changes.</summary>
    private readonly HashSet<TileCache.Key> _failed = new();

    /// <summary>The tile scales drawn lately, newest first: their pictures stand in for missing ones.</summary>
    private readonly List<int> _recentScales = new();

    /// <summary>The pages' geometries, read once each until the document is reloaded.</summary>
    private PageGeometry?[] _geometries = [];

    private ZoomMode _mode;
    private double _zoom = 1;

    /// <summary>The height of the whole column at zoom 1, margins included.</summary>
    private double _docHeight;

    /// <summary>The pointer of the last press, which captures and releases.</summary>
    private IPointer? _pointer;

    // The state the other parts share.
    private Drag? _drag;
    private PdfRect[] _frames = [];
    private Point _lastMouse;
    private Point? _hover;
    private HoveredBlock? _hoverBlock;
    private PageTextBox? _textBox;
    private ParagraphEditor? _paragraph;
    private LinkTarget? _pendingLink;
    private Size _viewport;
    private Vector _offset;
    /// <summary>The width of the column at zoom 1: the widest page and a margin either side.</summary>
    private double _docWidth;
    private KeyModifiers _keys;
    private readonly DispatcherTimer _autoscroll;
    private bool _pointerInside;

    private FormFill? Form => Editor.Pdf.Form;
    private ChildList Children { get; }

    // MARK: - Zoom

    /// <summary>The zoom, 1 for actual size.</summary>
    public double Zoom => _zoom;

    /// <summary>View pixels per point.</summary>
    private double Scale => _zoom * PixelsPerPoint;

    /// <summary>One view pixel, in points.</summary>
    private double Hairline => 1 / Scale;

    public void ZoomIn() => SetZoomFactor(_zoom * ZoomStep);

    public void ZoomOut() => SetZoomFactor(_zoom / ZoomStep);

    public void ActualSize() => SetZoomFactor(1);

    /// <summary>Sets the zoom, keeping what is in the middle of the view in the middle.</summary>
    public void SetZoomFactor(double factor)
    {
        _mode = ZoomMode.Custom;
        ZoomAround(factor, new Point(_viewport.Width / 2, _viewport.Height / 2));
    }

    /// <summary>Fits the column's width to the view, keeping the line at the top of the view at the top.</summary>
    public void FitWidth()
    {
        _mode = ZoomMode.FitWidth;
        if (FittedZoom() is { } zoom) ZoomAround(zoom, default);
    }

    /// <summary>Fits the current page whole into the view and brings it there.</summary>
    public void FitPage()
    {
        _mode = ZoomMode.FitPage;
        // Read first: zooming out can make another page the one filling most of the view.
        int page = Editor.CurrentPage;
        if (FittedZoom() is not { } zoom) return;
        ZoomAround(zoom, default);
        ShowPageTop(page);
    }

    /// <summary>The zoom the fitting mode asks for at this view size; null with nothing to fit.</summary>
    private double? FittedZoom()
    {
        if (_frames.Length == 0 || _viewport.Width <= 0 || _viewport.Height <= 0) return null;
        if (_mode == ZoomMode.FitWidth) return _viewport.Width / (_docWidth * PixelsPerPoint);
        if (_mode != ZoomMode.FitPage) return null;
        var frame = _frames[Math.Clamp(Editor.CurrentPage, 0, _frames.Length - 1)];
        // The page with its margin on every side. For example, a 612 × 792 page in a 900 × 700
        // view is bounded by the height: 700 / (840 × 4/3) gives 0.625.
        return Math.Min(_viewport.Width / (frame.Width + 2 * PageMargin),
            _viewport.Height / (frame.Height + 2 * PageMargin)) / PixelsPerPoint;
    }

    /// <summary>Sets the zoom, keeping the point under <paramref name="anchor"/> (a view point) in place.</summary>
    private void ZoomAround(double zoom, Point anchor)
    {
        var display = ColumnPoint(anchor);
        var before = _zoom;
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        // View = display × scale − offset (+ the centring, which only applies when nothing
        // scrolls), so the anchor stays put at offset = display × scale − view.
        ScrollTo(display.X * Scale - anchor.X, display.Y * Scale - anchor.Y);
        // The text box's type follows the zoom.
        InvalidateMeasure();
        if (_zoom != before) ZoomChanged?.Invoke();
    }

    // MARK: - Scrolling

    public double ExtentWidth => _docWidth * Scale;
    public double ExtentHeight => _docHeight * Scale;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => _offset.X;
    public double VerticalOffset => _offset.Y;

    public void SetVerticalOffset(double offset) => ScrollTo(_offset.X, offset);

    public void SetHorizontalOffset(double offset) => ScrollTo(offset, _offset.Y);

    /// <summary>
    /// Where the column starts in the view: a column narrower or shorter than the view is
    /// centred in it and doesn't scroll that way.
    /// </summary>
    private Vector Origin => new(Math.Max(0, (_viewport.Width - ExtentWidth) / 2), Math.Max(0, (_viewport.Height - ExtentHeight) / 2));

    /// <summary>Scrolls to the offsets, held within the extent.</summary>
    private void ScrollTo(double x, double y)
    {
        _offset = new Vector(
            Math.Clamp(x, 0, Math.Max(0, ExtentWidth - _viewport.Width)),
            Math.Clamp(y, 0, Math.Max(0, ExtentHeight - _viewport.Height)));
        InvalidateVisual();
        // Open editors ride on the page.
        InvalidateArrange();
        ScrollChanged?.Invoke();
        UpdateCurrentPage();
    }

    private void LineUp() => ScrollTo(_offset.X, _offset.Y - LineStep);
    private void LineDown() => ScrollTo(_offset.X, _offset.Y + LineStep);
    private void LineLeft() => ScrollTo(_offset.X - LineStep, _offset.Y);
    private void LineRight() => ScrollTo(_offset.X + LineStep, _offset.Y);
    private void PageUp() => ScrollPage(false);
    private void PageDown() => ScrollPage(true);

    /// <summary>Scrolls by nine tenths of the view, as the scroll bar's large step does, so a line stays in sight.</summary>
    private void ScrollPage(bool down) => ScrollTo(_offset.X, _offset.Y + (down ? 0.9 : -0.9) * _viewport.Height);

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.Handled) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl+wheel zooms about the pointer.
            _mode = ZoomMode.Custom;
            ZoomAround(_zoom * Math.Pow(ZoomStep, e.Delta.Y), e.GetPosition(this));
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Delta.X == 0)
        {
            // A plain wheel with Shift scrolls sideways.
            ScrollTo(_offset.X - e.Delta.Y * WheelStep, _offset.Y);
        }
        else
        {
            ScrollTo(_offset.X - e.Delta.X * WheelStep, _offset.Y - e.Delta.Y * WheelStep);
        }
        e.Handled = true;
    }

    /// <summary>Goes to a page, as a thumbnail, an outline entry or a link does.</summary>
    public void ShowPage(int page) => Editor.ShowPage(page);

    /// <summary>Brings a page's top, with the margin above it, to the top of the view.</summary>
    private void ShowPageTop(int page)
    {
        if (page < 0 || page >= _frames.Length) return;
        ScrollTo(_offset.X, (_frames[page].Y - PageMargin) * Scale);
        // The page asked for is the current one even when it can't reach the top, as the last
        // pages can't.
        Editor.CurrentPage = page;
    }

    /// <summary>The current page is the one that fills most of the view; the earlier one on a tie.</summary>
    private void UpdateCurrentPage()
    {
        if (_frames.Length == 0 || Scale <= 0) return;
        double top = (_offset.Y - Origin.Y) / Scale, bottom = top + _viewport.Height / Scale;
        int best = -1;
        double most = 0;
        for (int i = 0; i < _frames.Length; i++)
        {
            var frame = _frames[i];
            if (frame.MinY > bottom) break;
            double seen = Math.Min(frame.MaxY, bottom) - Math.Max(frame.MinY, top);
            if (seen > most) { most = seen; best = i; }
        }
        if (best >= 0) Editor.CurrentPage = best;
    }

    // MARK: - Layout

    /// <summary>Stacks the pages in one column, each centred across the widest.</summary>
    private void LayOut()
    {
        var sizes = Editor.PageSizes;
        double widest = sizes.Length == 0 ? 0 : sizes.Max(size => size.Width);
        _docWidth = widest + 2 * PageMargin;
        var frames = new PdfRect[sizes.Length];
        double y = PageMargin;
        for (int i = 0; i < sizes.Length; i++)
        {
            frames[i] = new PdfRect((_docWidth - sizes[i].Width) / 2, y, sizes[i].Width, sizes[i].Height);
            y += sizes[i].Height + PageMargin;
        }
        _frames = frames;
        _docHeight = sizes.Length == 0 ? 0 : y;
        _geometries = new PageGeometry?[sizes.Length];
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        MeasureTextBox();
        foreach (var child in Children)
        {
            if (child != _textBox) child.Measure(Size.Infinity);
        }
        // The canvas takes whatever room it is given; its pages scroll inside it.
        return new Size();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (finalSize != _viewport) Resized(finalSize);
        ArrangeTextBox();
        foreach (var child in Children)
        {
            if (child != _textBox && child != _paragraph) child.Arrange(new Rect(child.DesiredSize));
        }
        return finalSize;
    }

    /// <summary>A new view size: a fitting zoom fits again, and the top of the view stays where it was.</summary>
    private void Resized(Size size)
    {
        var top = ColumnPoint(default);
        _viewport = size;
        var before = _zoom;
        if (FittedZoom() is { } zoom) _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ScrollTo(top.X * Scale, top.Y * Scale);
        if (_zoom != before)
        {
            InvalidateMeasure();
            ZoomChanged?.Invoke();
        }
    }

    // MARK: - Coordinates

    /// <summary>A view point in display space (the whole column's).</summary>
    private PdfPoint ColumnPoint(Point view)
    {
        var origin = Origin;
        return new PdfPoint((view.X + _offset.X - origin.X) / Scale, (view.Y + _offset.Y - origin.Y) / Scale);
    }

    /// <summary>The page under a view point, or null between and beside pages.</summary>
    private int? PageAt(Point view)
    {
        var point = ColumnPoint(view);
        for (int i = 0; i < _frames.Length; i++)
        {
            if (_frames[i].MinY > point.Y) break;
            if (_frames[i].Contains(point)) return i;
        }
        return null;
    }

    /// <summary>A view point in a page's display space, measured from its frame's corner; off the page too.</summary>
    private PdfPoint DisplayPoint(Point view, int page)
    {
        var point = ColumnPoint(view);
        var frame = page >= 0 && page < _frames.Length ? _frames[page] : PdfRect.Empty;
        return new PdfPoint(point.X - frame.X, point.Y - frame.Y);
    }

    /// <summary>A view point in a page's PDF space; null only when the page has no geometry.</summary>
    private PdfPoint? PagePoint(Point view, int page) =>
        Geometry(page) is { } geometry ? geometry.ToPage(DisplayPoint(view, page)) : null;

    /// <summary>A display-space point in the view.</summary>
    private Point ViewPoint(PdfPoint display)
    {
        var origin = Origin;
        return new Point(display.X * Scale - _offset.X + origin.X, display.Y * Scale - _offset.Y + origin.Y);
    }

    /// <summary>A display-space rectangle in the view.</summary>
    private Rect ViewRect(PdfRect display) =>
        new(ViewPoint(display.Origin), new Size(display.Width * Scale, display.Height * Scale));

    private PageGeometry? Geometry(int page)
    {
        if (page < 0 || page >= _geometries.Length) return null;
        return _geometries[page] ??= Editor.Pdf.Geometry(page);
    }

    // MARK: - Drawing

    public override void Render(DrawingContext dc)
    {
        dc.FillRectangle(AppTheme.Brush("PdfCanvasBrush"), new Rect(Bounds.Size));
        _tiles.Tick();
        var jobs = new List<RenderJob>();
        var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Tiles are made at whole ten-thousandths of a device pixel per point, so a zoom drawn
        // once finds its pictures again.
        int tileScale = (int)Math.Round(Scale * scaling * 10000);
        if (tileScale > 0 && (_recentScales.Count == 0 || _recentScales[0] != tileScale))
        {
            _recentScales.Remove(tileScale);
            _recentScales.Insert(0, tileScale);
            if (_recentScales.Count > 4) _recentScales.RemoveAt(4);
        }
        var search = Editor.Search;
        var selection = Editor.TextSelection;
        var accent = AppTheme.AccentColor;
        var selectionBrush = new ImmutableSolidColorBrush(Color.FromArgb(80, accent.R, accent.G, accent.B));
        var shown = new Rect(_viewport);

        for (int index = 0; index < _frames.Length; index++)
        {
            var frame = _frames[index];
            var page = ViewRect(frame);
            if (page.Top > shown.Bottom) break;
            if (page.Bottom < shown.Top || page.Right < shown.Left || page.Left > shown.Right) continue;

            // Shadows grow outward from the darkest, drawn lightest first, a pixel lower than
            // the page.
            for (int ring = ShadowBrushes.Length - 1; ring >= 0; ring--)
            {
                dc.FillRectangle(ShadowBrushes[ring], page.Inflate(ring + 1).Translate(new Vector(0, 1)));
            }
            dc.FillRectangle(Brushes.White, page);
            if (tileScale > 0) DrawTiles(dc, index, frame, tileScale, scaling, jobs);

            if (Geometry(index) is not { } geometry) continue;

            var (first, last) = search.HitRange(index);
            for (int hit = first; hit < last && hit < search.Hits.Count; hit++)
            {
                var brush = hit == search.Current ? CurrentSearchBrush : SearchBrush;
                foreach (var rect in search.Hits[hit].Rects)
                {
                    dc.FillRectangle(brush, ViewRect(geometry.ToDisplay(rect).Offset(frame.X, frame.Y)));
                }
            }
            if (selection is not null && selection.Page == index)
            {
                foreach (var rect in selection.Rects)
                {
                    dc.FillRectangle(selectionBrush, ViewRect(geometry.ToDisplay(rect).Offset(frame.X, frame.Y)));
                }
            }

            DrawRedactionMarks(dc, index, frame, geometry);
            DrawToolOverlay(dc, index, frame, geometry);
        }

        // Replaced wholesale, so pages scrolled past are never drawn.
        _renderer.SetForeground(jobs);
    }

    /// <summary>
    /// Draws a page's pictures: those of earlier zooms first, stretched, as stand-ins, then
    /// this zoom's on a grid of device pixels, asking for those missing or out of date.
    /// </summary>
    private void DrawTiles(DrawingContext dc, int index, PdfRect frame, int tileScale, double scaling, List<RenderJob> jobs)
    {
        foreach (var older in _recentScales)
        {
            if (older == tileScale) continue;
            foreach (var (x, y, _) in VisibleTiles(index, frame, older, scaling))
            {
                if (_tiles.Get(new TileCache.Key(index, older, x, y)) is { } entry)
                {
                    dc.DrawImage(entry.Bitmap, new Rect(entry.Bitmap.Size), ViewRect(entry.Area.Offset(frame.X, frame.Y)));
                }
            }
        }

        var document = Editor.Pdf;
        int generation = _tileGeneration;
        double pixelsPerPoint = tileScale / 10000.0;
        var page = PagePixels(frame, pixelsPerPoint);
        foreach (var (x, y, dest) in VisibleTiles(index, frame, tileScale, scaling))
        {
            var key = new TileCache.Key(index, tileScale, x, y);
            var entry = _tiles.Get(key);
            if (entry is not null)
            {
                dc.DrawImage(entry.Bitmap, new Rect(entry.Bitmap.Size), dest);
                if (entry.IsFresh) continue;
            }
            var jobKey = (document, key);
            if (_failed.Contains(key) || _renderer.IsRunning(jobKey)) continue;

            int left = x * TileSize, top = y * TileSize;
            int width = Math.Min(TileSize, page.Width - left), height = Math.Min(TileSize, page.Height - top);
            var area = new PdfRect(left / pixelsPerPoint, top / pixelsPerPoint, width / pixelsPerPoint, height / pixelsPerPoint);
            int drawnAt = _tiles.ChangeCount(index);
            jobs.Add(new RenderJob(jobKey, 0,
                () => PageRenderer.Bitmap(document.RenderTile(index, page.Width, page.Height, left, top, width, height)),
                bitmap =>
                {
                    // A picture of a document since replaced, or from before the cache was
                    // cleared, is dropped.
                    if (document != Editor.Pdf || generation != _tileGeneration)
                    {
                        bitmap?.Dispose();
                        return;
                    }
                    if (bitmap is null) _failed.Add(key);
                    else _tiles.Put(key, bitmap, area, pixelsPerPoint, drawnAt);
                    InvalidateVisual();
                }));
        }
    }

    /// <summary>A page's size in pixels at a tile scale.</summary>
    private static PixelSize PagePixels(PdfRect frame, double pixelsPerPoint) =>
        new((int)Math.Round(frame.Width * pixelsPerPoint), (int)Math.Round(frame.Height * pixelsPerPoint));

    /// <summary>
    /// The tiles of a page at a tile scale that the view shows, with where each goes in the
    /// view. The page's corner is put on a whole device pixel, so the pictures land pixel for
    /// pixel and their seams never show.
    /// </summary>
    private IEnumerable<(int X, int Y, Rect Dest)> VisibleTiles(int index, PdfRect frame, int tileScale, double scaling)
    {
        double pixelsPerPoint = tileScale / 10000.0;
        var page = PagePixels(frame, pixelsPerPoint);
        var corner = ViewPoint(frame.Origin);
        double cornerX = Math.Round(corner.X * scaling), cornerY = Math.Round(corner.Y * scaling);
        // The shown part of the page, in its pixels. A tile scale other than the view's is
        // drawn stretched, so its pixels are measured through display space instead.
        double ratio = pixelsPerPoint / (Scale * scaling);
        double fromX = Math.Max(0, -cornerX * ratio), toX = Math.Min(page.Width, (_viewport.Width * scaling - cornerX) * ratio);
        double fromY = Math.Max(0, -cornerY * ratio), toY = Math.Min(page.Height, (_viewport.Height * scaling - cornerY) * ratio);
        if (toX <= fromX || toY <= fromY) yield break;
        for (int y = (int)(fromY / TileSize); y * TileSize < toY; y++)
        {
            for (int x = (int)(fromX / TileSize); x * TileSize < toX; x++)
            {
                int width = Math.Min(TileSize, page.Width - x * TileSize), height = Math.Min(TileSize, page.Height - y * TileSize);
                yield return (x, y, new Rect((cornerX + x * TileSize) / scaling, (cornerY + y * TileSize) / scaling, width / scaling, height / scaling));
            }
        }
    }

    // MARK: - Input

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _keys = e.KeyModifiers;
        _pointer = e.Pointer;
        var point = e.GetCurrentPoint(this);
        // Other buttons are left to the context menu.
        if (!point.Properties.IsLeftButtonPressed) return;
        // The keyboard follows the click, so page keys and shortcuts reach the canvas.
        Focus();
        if (PointerDown(point.Position, e.ClickCount)) e.Handled = true;
    }

    private void CaptureMouse() => _pointer?.Capture(this);

    private void ReleaseMouseCapture()
    {
        if (_pointer?.Captured == this) _pointer.Capture(null);
    }

    /// <summary>The held keys as the form engine counts them (FWL_EVENTFLAG_*).</summary>
    private int Modifiers() =>
        (_keys.HasFlag(KeyModifiers.Shift) ? 1 : 0) |
        (_keys.HasFlag(KeyModifiers.Control) ? 2 : 0) |
        (_keys.HasFlag(KeyModifiers.Alt) ? 4 : 0) |
        (_keys.HasFlag(KeyModifiers.Meta) ? 8 : 0);

    /// <summary>Selects the current page's text, as the context menu's Select all does.</summary>
    private void SelectAllText() => Editor.SelectAllText(Editor.CurrentPage);

    /// <summary>Highlights the selected text.</summary>
    private void Highlight() => Editor.MarkSelectedText(Markup.Kind.Highlight);

    /// <summary>Adds an entry to a context menu; the gesture is only shown, the window's keys run it.</summary>
    private static void Add(ContextMenu menu, string label, string? gesture, bool enabled, Action action)
    {
        var item = new MenuItem
        {
            Header = label,
            IsEnabled = enabled,
            InputGesture = gesture is null ? null : KeyGesture.Parse(gesture),
        };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    // MARK: - The editor's calls

    /// <summary>A change is about to be made: a drag under way would act on what is no longer there.</summary>
    public void EditorWillChange()
    {
        if (_drag is not null) EndDrag();
        _hoverBlock = null;
    }

    /// <summary>
    /// The document was replaced, or its pages changed in number, order, size or turn: the
    /// column is laid out anew, every picture is dropped, and the current page stays where it
    /// was in the view.
    /// </summary>
    public void EditorReloaded()
    {
        // How far the view's top is into the current page, counted from the margin above it.
        int current = Editor.CurrentPage;
        double into = 0;
        if (_frames.Length > 0 && Scale > 0)
        {
            into = (_offset.Y - Origin.Y) / Scale - (_frames[Math.Clamp(current, 0, _frames.Length - 1)].Y - PageMargin);
        }
        LayOut();
        _tiles.Clear();
        _tileGeneration++;
        _failed.Clear();
        _hoverBlock = null;

        var before = _zoom;
        if (FittedZoom() is { } zoom) _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        double top = current >= 0 && current < _frames.Length ? _frames[current].Y - PageMargin + into : 0;
        ScrollTo(_offset.X, top * Scale);
        InvalidateMeasure();
        if (_zoom != before) ZoomChanged?.Invoke();
    }

    /// <summary>Pages whose content changed: their pictures are made again, the old ones showing until then.</summary>
    public void EditorNeedsDisplay(IReadOnlyCollection<int> pages)
    {
        foreach (var page in pages) _tiles.Invalidate(page, null);
        _failed.Clear();
        InvalidateVisual();
    }

    /// <summary>Part of a page changed (a form field being typed in), in PDF space.</summary>
    public void EditorNeedsDisplay(int page, PdfRect rect)
    {
        _tiles.Invalidate(page, Geometry(page)?.ToDisplay(rect));
        _failed.Clear();
        InvalidateVisual();
    }

    /// <summary>
    /// Goes to a page; with a rectangle (PDF space) only as far as needed to bring it into the
    /// middle of the view, and not at all when it is already in sight.
    /// </summary>
    public void EditorShow(int page, PdfRect? rect = null)
    {
        if (page < 0 || page >= _frames.Length) return;
        if (rect is not { IsNull: false } area || Geometry(page) is not { } geometry)
        {
            ShowPageTop(page);
            return;
        }
        var frame = _frames[page];
        var display = geometry.ToDisplay(area).Offset(frame.X, frame.Y);
        var view = ViewRect(display);
        if (!new Rect(_viewport).Contains(view))
        {
            ScrollTo(display.MidX * Scale - _viewport.Width / 2, display.MidY * Scale - _viewport.Height / 2);
        }
        Editor.CurrentPage = page;
    }

    public void EditorOverlayChanged() => InvalidateVisual();

    /// <summary>A form field asks for a pointer (FXCT_*: arrow, NE-SW, NW-SE, text beam, horizontal beam, hand).</summary>
    public void EditorCursorChanged(int kind)
    {
        Cursor = kind switch
        {
            1 => Cursors.SizeNESW,
            2 => Cursors.SizeNWSE,
            3 or 4 => Cursors.IBeam,
            5 => Cursors.Hand,
            _ => Cursors.Arrow,
        };
    }
}
