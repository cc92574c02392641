using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using Kind = ObreVia.Engine.Markup.Kind;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Text;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TextBlock = ObreVia.Engine.Text.TextBlock;

namespace ObreVia.Viewer;

public sealed partial class PagesCanvas : Control, IEditorCanvas
{
    /// <summary>
    /// The open Edit-text paragraph: a text box over an opaque cover in the block's background colour, so the old glyphs don't show
    /// through it.
    /// </summary>
    private sealed partial class ParagraphEditor : Border
    {
        public ParagraphEditor(int page, TextBlock block, FontFamily family, FontWeight weight, FontStyle style, IBrush cover, IBrush accent,
            PdfPoint anchor, PdfRect covered, double wrapWidth)
        {
            Page = page; Block = block; Cover = cover; Covered = covered; OriginalText = block.Text;
            _anchor = anchor;
            _wrapWidth = wrapWidth;
            // A block of several lines keeps the width it wraps at. A single line is resized to
            // its text on each ApplyScale.
            _keepsWidth = block.Lines.Count > 1;
            // Decode once; size changes just rescale against the same face.
            _face = EditTextFonts.Face(block);
            // The block's colour bytes come as r, g, b, a, and FromArgb takes alpha first.
            var (r, g, b, a) = block.Color.Bytes;
            var ink = new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b));

