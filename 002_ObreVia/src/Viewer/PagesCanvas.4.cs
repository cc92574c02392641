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
using ObreVia.Engine.Annotations;
using ObreVia.Engine.Content;
using ObreVia.Engine.Edit;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Markup;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Render;
using ObreVia.Engine.Security;
using ObreVia.Engine.Signatures;
using ObreVia.Engine.Text;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using ObreVia.Viewer.Overlays;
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
                    TextBlock.TextAlignment.Centre => Avalonia.Media.TextAlignment.Center,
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
            else if (mods == KeyModifiers.Control && e.Key is Key.B or Key.E or Key.I or Key.J or Key.L or Key.R or (Key)LeftButtonFlag) e.Handled = true;
        }

        public void ApplyScale(double scale)
        {
            var block = Block;
            var size = Math.Max(block.FontSize * scale, 1);
            Box.FontSize = size;
            // A block of several lines keeps its own line spacing, scaled.
            Box.LineHeight = block.Lines.Count > 1 ? block.LineSpacing * scale : 1.149 * size;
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