            var box = new TextBox
            {
                Text = OriginalText,
                FontFamily = family,
                FontWeight = weight,
                FontStyle = style,
                Foreground = ink,
                CaretBrush = ink,
                Background = cover,
                BorderBrush = accent,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0),
                MinHeight = 0,
                MinWidth = 0,
                CornerRadius = new CornerRadius(2),
                AcceptsReturn = true,
                AcceptsTab = false,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = block.Alignment switch
                {
                    TextBlock.TextAlignment.Center => Avalonia.Media.TextAlignment.Center,
                    TextBlock.TextAlignment.Right => Avalonia.Media.TextAlignment.Right,
                    TextBlock.TextAlignment.Justified => Avalonia.Media.TextAlignment.Justify,
                    _ => Avalonia.Media.TextAlignment.Left
                }
            };
            Box = box;
            // Keep the theme's focus and hover states from repainting the box in its own colours.
            box.Resources["TextControlBackgroundFocused"] = cover;
            box.Resources["TextControlBackgroundPointerOver"] = cover;
            box.Resources["TextControlBorderBrushFocused"] = accent;
            box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
            box.Resources["TextControlForegroundFocused"] = ink;
            box.Resources["TextControlForegroundPointerOver"] = ink;

            AutomationProperties.SetName(box, Strings.Tool_EditText);
            Child = box;
            // Tunnel routing runs this before the text box handles the key, so marking a key
            // handled keeps the box from acting on it.
            box.AddHandler(InputElement.KeyDownEvent, BoxKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
            // Layout is redone whenever the text changes.
            box.TextChanged += (_, _) => InvalidateMeasure();
        }

        /// <summary>
        /// Line breaks from any platform become a single \n and trailing newlines are dropped, so
        /// "a\r\nb\r\n" reads as "a\nb".
        /// </summary>
        public string Text => (Box.Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');

        public void Show(string text) { Box.Text = text; InvalidateMeasure(); }

        /// <summary>Where the first line's top-left goes, in display space (the whole column's).</summary>
        public PdfPoint Anchor => _anchor;

        /// <summary>
        /// The editor's place in the view when its anchor shows at <paramref name="anchor"/>: moved
        /// up and left by the inset, so the typed text lies on the lines it replaces.
        /// </summary>
        public Rect Placement(Point anchor) => new(anchor.X - Inset, anchor.Y - Inset, DesiredSize.Width, DesiredSize.Height);

        /// <summary>Caret at the point's character, clamped to the block's lines.</summary>
        public void PlaceCaret(Point point)
        {
            var text = Box.Text ?? "";
            var lineHeight = Math.Max(Box.LineHeight, 1);
            var line = Math.Max(0, (int)(point.Y / lineHeight)); line = Math.Min(line, Math.Max(0, text.Split('\n').Length - 1));
            int index = 0;
            for (int l = 0; l < line; l++) index += text.Split('\n')[l].Length + 1;
            var chars = text.Split('\n')[line];
            int col = chars.Length;
            var size = Math.Max(Box.FontSize, 1);
            for (int c = 1; c <= chars.Length; c++)
            {
                // The caret goes before the first character whose prefix is wider than the point.
                // If the prefix "ab" already passes X, col is 1, between "a" and "b". A point past
                // the end keeps col at the line length.
                if (Measure(chars[..c], size) > point.X) { col = c - 1; break; }
            }
            Box.CaretIndex = Math.Min(index + col, text.Length);
        }

        /// <summary>
        /// With no decoded face, each character counts as half the font size wide.
        /// </summary>
        private double Measure(string text, double size) => _face?.Width(text, size) ?? text.Length * size * 0.5;

        private void BoxKeyDown(object sender, KeyEventArgs e)
        {
            var mods = e.KeyModifiers;
            // Escape raises CommitRequested with false and Ctrl+Enter with true. Plain Enter still
            // reaches the box as a newline.
            if (e.Key == Key.Escape) { CommitRequested?.Invoke(false); e.Handled = true; }
            else if (e.Key == Key.Enter && mods == KeyModifiers.Control) { CommitRequested?.Invoke(true); e.Handled = true; }
            else if (mods == KeyModifiers.Control && e.Key is Key.B or Key.E or Key.I or Key.J or Key.L or Key.R or Key.U) e.Handled = true;
        }

        public void ApplyScale(double scale)
        {
            var block = Block;
            var size = Math.Max(block.FontSize * scale, 1);
            Box.FontSize = size;
            // A block of several lines keeps its own line spacing, scaled.
            Box.LineHeight = block.Lines.Count > 1 ? block.LineSpacing * scale : EditTextFonts.LineSpacing * size;
            if (_keepsWidth)
            {
                // For example, wrapWidth 200 at scale 1.5 gives 304.
                Box.Width = _wrapWidth * scale + 4;
            }
            else
            {
                // One letter wider than the measured text, so a typed character has somewhere to go before the box grows.
                var widest = Text.Split('\n').Max(line => Measure(line, size));
                // The one-em floor keeps an empty line from collapsing the box. At size 24 with
                // empty text, the width is 24 + 4.
                Box.Width = Math.Max(widest + size, block.FontSize * scale) + 4;
            }
        }
    }

    // MARK: - Editing the existing text

    /// <summary>The text block under the pointer while editing text.</summary>
    private sealed record HoveredBlock(int Page, TextBlock Block);

    /// <summary>Counts the requests to open an editor, so an answer that comes back after a newer one is dropped.</summary>
    private int _editRequest;

    private bool _watchingBlocks;

    /// <summary>
    /// Opens the paragraph editor on the first line of text holding <paramref name="needle"/>,
    /// looking from the current page on, as a click with the Edit-text tool would.
    /// </summary>
    public void OpenParagraphEditor(string needle)
    {
        for (int i = 0; i < Editor.PageCount; i++)
        {
            int page = (Editor.CurrentPage + i) % Editor.PageCount;
            var block = Editor.TextBlocks(page).FirstOrDefault(b => b.Problem is null && b.Text.Contains(needle, StringComparison.OrdinalIgnoreCase));
            if (block is null) continue;
            EditorShow(page, block.Bounds);
            Dispatcher.UIThread.Post(() => BeginParagraph(page, block, null, needle));
            return;
        }
    }

    /// <summary>
    /// Finds the block under the pointer, asking for the page's blocks first when they aren't
    /// known yet (the hover follows once they are). Null clears the hover.
    /// </summary>
    private void EditTextHover(Point? view)
    {
        HoveredBlock? found = null;
        if (view is { } at && PageAt(at) is { } page && PagePoint(at, page) is { } point)
        {
            if (Editor.FoundTextBlocks(page) is not { } blocks)
            {
                WatchTextBlocks();
                Editor.FindTextBlocks(page);
            }
            // A point or two of slack lets the pointer between two letters, or just past a line's
            // end, still find it.
            else if (blocks.FirstOrDefault(b => b.Bounds.Inset(-2, -2).Contains(point)) is { } block)
            {
                found = new HoveredBlock(page, block);
            }
        }
        if (found == _hoverBlock) return;
        _hoverBlock = found;
        InvalidateVisual();
    }

    private void WatchTextBlocks()
    {
        if (_watchingBlocks) return;
        _watchingBlocks = true;
        Editor.TextBlocksFound += _ =>
        {
            // Blocks worked out while the pointer waits over their page: the hover shows now, and
            // a page whose turn didn't come yet is asked for in turn.
            if (Editor.Tool != Tool.EditText || _paragraph is not null || !_pointerInside) return;
            EditTextHover(_lastMouse);
            Cursor = _hoverBlock is { Block.Problem: null } ? Cursors.IBeam : Cursors.Arrow;
        };
    }

    /// <summary>
    /// A click with the Edit-text tool: a block that can't be edited says why, one that can opens
    /// the editor with the caret where the click was.
    /// </summary>
    private void EditTextDown(Point view)
    {
        // A click that came before the hover found the page's lines works them out now.
        if (PageAt(view) is { } page && Editor.FoundTextBlocks(page) is null) Editor.TextBlocks(page);
        EditTextHover(view);
        if (_hoverBlock is not { } hovered) return;
        if (hovered.Block.Problem is { } problem)
        {
            Editor.RaiseCaution(DocumentEditor.Describe(problem));
            return;
        }
        // Posted, so a question about signatures isn't asked in the middle of the press.
        Dispatcher.UIThread.Post(() => BeginParagraph(hovered.Page, hovered.Block, view, null));
    }

    /// <summary>
    /// Opens the editor on a block once the document's signatures, if any, may be broken and a
    /// dry run of the edit found nothing in the way; otherwise says why not.
    /// </summary>
    private async void BeginParagraph(int page, TextBlock block, Point? click, string? needle)
    {
        int request = ++_editRequest;
        if (Editor.Pdf.SignatureCount > 0 && !Editor.EditsSignedDocument)
        {
            int answer = MessageDialog.Ask(TopLevel.GetTopLevel(this) as Window, Strings.EditText_SignedTitle, Strings.EditText_SignedDetail,
                [Strings.EditText_Change, Strings.Common_Cancel], 0, 1, MessageBoxImage.Warning);
            if (answer != 0) return;
            Editor.EditsSignedDocument = true;
        }
        string? problem = await Editor.ProblemEditing(block);
        // Another click, another tool or another document since the question was asked.
        if (request != _editRequest || Editor.Tool != Tool.EditText || _paragraph is not null || Editor.FoundTextBlocks(page)?.Contains(block) != true) return;
        if (problem is not null)
        {
            Editor.RaiseCaution(problem);
            return;
        }
        OpenParagraph(page, block, click, needle);
    }

    private void OpenParagraph(int page, TextBlock block, Point? click, string? needle)
    {
        if (page >= _frames.Length || block.Lines.Count == 0 || Geometry(page) is not { } geometry) return;
        Editor.TextSelection = null;
        var frame = _frames[page];
        var bounds = geometry.ToDisplay(block.Bounds);
        // The first line's top is its baseline less the ascent the editor's lines are laid out
        // with, so the typed baseline falls on the old one.
        var baseline = geometry.ToDisplay(block.Lines[0].Origin);
        var anchor = new PdfPoint(frame.X + bounds.MinX, frame.Y + baseline.Y - EditTextFonts.Baseline * block.FontSize);
        var (family, weight, posture) = EditTextFonts.For(block, Editor.Pdf.EditingFont(block));
        // A little past the glyphs, so no antialiased edge of the old text shows around the cover.
        var covered = bounds.Inset(-1.5, -1.5);
        var editor = new ParagraphEditor(page, block, family, weight, posture, CoverFor(page, bounds), AccentBrush,
            anchor, covered, bounds.Width);
        editor.CommitRequested += EndParagraphEditor;
        _paragraph = editor;
        _hoverBlock = null;
        Cursor = Cursors.Arrow;
        Children.Add(editor);
        InvalidateVisual();
        Dispatcher.UIThread.Post(() =>
        {
            if (_paragraph != editor) return;
            editor.Box.Focus();
            int found = needle is null ? -1 : editor.Box.Text?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) ?? -1;
            if (found >= 0)
            {
                editor.Box.SelectionStart = found;
                editor.Box.SelectionEnd = found + needle!.Length;
            }
            else if (click is { } at)
            {
                var origin = ViewPoint(anchor);
                editor.PlaceCaret(new Point(at.X - origin.X, at.Y - origin.Y));
            }
            else editor.Box.CaretIndex = editor.Box.Text?.Length ?? 0;
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// The colour the page has around a block — the one met most often on a rim just outside it —
    /// which the open editor paints over the old lines with.
    /// </summary>
    private IBrush CoverFor(int page, PdfRect display)
    {
        if (Editor.Pdf.Render(page, display.Inset(-3, -3), 1) is not { } pixels) return Brushes.White;
        var counts = new Dictionary<(int R, int G, int B), int>();
        void Count(int x, int y) => counts[pixels.Color(x, y)] = counts.GetValueOrDefault(pixels.Color(x, y)) + 1;
        for (int x = 0; x < pixels.Width; x++) { Count(x, 0); Count(x, pixels.Height - 1); }
        for (int y = 0; y < pixels.Height; y++) { Count(0, y); Count(pixels.Width - 1, y); }
        var (r, g, b) = counts.MaxBy(pair => pair.Value).Key;
        return new ImmutableSolidColorBrush(Avalonia.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
    }

    /// <summary>
    /// Closes the paragraph editor: a commit with changed text writes it into the page as one
    /// undoable change. A refusal says why; text that is too long, or that no font can show,
    /// stays open to be mended, anything else closes.
    /// </summary>
    private async void EndParagraphEditor(bool commit)
    {
        if (_paragraph is not { } open || open.IsBusy) return;
        ++_editRequest;
        var text = open.Text;
        if (commit && text != open.OriginalText)
        {
            open.IsBusy = true;
            try
            {
                await Editor.EditText(open.Block, text);
            }
            catch (TextEditException error)
            {
                open.IsBusy = false;
                Editor.RaiseCaution(DocumentEditor.Describe(error));
                if (error.Kind is TextEditException.Reason.DoesNotFit or TextEditException.Reason.UnsupportedCharacters)
                {
                    open.Box.Focus();
                    return;
                }
            }
            catch (Exception error)
            {
                open.IsBusy = false;
                Editor.RaiseCaution(ErrorText.Describe(error));
            }
        }
        if (_paragraph != open) return;
        _paragraph = null;
        Children.Remove(open);
        InvalidateVisual();
        Focus();
    }

    /// <summary>
    /// Under the Edit-text tool, the block under the pointer is outlined — in the accent colour
    /// when it can be edited, in the caution colour when not. An open editor's cover hides the
    /// lines it replaces instead.
    /// </summary>
    private void DrawEditTextOverlay(DrawingContext dc, int page, PdfRect frame, PageGeometry geometry)
    {
        if (_paragraph is { } open)
        {
            if (open.Page == page) dc.FillRectangle(open.Cover, ViewRect(open.Covered.Offset(frame.X, frame.Y)));
            return;
        }
        if (Editor.Tool != Tool.EditText || _hoverBlock is not { } hovered || hovered.Page != page) return;
        var rect = ViewRect(geometry.ToDisplay(hovered.Block.Bounds).Inset(-2, -2).Offset(frame.X, frame.Y));
        var brush = hovered.Block.Problem is null ? AccentBrush : AppTheme.CautionBrush;
        dc.DrawRectangle(null, new Pen(brush, 1.5, new DashStyle([3.0, 2.0], 0)), rect);
    }

    /// <summary>The open editor rides on its page, at the zoom's size.</summary>
    private void ArrangeParagraphEditor()
    {
        if (_paragraph is not { } open) return;
        open.Arrange(open.Placement(ViewPoint(open.Anchor)));
    }

    /// <summary>What a press in progress is doing.</summary>
    private abstract partial record Drag
    {
        public sealed record SelectingText(int Page, int Anchor, Kind? Marking) : Drag;

        public sealed record MarkingArea(int Page, PdfPoint Start, PdfPoint Current, Kind Kind) : Drag;

        public sealed record Transforming(int Page, PageAnnotation Annotation, Handle? Handle, PdfPoint Start, PdfRect Current) : Drag;

        public sealed record DrawingInk(int Page, List<PdfPoint> Points) : Drag;

        public sealed partial record DrawingShape(int Page, Tool Tool, PdfPoint Start, PdfPoint Current) : Drag;
    }
}
