/*
 * Wraps one PDFium document handle, opened from a private aligned copy of the caller's bytes or
 * created blank, and exposes rendering, annotations, page edits, text queries, redaction marks and
 * in-place text editing on it. Loaded pages live in a cache keyed by index, with `_recent` as
 * least-recently-used order. `KeepingPages` raises `_pagesInUse` so eviction waits until the
 * outermost caller is done, which lets callers hold several pages at once. Annotation edits end in
 * `FinishEditing`, which reloads the page. Page-structure edits end in `PagesChanged`, which
 * closes every page and re-reads all sizes. Text edits are staged on a reopened copy, written back
 * through `ContentUpdate`, then reopened again and checked before the bytes are returned.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Redaction;
using ObreVia.Engine.Text;

namespace ObreVia.Engine;

/// <summary>The PDFium-backed document wrapper: open, render, annotate, edit pages, search, and save.</summary>
public sealed partial class PdfDocument : IDisposable
{
	// Editing
	public const string MarkupKey = "ObreVia";

	// Pages
	private readonly Dictionary<int, LoadedPage> _loaded = new();
	/// <summary>
	/// Page indexes in use order, oldest first and most recent last; it holds the same indexes as
	/// `_loaded`, and `CloseLeastRecentPages` trims it from the front.
	/// </summary>
	private readonly List<int> _recent = [];
	/// <summary>
	/// Display sizes per page, rotation included, filled by `ReadSizes` and patched by
	/// `ReloadPage`; it stays empty for a blank document until something calls `PagesChanged`.
	/// </summary>
	private PdfSize[] _sizes = [];
	/// <summary>
	/// Native copy of the loaded file, which PDFium reads in place; it is freed only after the
	/// document handle is closed, and it is null for a blank document.
	/// </summary>
	private unsafe byte* _bytes;
	/// <summary>
	/// Length of the copied file; the native block itself is at least one byte long so that empty
	/// input still gets a real pointer.
	/// </summary>
	private readonly int _byteCount;
	/// <summary>
	/// Number of pages kept open once no caller is holding pages; the page with form focus can push
	/// the count above this.
	/// </summary>
	private const int PageCacheSize = 24;
	/// <summary>
	/// Nesting depth of `KeepingPages` and of internal close loops; eviction runs only when it is
	/// zero, so a page handed out inside a body stays valid until the outermost body returns.
	/// </summary>
	private int _pagesInUse;

	// Creation

	/// <summary>Adds an annotation to the page.</summary>
	public bool Add(Markup markup, int index, StampContent content = null)
	{
		// Chooses the builder by markup kind; every kind not listed falls through to a stamp,
		// which needs `content`, so a stamp without content is refused.
		var added = Pdfium.Pdfium.Run(() =>
		{
			// `Page` may load the page and evict others, but no other page is used in this body,
			// so no `KeepingPages` is needed here.
			var page = Page(index);
			if (page == null)
				return false;
			return markup.Type switch
			{
				Markup.Kind.Highlight or Markup.Kind.Underline or Markup.Kind.Strikeout => AddTextMarkup(markup, page),
				Markup.Kind.Ink or Markup.Kind.Line or Markup.Kind.Arrow => AddInk(markup, page),
				Markup.Kind.Rectangle or Markup.Kind.Oval => AddShape(markup, page),
				Markup.Kind.Note => AddNote(markup, page),
				_ => content != null && AddStamp(markup, content, page),
			};
		});
		// The page is reloaded only after a successful add, so a refused markup leaves the cache
		// untouched.
		if (added)
			FinishEditing(index);
		return added;
	}

	/// <summary>The editable annotations on a page, in page coordinates with top-left origins.</summary>
	public unsafe List<PageAnnotation> Annotations(int index) => WithPage(index, page =>
	{
		var result = new List<PageAnnotation>();
		// A negative count from PDFium is treated as zero, so the loop is skipped.
		var count = Math.Max(Native.FPDFPage_GetAnnotCount(page.Handle), 0);
		for (var i = 0; i < count; i++)
		{
			// `i` is stored in each result and is what `RemoveAnnotation`, `MoveAnnotation` and
			// `RecolorAnnotation` expect, so the indexes go stale as soon as an annotation is
			// removed.
			var annot = Native.FPDFPage_GetAnnot(page.Handle, i);
			if (annot == 0)
				continue;
			// The `finally` closes the annotation handle on every `continue` as well as after a
			// normal add.
			try
			{
				var subtype = Native.FPDFAnnot_GetSubtype(annot);
				// Links, widgets, and popups belong elsewhere
				if (subtype is 2 or 16 or 20 or 27)
					continue;
				// Hidden annotations never show
				var pdfFlags = Native.FPDFAnnot_GetFlags(annot);
				if ((pdfFlags & 3) != 0)
					continue;
				FS_RECTF rect;
				// An annotation whose rectangle cannot be read is left out rather than reported
				// with an empty box.
				if (Native.FPDFAnnot_GetRect(annot, &rect) == 0)
					continue;
				// Only annotations this engine wrote carry the markup JSON; for the rest,
				// `Markup.FromJson` is given whatever the key reads back, and contents are read
				// separately from the standard key.
				var json = AnnotString(annot, MarkupKey);
				var contents = AnnotString(annot, "Contents");
				// Read-only and locked flags mark it as fixed
				result.Add(new PageAnnotation(i, subtype, PdfRect.FromEdges(rect.Left, rect.Bottom, rect.Right, rect.Top), Markup.FromJson(json), contents, (pdfFlags & (64 | 128)) != 0));
			}
			finally
			{
				Native.FPDFPage_CloseAnnot(annot);
			}
		}
		// If the page cannot be loaded, `WithPage` returns null and the `?? []` after the lambda
		// turns that into an empty list.
		return result;
	}) ?? [];

	/// <summary>Removes an annotation from a page.</summary>
	public void RemoveAnnotation(int index, int annotation)
	{
		// `WithPage` yields false for a missing page, and PDFium's result decides whether the page
		// is reloaded.
		if (WithPage(index, page => Native.FPDFPage_RemoveAnnot(page.Handle, annotation) != 0))
			FinishEditing(index);
	}

	/// <summary>Moves an annotation to a new position on its page.</summary>
	public unsafe void MoveAnnotation(int index, int annotation, PdfRect rect)
	{
		// The old rectangle is read before the new one is set, because both the ink points and the
		// stored markup are mapped from old to new.
		var moved = WithPage(index, page =>
		{
			var annot = Native.FPDFPage_GetAnnot(page.Handle, annotation);
			if (annot == 0)
				return false;
			try
			{
				FS_RECTF old;
				if (Native.FPDFAnnot_GetRect(annot, &old) == 0)
					return false;
				var oldRect = PdfRect.FromEdges(old.Left, old.Bottom, old.Right, old.Top);
				var subtype = Native.FPDFAnnot_GetSubtype(annot);
				// Ink strokes are stored as absolute page points, so moving the box alone would
				// leave them where they were; `MapInkList` rescales them into the new box.
				if (subtype == (int)Native.FPDF_ANNOT_INK)
					MapInkList(annot, oldRect, rect);
				var box = ToRectF(rect);
				Native.FPDFAnnot_SetRect(annot, &box);
				// Squares and circles drop their drawn appearance so it follows the new size
				if (subtype is 5 or 6)
					Native.FPDFAnnot_SetAP(annot, 0, null);
				// The stored markup keeps its own page rectangles, so it is mapped in the same way
				// to keep `Annotations` and later moves consistent.
				var markup = Markup.FromJson(AnnotString(annot, MarkupKey));
				if (markup != null)
				{
					var mapped = markup.Mapped(oldRect, rect);
					Native.FPDFAnnot_SetStringValue(annot, MarkupKey, mapped.Json);
					// A redaction appearance is drawn from the markup's rectangles in page
					// coordinates, so it has to be redrawn after they move.
					if (mapped.Type == Markup.Kind.Redact)
						SetRedactionLook(annot, mapped);
				}
				// Returning true makes the caller reload the page, so the rendered view picks up
				// the new rectangle and appearance.
				return true;
			}
			finally
			{
				Native.FPDFPage_CloseAnnot(annot);
			}
		});
		if (moved)
			FinishEditing(index);
	}

	/// <summary>Changes an annotation's items to one color, keeping its type and geometry.</summary>
	public bool RecolorAnnotation(int index, int annotation, Rgba color)
	{
		// Recoloring only accepts a single colour, so any fill set by `AddShape` is left as it is.
		var changed = WithPage(index, page =>
		{
			var annot = Native.FPDFPage_GetAnnot(page.Handle, annotation);
			if (annot == 0)
				return false;
			try
			{
				// The subtype check and the redaction check both run before anything changes, so a
				// refused annotation keeps its appearance.
				var subtype = Native.FPDFAnnot_GetSubtype(annot);
				// Squares, circles, and text markups only
				if (subtype is not (5 or 6 or 9 or 10 or 11 or 12))
					return false;
				var markup = Markup.FromJson(AnnotString(annot, MarkupKey));
				// Redaction marks keep their standard look: the colors say what each mark means
				if (markup?.Type == Markup.Kind.Redact)
					return false;
				// A prebuilt drawing keeps its own colors, so the drawn copy goes
				Native.FPDFAnnot_SetAP(annot, 0, null);
				// The new colour is written to the annotation's main colour entry; PDFium then
				// draws from the colour because the appearance was removed just before.
				SetColor(annot, color);
				// The stored JSON is rewritten with a copy of the markup carrying the new colour,
				// so reading it back through `Annotations` reports the same colour that is drawn.
				if (markup != null)
					Native.FPDFAnnot_SetStringValue(annot, MarkupKey, (markup with { Color = color }).Json);
				return true;
			}
			finally
			{
				Native.FPDFPage_CloseAnnot(annot);
			}
		});
		if (changed)
			FinishEditing(index);
		return changed;
	}

	/// <summary>Re-reads the patched page so its annotations match the file behind them.</summary>
	private void FinishEditing(int index) => Pdfium.Pdfium.Run(() =>
	{
		// Draws a 2×2-point corner of the page at scale 1 into a throwaway 2×2-pixel buffer before
		// the reload; only the drawing pass matters, the pixels are dropped.
		Render(index, new PdfRect(0, 0, 2, 2), 1);
		// Closing and dropping the cached page makes the next `Page` call load it fresh, with its
		// size re-read.
		ReloadPage(index);
	});

	/// <summary>
	/// Reads a UTF-16 string value through the shared `ReadWideBytes` helper, which supplies the
	/// buffer and length that PDFium fills.
	/// </summary>
	private static unsafe string AnnotString(nint annot, string key) =>
		Pdfium.Pdfium.ReadWideBytes((buffer, length) => Native.FPDFAnnot_GetStringValue(annot, key, (ushort*)buffer, length));

	/// <summary>
	/// Maps a rectangle whose y axis runs up: MinY becomes Bottom and MaxY becomes Top, so MinX 10,
	/// MinY 20, MaxX 110, MaxY 70 gives Left 10, Bottom 20, Right 110, Top 70.
	/// </summary>
	private static FS_RECTF ToRectF(PdfRect rect) => new()
	{
		Left = (float)rect.MinX,
		Top = (float)rect.MaxY,
		Right = (float)rect.MaxX,
		Bottom = (float)rect.MinY,
	};

	/// <summary>
	/// Shared setup for each new annotation: its rectangle, flags, a fresh upper-case GUID as its
	/// name, the current local time as its modified date, and the markup JSON that the readers and
	/// movers rely on.
	/// </summary>
	private static unsafe void Configure(nint annot, Markup markup, PdfRect rect)
	{
		var box = ToRectF(rect);
		Native.FPDFAnnot_SetRect(annot, &box);
		// "Print" flag, so the mark survives printing
		Native.FPDFAnnot_SetFlags(annot, 1 << 2);
		// A new GUID per call means two annotations made from the same markup still get different
		// names.
		Native.FPDFAnnot_SetStringValue(annot, "NM", Guid.NewGuid().ToString().ToUpperInvariant());
		Native.FPDFAnnot_SetStringValue(annot, "M", PdfDate(DateTimeOffset.Now));
		Native.FPDFAnnot_SetStringValue(annot, MarkupKey, markup.Json);
	}

	/// <summary>
	/// With no `type`, this sets the main (stroke) colour; `AddShape` passes 1 to set the interior
	/// fill instead.
	/// </summary>
	private static void SetColor(nint annot, Rgba color, int type = (int)Native.FPDFANNOT_COLORTYPE_Color)
	{
		// The alpha byte is passed along as well, so a translucent highlight stays translucent.
		var (red, green, blue, alpha) = color.Bytes;
		Native.FPDFAnnot_SetColor(annot, type, red, green, blue, alpha);
	}

	/// <summary>
	/// Creates a highlight, underline or strikeout, with one quad per markup rectangle and the
	/// union of all of them as its rectangle.
	/// </summary>
	private static unsafe bool AddTextMarkup(Markup markup, LoadedPage page)
	{
		var kind = markup.Type switch
		{
			Markup.Kind.Underline => 10, // underline
			Markup.Kind.Strikeout => 12, // strikeout
			_ => 9, // highlight
		};
		// An empty rectangle list is refused before the annotation is created, so no empty
		// annotation is left on the page.
		if (markup.Rects.Count == 0)
			return false;
		var annot = Native.FPDFPage_CreateAnnot(page.Handle, kind);
		if (annot == 0)
			return false;
		try
		{
			Configure(annot, markup, markup.Bounds);
			SetColor(annot, markup.Color);
			foreach (var rect in markup.Rects)
			{
				// The quad order is top-left, top-right, bottom-left, bottom-right; a rectangle
				// from x 10 to 110 and y 20 to 32 gives (10,32), (110,32), (10,20), (110,20).
				var quad = new FS_QUADPOINTSF
				{
					X1 = (float)rect.MinX, Y1 = (float)rect.MaxY, X2 = (float)rect.MaxX, Y2 = (float)rect.MaxY,
					X3 = (float)rect.MinX, Y3 = (float)rect.MinY, X4 = (float)rect.MaxX, Y4 = (float)rect.MinY,
				};
				Native.FPDFAnnot_AppendAttachmentPoints(annot, &quad);
			}
			return true;
		}
		finally
		{
			Native.FPDFPage_CloseAnnot(annot);
		}
	}

	/// <summary>
	/// Creates an ink annotation for freehand, line and arrow markups: the ink list holds the raw
	/// strokes and extra path objects carry the drawn shapes that `InkDrawing` derives.
	/// </summary>
	private static unsafe bool AddInk(Markup markup, LoadedPage page)
	{
		// A markup with no strokes is refused before anything is created.
		if (markup.Strokes.Count == 0)
			return false;
		var annot = Native.FPDFPage_CreateAnnot(page.Handle, (int)Native.FPDF_ANNOT_INK);
		if (annot == 0)
			return false;
		try
		{
			Configure(annot, markup, markup.Bounds);
			SetColor(annot, markup.Color);
			// The border width carries the markup's line width, so viewers that redraw from the
			// ink list use the same thickness.
			Native.FPDFAnnot_SetBorder(annot, 0, 0, (float)markup.LineWidth);
			var drawing = new InkDrawing(markup);
			foreach (var stroke in drawing.InkList)
			{
				// Each stroke is copied into a float point array and pinned only for the duration
				// of the native call.
				var points = stroke.Select(p => new FS_POINTF((float)p.X, (float)p.Y)).ToArray();
				fixed (FS_POINTF* pointer = points)
					Native.FPDFAnnot_AddInkStroke(annot, pointer, (nuint)points.Length);
			}
			foreach (var path in drawing.Paths)
			{
				// `MakePathObject` returns 0 for a path that cannot be built, and that path is
				// skipped without failing the annotation.
				var obj = MakePathObject(path, markup.Color, markup.LineWidth);
				if (obj != 0)
					Native.FPDFAnnot_AppendObject(annot, obj);
			}
			return true;
		}
		finally
		{
			Native.FPDFPage_CloseAnnot(annot);
		}
	}

	/// <summary>
	/// Creates a square or circle annotation from the first rectangle only; any later rectangles
	/// are ignored.
	/// </summary>
	private static bool AddShape(Markup markup, LoadedPage page)
	{
		if (markup.Rects.Count == 0)
			return false;
		// Oval maps to a circle; every other kind routed here (Rectangle) maps to a square.
		var subtype = markup.Type == Markup.Kind.Oval
			? (int)Native.FPDF_ANNOT_CIRCLE
			: (int)Native.FPDF_ANNOT_SQUARE;
		var annot = Native.FPDFPage_CreateAnnot(page.Handle, subtype);
		if (annot == 0)
			return false;
		try
		{
			Configure(annot, markup, markup.Rects[0]);
			SetColor(annot, markup.Color);
			// A fill is set only when the markup has one; otherwise the shape is drawn as an
			// outline.
			if (markup.Fill is Rgba fill)
				SetColor(annot, fill, 1);
			Native.FPDFAnnot_SetBorder(annot, 0, 0, (float)markup.LineWidth);
			return true;
		}
		finally
		{
			Native.FPDFPage_CloseAnnot(annot);
		}
	}

	/// <summary>
	/// Creates a note annotation at the first rectangle, with the markup text as its visible
	/// contents.
	/// </summary>
	private static bool AddNote(Markup markup, LoadedPage page)
	{
		if (markup.Rects.Count == 0)
			return false;
		var annot = Native.FPDFPage_CreateAnnot(page.Handle, (int)Native.FPDF_ANNOT_TEXT);
		if (annot == 0)
			return false;
		try
		{
			Configure(annot, markup, markup.Rects[0]);
			SetColor(annot, markup.Color);
			Native.FPDFAnnot_SetStringValue(annot, "Contents", markup.Text);
			return true;
		}
		finally
		{
			Native.FPDFPage_CloseAnnot(annot);
		}
	}

	/// <summary>
	/// Creates a stamp annotation whose appearance is built from objects: text lines in the
	/// supplied font or in Helvetica, vector art, and an optional picture, all placed through the
	/// page geometry.
	/// </summary>
	private unsafe bool AddStamp(Markup markup, StampContent content, LoadedPage page)
	{
		if (markup.Rects.Count == 0)
			return false;
		var annot = Native.FPDFPage_CreateAnnot(page.Handle, (int)Native.FPDF_ANNOT_STAMP);
		if (annot == 0)
			return false;
		// Declared outside the `try` so that the `finally` can close the loaded font, even when a
		// later step throws.
		nint font = 0;
		try
		{
			Configure(annot, markup, markup.Rects[0]);
			// Empty text leaves Contents unset rather than setting it to an empty string.
			if (markup.Text.Length > 0)
				Native.FPDFAnnot_SetStringValue(annot, "Contents", markup.Text);
			var geometry = page.Geometry;
			var (red, green, blue, alpha) = markup.Color.Bytes;

			// The font bytes are loaded into the document as TrueType; if loading fails, `font`
			// stays 0 and every line falls back to Helvetica.
			if (content.Font is { } bytes)
			{
				fixed (byte* fontBytes = bytes)
					font = Native.FPDFText_LoadFont(Handle, fontBytes, (uint)bytes.Length, Native.FPDF_FONT_TRUETYPE, 1);
			}
			foreach (var line in content.Lines)
			{
				// Empty lines are skipped; a line whose text object cannot be made is skipped as
				// well, without failing the stamp.
				if (line.Text.Length == 0)
					continue;
				var textObj = font != 0
					? Native.FPDFPageObj_CreateTextObj(Handle, font, (float)markup.FontSize)
					: Native.FPDFPageObj_NewTextObj(Handle, "Helvetica", (float)markup.FontSize);
				if (textObj == 0)
					continue;
				Native.FPDFText_SetText(textObj, line.Text);
				Native.FPDFPageObj_SetFillColor(textObj, red, green, blue, alpha);
				// The line baseline is given in display coordinates, where y runs down, so the
				// origin and the images of one unit right and one unit up are mapped to page space
				// to build the text matrix.
				var origin = geometry.ToPage(line.Baseline);
				var a = geometry.ToPage(line.Baseline.Offset(1, 0));
				var b = geometry.ToPage(line.Baseline.Offset(0, -1));
				// The matrix columns are the mapped unit vectors, with the origin as the
				// translation; when `ToPage` only flips y, this gives (1, 0, 0, 1, origin.X,
				// origin.Y).
				Native.FPDFPageObj_Transform(textObj, a.X - origin.X, a.Y - origin.Y, b.X - origin.X, b.Y - origin.Y, origin.X, origin.Y);
				Native.FPDFAnnot_AppendObject(annot, textObj);
			}
			foreach (var path in content.Art)
			{
				// The art paths are mapped point by point into page space, and each path's own
				// line width is passed as the fallback width.
				var obj = MakePathObject(path.Mapped(geometry.ToPage), markup.Color, path.LineWidth);
				if (obj != 0)
					Native.FPDFAnnot_AppendObject(annot, obj);
			}
			if (content.Image is { } image)
			{
				var imageObj = Native.FPDFPageObj_NewImageObj(Handle);
				if (imageObj != 0)
				{
					bool set;
					fixed (byte* pixels = image.Data)
					{
						// The bitmap wraps the pinned pixel array without copying it, so it has to
						// be used and destroyed inside the `fixed` block.
						var bitmap = Native.FPDFBitmap_CreateEx(image.Width, image.Height, Native.FPDFBitmap_BGRA, pixels, image.Stride);
						// Passing no pages and a count of 0 sets the bitmap on the object alone;
						// it is not tied to any page.
						set = bitmap != 0 && Native.FPDFImageObj_SetBitmap(null, 0, imageObj, bitmap) != 0;
						if (bitmap != 0)
							Native.FPDFBitmap_Destroy(bitmap);
					}
					if (set)
					{
						var rect = content.ImageRect;
						// In display coordinates the bottom-left corner is (MinX, MaxY) because y
						// runs down; the matrix sends the image's unit square onto the mapped
						// rectangle, using the bottom edge, the left edge and the corner.
						var bl = geometry.ToPage(new PdfPoint(rect.MinX, rect.MaxY));
						var br = geometry.ToPage(new PdfPoint(rect.MaxX, rect.MaxY));
						var tl = geometry.ToPage(new PdfPoint(rect.MinX, rect.MinY));
						Native.FPDFImageObj_SetMatrix(imageObj, br.X - bl.X, br.Y - bl.Y, tl.X - bl.X, tl.Y - bl.Y, bl.X, bl.Y);
						Native.FPDFAnnot_AppendObject(annot, imageObj);
					}
					else
					{
						// An image object that never received its bitmap is destroyed here,
						// because nothing else owns it.
						Native.FPDFPageObj_Destroy(imageObj);
					}
				}
			}
			// Success covers only the annotation itself; lines, art or an image that failed on the
			// way are left out without reporting an error.
			return true;
		}
		finally
		{
			if (font != 0)
				Native.FPDFFont_Close(font);
			Native.FPDFPage_CloseAnnot(annot);
		}
	}

	/// <summary>
	/// Builds a page path object from a vector path that must start with a Move; it returns 0 when
	/// the path is empty or starts otherwise, and the caller owns the object it returns.
	/// </summary>
	internal static unsafe nint MakePathObject(VectorPath path, Rgba color, double lineWidth)
	{
		if (path.Elements.Count == 0 || path.Elements[0].Type != PathElement.Kind.Move)
			return 0;
		var first = path.Elements[0].P1;
		var obj = Native.FPDFPageObj_CreateNewPath((float)first.X, (float)first.Y);
		if (obj == 0)
			return 0;
		// The first Move was used to create the path, so only the remaining elements are replayed;
		// element kinds not matched here are skipped.
		foreach (var element in path.Elements.Skip(1))
		{
			switch (element.Type)
			{
				case PathElement.Kind.Move:
					Native.FPDFPath_MoveTo(obj, (float)element.P1.X, (float)element.P1.Y);
					break;
				case PathElement.Kind.Line:
					Native.FPDFPath_LineTo(obj, (float)element.P1.X, (float)element.P1.Y);
					break;
				case PathElement.Kind.Curve:
					Native.FPDFPath_BezierTo(obj, (float)element.P1.X, (float)element.P1.Y, (float)element.P2.X, (float)element.P2.Y, (float)element.P3.X, (float)element.P3.Y);
					break;
				case PathElement.Kind.Close:
					Native.FPDFPath_Close(obj);
					break;
			}
		}
		var (red, green, blue, alpha) = color.Bytes;
		// Filled paths get only a fill in the given colour; open paths get only a stroke, with
		// round joins and caps.
		if (path.Filled)
		{
			Native.FPDFPageObj_SetFillColor(obj, red, green, blue, alpha);
			Native.FPDFPath_SetDrawMode(obj, 2, 0);
		}
		else
		{
			Native.FPDFPageObj_SetStrokeColor(obj, red, green, blue, alpha);
			// A path's own positive width wins over the fallback, so a width of 0 or less means
			// "use the caller's width".
			Native.FPDFPageObj_SetStrokeWidth(obj, (float)(path.LineWidth > 0 ? path.LineWidth : lineWidth));
			Native.FPDFPageObj_SetLineJoin(obj, 1); // round
			Native.FPDFPageObj_SetLineCap(obj, 1); // round
			Native.FPDFPath_SetDrawMode(obj, 0, 1);
		}
		return obj;
	}

	/// <summary>
	/// Rescales every ink stroke linearly from the old box into the new one; with an old box from 0
	/// to 100 in x and a new one from 50 to 250, the point x 25 becomes 50 + 25 × 200 / 100 = 100.
	/// </summary>
	private static void MapInkList(nint annot, PdfRect old, PdfRect new_)
	{
		// A box of zero or negative width or height would divide by zero in the mapping, so the
		// strokes are left alone.
		if (old.Width <= 0 || old.Height <= 0)
			return;
		var count = Native.FPDFAnnot_GetInkListCount(annot);
		if (count == 0)
			return;
		var strokes = new List<FS_POINTF[]>();
		for (uint s = 0; s < count; s++)
		{
			uint pointCount;
			unsafe
			{
				// The first call, with no buffer, only asks for the point count; the second call
				// fills the array sized to that count.
				pointCount = Native.FPDFAnnot_GetInkListPath(annot, s, null, 0);
			}
			var points = new FS_POINTF[pointCount];
			unsafe
			{
				fixed (FS_POINTF* pointer = points)
					Native.FPDFAnnot_GetInkListPath(annot, s, pointer, pointCount);
			}
			// The rescaled points are held in memory until every stroke has been read, because the
			// old ink list is removed before any of them is written back.
			strokes.Add(points.Select(p => new FS_POINTF((float)(new_.MinX + (p.X - old.MinX) * new_.Width / old.Width), (float)(new_.MinY + (p.Y - old.MinY) * new_.Height / old.Height))).ToArray());
		}
		Native.FPDFAnnot_RemoveInkList(annot);
		foreach (var stroke in strokes)
		{
			unsafe
			{
				fixed (FS_POINTF* pointer = stroke)
					Native.FPDFAnnot_AddInkStroke(annot, pointer, (nuint)stroke.Length);
			}
		}
	}

	/// <summary>Formats a date as a PDF date string.</summary>
	public static string PdfDate(DateTimeOffset date)
	{
		// Produces "D:" plus local date and time to the second, then the UTC offset written as
		// sign, hours, apostrophe, minutes and apostrophe.
		var offset = date.Offset;
		// The sign comes from the whole offset and the parts are taken as absolute values, so an
		// offset of −05:30 gives "-05'30'" and a zero offset gives "+00'00'".
		var sign = offset >= TimeSpan.Zero ? "+" : "-";
		return $"D:{date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}{sign}{Math.Abs(offset.Hours):00}'{Math.Abs(offset.Minutes):00}'";
	}

	/// <summary>The native document handle; 0 once closed.</summary>
	public nint Handle { get; private set; }

	/// <summary>The interactive form across the document, when it has one.</summary>
	public FormFill Form { get; private set; }

	/// <summary>Opens a PDF loaded from memory.</summary>
	/// <param name="data">The PDF bytes, copied for the document's lifetime.</param>
	/// <param name="password">The password, for an encrypted file.</param>
	public unsafe PdfDocument(ReadOnlySpan<byte> data, string password = null)
	{
		// The bytes go into 16-byte-aligned native memory that is never moved, which PDFium can
		// read for as long as the handle is open.
		_byteCount = data.Length;
		_bytes = (byte*)NativeMemory.AlignedAlloc((nuint)Math.Max(data.Length, 1), 16);
		data.CopyTo(new Span<byte>(_bytes, data.Length));
		// The pointer, length and password are copied into locals before the lambda that uses
		// them, so the load reads those locals.
		var bytes = _bytes;
		var count = data.Length;
		var passwordText = password;
		var (handle, error) = Pdfium.Pdfium.Run(() =>
		{
			nint document;
			if (passwordText == null)
			{
				document = Native.FPDF_LoadMemDocument64(bytes, (nuint)count, null);
			}
			else
			{
				// A password is passed as UTF-8 with an added terminating zero byte, pinned only
				// for the duration of the load call.
				byte[] text = [.. Encoding.UTF8.GetBytes(passwordText), 0];
				fixed (byte* pointer = text)
					document = Native.FPDF_LoadMemDocument64(bytes, (nuint)count, pointer);
			}
			// The load error is read inside the same run as the failed load, before any other
			// native call can replace it.
			return (document, document == 0 ? PdfException.LastLoadError() : null);
		});
		// On failure the native copy is freed and finalization is suppressed, because the object
		// never got a handle for `Release` to close, and then the load error is thrown.
		if (handle == 0)
		{
			NativeMemory.AlignedFree(_bytes);
			_bytes = null;
			GC.SuppressFinalize(this);
			throw error!;
		}
		Handle = handle;
		// Page sizes are read once at open; later edits refresh them through `PagesChanged` or
		// `ReloadPage`.
		Pdfium.Pdfium.Run(ReadSizes);
	}

	/// <summary>Makes a blank document, ready for pages.</summary>
	public unsafe PdfDocument()
	{
		// A blank document has no source bytes, so `SourceData` returns null and `_sizes` stays
		// empty until a page operation calls `PagesChanged`.
		Handle = Pdfium.Pdfium.Run(Native.FPDF_CreateNewDocument);
		_bytes = null;
		_byteCount = 0;
	}

	/// <summary>
	/// The finalizer takes the same path as `Dispose`, so a document that is never disposed still
	/// releases its handle and its native copy.
	/// </summary>
	~PdfDocument() => Release();

	public void Dispose()
	{
		Release();
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// `Release` does nothing once `Handle` is 0, so `Dispose`, the finalizer and repeated calls
	/// can all run it.
	/// </summary>
	private unsafe void Release() => Pdfium.Pdfium.Run(() =>
	{
		if (Handle == 0)
			return;
		// Pages keyed to the document are released before it goes
		CloseAllPages();
		// The form is exited after the pages are closed and before the document handle goes.
		Form?.Exit();
		Form = null;
		Native.FPDF_CloseDocument(Handle);
		Handle = 0;
		// The source copy is freed only after the document is closed, because PDFium reads from it
		// until then.
		if (_bytes != null)
		{
			NativeMemory.AlignedFree(_bytes);
			_bytes = null;
		}
	});

	public bool IsClosed => Handle == 0;

	/// <summary>The bytes the document was loaded from, for undoable copies of the whole file.</summary>
	public unsafe byte[] SourceData => Pdfium.Pdfium.Run(() =>
		_bytes != null && _byteCount > 0 ? new ReadOnlySpan<byte>(_bytes, _byteCount).ToArray() : null);

	/// <summary>Same bytes without the copy or the Pdfium hop, for read-only work on the caller's thread.</summary>
	internal unsafe ReadOnlySpan<byte> SourceBytes => _bytes != null ? new ReadOnlySpan<byte>(_bytes, _byteCount) : default;

	/// <summary>The number of pages.</summary>
	public int PageCount => Pdfium.Pdfium.Run(() => Handle == 0 ? 0 : Native.FPDF_GetPageCount(Handle));

	/// <summary>A page's size as PDFium sees it, rotation included.</summary>
	public PdfSize DisplaySize(int index) => Pdfium.Pdfium.Run(() => index >= 0 && index < _sizes.Length ? _sizes[index] : PdfSize.Zero);

	/// <summary>
	/// Returns a copy, so callers cannot change the cached sizes.
	/// </summary>
	public PdfSize[] DisplaySizes => Pdfium.Pdfium.Run(() => (PdfSize[])_sizes.Clone());

	/// <summary>Coordinate mapping for a page.</summary>
	public PageGeometry? Geometry(int index) => Pdfium.Pdfium.Run(() => Page(index)?.Geometry);

	/// <summary>Runs <paramref name="body"/> with a page that stays alive for the call, whatever
	/// happens on other pages meanwhile.</summary>
	public T WithPage<T>(int index, Func<LoadedPage, T> body) =>
		Pdfium.Pdfium.Run(() => KeepingPages(() =>
		{
			// A missing page gives `default(T)`: null, false or 0, which callers often replace
			// with `??`.
			var page = Page(index);
			return page == null ? default : body(page);
		}));

	/// <summary>
	/// This overload returns a dummy 0 only so it can share the generic `KeepingPages`.
	/// </summary>
	public void WithPage(int index, Action<LoadedPage> body) =>
		Pdfium.Pdfium.Run(() => KeepingPages(() =>
		{
			var page = Page(index);
			if (page != null)
				body(page);
			return 0;
		}));

	// Pages still in use open at unbounded count, so the cache evicts only when nobody holds one

	/// <summary>Runs a body with closing deferred, so pages can be shared across a running search and one render.</summary>
	internal T KeepingPages<T>(Func<T> body)
	{
		// The counter nests, so only the outermost `KeepingPages` runs eviction when it finishes,
		// and the body may load any number of pages without one closing under it.
		_pagesInUse++;
		try
		{
			return body();
		}
		finally
		{
			// The counter is lowered in `finally`, so an exception in the body still allows
			// eviction afterwards.
			_pagesInUse--;
			if (_pagesInUse == 0)
				CloseLeastRecentPages();
		}
	}

	/// <summary>A loaded page, cached across calls.</summary>
	public LoadedPage Page(int index)
	{
		// A closed document yields null for every index.
		if (Handle == 0)
			return null;
		if (_loaded.TryGetValue(index, out var page))
		{
			// A hit moves the index to the most-recent end of `_recent`; when it is already last,
			// the remove and add are skipped.
			if (_recent.Count == 0 || _recent[^1] != index)
			{
				_recent.Remove(index);
				_recent.Add(index);
			}
			return page;
		}
		// The range check runs only on a cache miss, because cached indexes were in range when
		// they were loaded.
		if (index < 0 || index >= Native.FPDF_GetPageCount(Handle))
			return null;
		var handle = Native.FPDF_LoadPage(Handle, index);
		if (handle == 0)
			return null;
		var loaded = new LoadedPage(handle, index);
		// When a form is active, each newly loaded page is announced to it so that its fields can
		// be drawn and used.
		if (Form is { } form)
			Native.FORM_OnAfterLoadPage(handle, form.Handle);
		_loaded[index] = loaded;
		_recent.Add(index);
		// The new page is at the most-recent end of `_recent`, so it is the last one eviction
		// would reach; inside `KeepingPages` eviction is left to the outermost caller.
		if (_pagesInUse == 0)
			CloseLeastRecentPages();
		return loaded;
	}

	/// <summary>Closes the least recently used pages beyond the cache size, sparing the page with form focus.</summary>
	private void CloseLeastRecentPages()
	{
		// Walks `_recent` from its oldest end, closing pages until 24 remain; the focused page is
		// stepped over rather than removed, so with 26 entries and the oldest page focused, the
		// entries at position 1 are removed twice, leaving 24 with the focused page still first.
		if (_recent.Count <= PageCacheSize)
			return;
		var focusedPage = Form?.FocusedPage;
		// The counter is raised so that a `Page` call from form callbacks during `Close` does not
		// start a second eviction pass inside this one.
		_pagesInUse++;
		try
		{
			var i = 0;
			// The bound on `i` stops the loop when only the focused page is left to skip.
			while (_recent.Count > PageCacheSize && i < _recent.Count)
			{
				var pageIndex = _recent[i];
				if (pageIndex == focusedPage)
				{
					i++;
					continue;
				}
				_recent.RemoveAt(i);
				if (_loaded.Remove(pageIndex, out var evicted))
					Close(evicted);
			}
		}
		finally
		{
			_pagesInUse--;
		}
	}

	/// <summary>
	/// A reverse lookup from a native page handle to its cached index, by scanning the cache; a
	/// handle not in the cache gives the default pair, whose null value becomes a null result.
	/// </summary>
	public int? LoadedPageIndex(nint handle) => Pdfium.Pdfium.Run(() =>
	{
		var pair = _loaded.FirstOrDefault(pair => pair.Value.Handle == handle);
		return pair.Value == null ? null : (int?)pair.Key;
	});

	/// <summary>Marks edits made outside the engine, so the next call sees the new layout.</summary>
	public void PagesChanged() => Pdfium.Pdfium.Run(() =>
	{
		// Every cached page is closed because indexes may have shifted, and all sizes are re-read
		// for the new page count.
		CloseAllPages();
		ReadSizes();
	});

	/// <summary>Reloads a page and refreshes its size after its content changed.</summary>
	public unsafe void ReloadPage(int index) => Pdfium.Pdfium.Run(() =>
	{
		// The index is dropped from both cache structures, so the next `Page` call loads the page
		// fresh.
		_recent.Remove(index);
		if (_loaded.Remove(index, out var page))
			Close(page);
		// Only a size already listed is refreshed; an index beyond the list, as happens on a blank
		// document before `PagesChanged`, is left out.
		if (index >= 0 && index < _sizes.Length)
		{
			FS_SIZEF size;
			if (Native.FPDF_GetPageSizeByIndexF(Handle, index, &size) != 0)
				_sizes[index] = new PdfSize(size.Width, size.Height);
		}
	});

	private unsafe void ReadSizes()
	{
		// A closed document reads as having no pages.
		var count = Handle == 0 ? 0 : Native.FPDF_GetPageCount(Handle);
		var sizes = new PdfSize[count];
		for (var i = 0; i < count; i++)
		{
			FS_SIZEF size;
			// A page whose size cannot be read is listed as Letter size, so that `_sizes` keeps
			// one entry per page.
			sizes[i] = Native.FPDF_GetPageSizeByIndexF(Handle, i, &size) != 0
				? new PdfSize(size.Width, size.Height)
				: PdfSize.Letter;
		}
		_sizes = sizes;
	}

	/// <summary>
	/// The page's text handle is released first, then the form is told the page is closing, then
	/// the page itself is closed.
	/// </summary>
	private void Close(LoadedPage page)
	{
		page.DiscardText();
		// The form notification runs inside `KeepingPages`, so pages loaded by callbacks during it
		// cannot trigger eviction until it returns.
		if (Form is { } form)
			KeepingPages(() =>
			{
				Native.FORM_OnBeforeClosePage(page.Handle, form.Handle);
				return 0;
			});
		Native.FPDF_ClosePage(page.Handle);
	}

	private void CloseAllPages()
	{
		_pagesInUse++;
		try
		{
			// Form focus is dropped first, because the page being edited in a field may be among
			// those about to close.
			if (Form is { } form)
				Native.FORM_ForceToKillFocus(form.Handle);
			// The cache is emptied before any page closes, so a `Page` call made during a close
			// finds nothing stale and loads the page afresh.
			var pages = _loaded.Values.ToList();
			_loaded.Clear();
			_recent.Clear();
			foreach (var page in pages)
				Close(page);
		}
		finally
		{
			_pagesInUse--;
		}
	}

	public void StartForms(IFormFillDelegate formDelegate) => Pdfium.Pdfium.Run(() =>
	{
		// Does nothing when a form is already running, the document is closed, or it has no form.
		if (Form != null || Handle == 0 || Native.FPDF_GetFormType(Handle) == Native.FORMTYPE_NONE)
			return;
		// Open pages are closed so that each is reloaded under the new form and gets its
		// `FORM_OnAfterLoadPage` call.
		CloseAllPages();
		Form = new FormFill(this, formDelegate);
	});

	/// <summary>Renders a rectangular region of a page into a pixel buffer at the given scale.</summary>
	/// <param name="index">The page index.</param>
	/// <param name="rect">The region of the page, in display points.</param>
	/// <param name="scale">Pixels per point.</param>
	/// <param name="forPrinting">Whether to render for printing.</param>
	public unsafe PixelBuffer Render(int index, PdfRect rect, double scale, bool forPrinting = false)
	{
		// The pixel size rounds up, so a region 100.2 points wide at scale 2 needs 201 pixels.
		var width = (int)Math.Ceiling(rect.Width * scale);
		var height = (int)Math.Ceiling(rect.Height * scale);
		// Empty regions and buffers above 80 million pixels return null before any memory is
		// allocated.
		if (width <= 0 || height <= 0 || (long)width * height > 80_000_000)
			return null;
		var pixels = new PixelBuffer(width, height);
		var rendered = Pdfium.Pdfium.Run(() => KeepingPages(() =>
		{
			var page = Page(index);
			if (page == null)
				return false;
			// The full page is drawn at its display size, preferring the cached size and falling
			// back to the page geometry for an index not yet in `_sizes`.
			var size = index < _sizes.Length ? _sizes[index] : page.Geometry.DisplaySize;
			// The page is offset by minus the region's corner, so a region starting at x 50 at
			// scale 2 draws the page 100 pixels to the left and shows only the requested part.
			var left = (int)Math.Round(-rect.MinX * scale);
			var top = (int)Math.Round(-rect.MinY * scale);
			var pageWidth = (int)Math.Round(size.Width * scale);
			var pageHeight = (int)Math.Round(size.Height * scale);
			nint bitmap;
			fixed (byte* data = pixels.Data)
			{
				// The bitmap writes straight into the pinned buffer of `pixels`, so the result is
				// ready once it is destroyed, without a copy.
				bitmap = Native.FPDFBitmap_CreateEx(width, height, Native.FPDFBitmap_BGRA, data, pixels.Stride);
				if (bitmap == 0)
					return false;
				try
				{
					// White backing, so transparent drawings still show ink
					Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFF_FFFF);
					var flags = Native.FPDF_LCD_TEXT | (forPrinting ? Native.FPDF_PRINTING : 0);
					Native.FPDF_RenderPageBitmap(bitmap, page.Handle, left, top, pageWidth, pageHeight, 0, flags);
					// Form fields are drawn over the page content, with the same offsets and
					// flags.
					if (Form is { } form)
						Native.FPDF_FFLDraw(form.Handle, bitmap, page.Handle, left, top, pageWidth, pageHeight, 0, flags);
				}
				finally
				{
					Native.FPDFBitmap_Destroy(bitmap);
				}
			}
			return true;
		}));
		// A page that is missing or a bitmap that fails returns null instead of a blank buffer.
		return rendered ? pixels : null;
	}

	/// <summary>Renders one tile of a page at its own pixel size, so huge zoom stays sharp
	/// without any single bitmap getting huge.</summary>
	public unsafe PixelBuffer RenderTile(int index, int pageWidth, int pageHeight, int left, int top, int width, int height)
	{
		// Here the caller chooses the full-page pixel size and the tile's pixel offset directly,
		// so no region-to-pixel rounding happens.
		if (width <= 0 || height <= 0 || (long)width * height > 80_000_000)
			return null;
		var pixels = new PixelBuffer(width, height);
		var rendered = Pdfium.Pdfium.Run(() => KeepingPages(() =>
		{
			var page = Page(index);
			if (page == null)
				return false;
			fixed (byte* data = pixels.Data)
			{
				var bitmap = Native.FPDFBitmap_CreateEx(width, height, Native.FPDFBitmap_BGRA, data, pixels.Stride);
				if (bitmap == 0)
					return false;
				try
				{
					Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFF_FFFF);
					// The page is drawn at `pageWidth` × `pageHeight`, shifted by minus the tile
					// offset; a tile starting at pixel 2048 draws the page at x −2048, so only
					// that window lands in the bitmap.
					Native.FPDF_RenderPageBitmap(bitmap, page.Handle, -left, -top, pageWidth, pageHeight, 0, Native.FPDF_LCD_TEXT);
					if (Form is { } form)
						Native.FPDF_FFLDraw(form.Handle, bitmap, page.Handle, -left, -top, pageWidth, pageHeight, 0, Native.FPDF_LCD_TEXT);
				}
				finally
				{
					Native.FPDFBitmap_Destroy(bitmap);
				}
			}
			return true;
		}));
		return rendered ? pixels : null;
	}

	/// <summary>Renders a thumbnail at the given size.</summary>
	public PixelBuffer Thumbnail(int index, double maxSize)
	{
		// A missing page has size zero and gets no thumbnail.
		var size = DisplaySize(index);
		if (size.Width <= 0 || size.Height <= 0)
			return null;
		// The longer side is scaled to `maxSize`: a 612×792 page with `maxSize` 200 gives scale
		// about 0.2525 and a 155×200 pixel buffer after rounding up.
		var scale = maxSize / Math.Max(size.Width, size.Height);
		return Render(index, new PdfRect(0, 0, size.Width, size.Height), scale);
	}

	// Export

	[UnmanagedCallersOnly]
	private static unsafe int WriteBlock(FPDF_FILEWRITE* self, void* data, uint size)
	{
		// PDFium calls this with no managed state, so the target stream is taken from the
		// thread-static field that `Data` sets on the same thread.
		var stream = _writeTarget;
		// With no target set, the block is refused, which fails the save.
		if (stream == null)
			return 0;
		stream.Write(new ReadOnlySpan<byte>(data, (int)size));
		return 1;
	}

	/// <summary>
	/// One target per thread, set just before a save and cleared just after it.
	/// </summary>
	[ThreadStatic]
	private static MemoryStream _writeTarget;

	/// <summary>Writes the document into a byte array.</summary>
	public unsafe byte[] Data(bool? incremental = null, bool commitFields = true) =>
		Pdfium.Pdfium.Run(() =>
		{
			// When the caller does not say, the save is incremental only when no form is running.
			var useIncremental = incremental ?? Form == null;
			// In-page values the document should keep
			if (commitFields)
				Form?.CommitAll();
			// The stream is installed as the write target before either save, and PDFium's blocks
			// arrive through `WriteBlock`.
			var stream = new MemoryStream();
			_writeTarget = stream;
			var writer = new FPDF_FILEWRITE
			{
				version = 1,
				WriteBlock = &WriteBlock,
			};
			nint writerPointer = (nint)(&writer);
			// If the incremental save is not wanted or fails, a full save is written instead.
			if (!useIncremental || Native.FPDF_SaveWithVersion(Handle, writerPointer, Native.FPDF_INCREMENTAL, 0) == 0)
				Native.FPDF_SaveWithVersion(Handle, writerPointer, 0, 0);
			// The target is cleared before the bytes are returned, so a stray later callback on
			// this thread writes nothing.
			_writeTarget = null;
			return stream.ToArray();
		});

	// Metadata and permissions

	/// <summary>The document title from the metadata, if it has one.</summary>
	public unsafe string Title => Pdfium.Pdfium.Run(() =>
	{
		// A title that is empty or only whitespace is reported as null; others are trimmed.
		var title = Pdfium.Pdfium.ReadWideBytes((buffer, length) => Native.FPDF_GetMetaText(Handle, "Title", (void*)buffer, length));
		return string.IsNullOrWhiteSpace(title) ? null : title.Trim();
	});

	/// <summary>The raw metadata value for a tag name.</summary>
	public unsafe string MetaText(string tag) => Pdfium.Pdfium.Run(() =>
		Pdfium.Pdfium.ReadWideBytes((buffer, length) => Native.FPDF_GetMetaText(Handle, tag, (void*)buffer, length)));

	/// <summary>Whether the document is encrypted.</summary>
	public bool IsEncrypted => Pdfium.Pdfium.Run(() => Native.FPDF_GetSecurityHandlerRevision(Handle) != -1);

	/// <summary>Whether the permissions allow printing.</summary>
	public bool AllowsPrinting => Pdfium.Pdfium.Run(() => Handle == 0 || (Native.FPDF_GetDocPermissions(Handle) & 4u) != 0); // print bit

	/// <summary>The number of digital signatures on the document.</summary>
	public int SignatureCount => Pdfium.Pdfium.Run(() => Handle == 0 ? 0 : Native.FPDF_GetSignatureCount(Handle));

	/// <summary>Whether the document has interactive form fields.</summary>
	public bool HasForm => Pdfium.Pdfium.Run(() => Handle != 0 && Native.FPDF_GetFormType(Handle) != Native.FORMTYPE_NONE);

	/// <summary>The printed label for a page, when the document sets one.</summary>
	public unsafe string PageLabel(int index) => Pdfium.Pdfium.Run(() =>
	{
		// The label is read as UTF-16, and an empty label becomes null.
		var label =
			Pdfium.Pdfium.ReadWideBytes((buffer, length) => Native.FPDF_GetPageLabel(Handle, index, (void*)buffer, length));
		return label.Length == 0 ? null : label;
	});

	// Page editing

	/// <summary>Rotates pages by quarter turns.</summary>
	public void Rotate(IEnumerable<int> indices, int quarterTurns)
	{
		// Each page's rotation is normalised to 0–3, so current rotation 1 with −3 quarter turns
		// gives (1 − 3) % 4 = −2, then (−2 + 4) % 4 = 2.
		Pdfium.Pdfium.Run(() =>
		{
			foreach (var index in indices)
			{
				var page = Page(index);
				if (page != null)
				{
					var current = Native.FPDFPage_GetRotation(page.Handle);
					Native.FPDFPage_SetRotation(page.Handle, ((current + quarterTurns) % 4 + 4) % 4);
				}
			}
			// Rotation changes display sizes, so the cache and all sizes are reset.
			PagesChanged();
		});
	}

	/// <summary>Deletes the pages at the given indices.</summary>
	public void Delete(IEnumerable<int> indices)
	{
		// Duplicates are dropped and pages are deleted from the highest index down, so each
		// deletion leaves the lower indexes still to be deleted unchanged.
		Pdfium.Pdfium.Run(() =>
		{
			var count = Native.FPDF_GetPageCount(Handle);
			foreach (var index in indices.Distinct().OrderDescending())
			{
				// The count is read once before any deletion, and indexes outside it are skipped.
				if (index >= 0 && index < count)
					Native.FPDFPage_Delete(Handle, index);
			}
			PagesChanged();
		});
	}

	/// <summary>Moves pages so they occupy the given final indices.</summary>
	public unsafe void Move(IEnumerable<int> indices, int destination)
	{
		Pdfium.Pdfium.Run(() =>
		{
			// Pages move as one sorted block without duplicates.
			var pages = indices.Distinct().Order().ToArray();
			if (pages.Length == 0)
				return;
			// The destination is clamped so the block fits: with 10 pages and 3 to move,
			// destination 9 becomes 7, and a negative one becomes 0.
			var index = Math.Max(0, Math.Min(destination, Native.FPDF_GetPageCount(Handle) - pages.Length));
			int moved;
			fixed (int* pointer = pages)
				moved = Native.FPDF_MovePages(Handle, pointer, (uint)pages.Length, index);
			// The cache is reset before the result is checked, so it matches the document even
			// when the move fails and throws.
			PagesChanged();
			if (moved == 0)
				throw new PdfException(PdfError.PagesNotMoved);
		});
	}

	/// <summary>Inserts a blank page of the given size at the given index.</summary>
	public void InsertBlankPage(int index, PdfSize size)
	{
		Pdfium.Pdfium.Run(() =>
		{
			// The insert position is clamped to the range 0 through page count, so an index past
			// the end appends.
			var at = Math.Max(0, Math.Min(index, Native.FPDF_GetPageCount(Handle)));
			var page = Native.FPDFPage_New(Handle, at, size.Width, size.Height);
			if (page != 0)
			{
				// The page gets a generated content stream and its handle is closed right away; it
				// enters the cache only through a later `Page` call.
				Native.FPDFPage_GenerateContent(page);
				Native.FPDF_ClosePage(page);
			}
			PagesChanged();
		});
	}

	/// <summary>Imports pages from another document.</summary>
	/// <param name="source">The document to import from.</param>
	/// <param name="pages">The source page indices, or <see langword="null"/> for all.</param>
	/// <param name="index">The index to insert at.</param>
	public unsafe void ImportPages(PdfDocument source, IReadOnlyList<int> pages, int index)
	{
		// With `pages` null, a null pointer and count 0 ask for every source page.
		Pdfium.Pdfium.Run(() =>
		{
			var at = Math.Max(0, Math.Min(index, Native.FPDF_GetPageCount(Handle)));
			int imported;
			if (pages == null)
			{
				imported = Native.FPDF_ImportPagesByIndex(Handle, source.Handle, null, 0, at);
			}
			else
			{
				var indices = pages.ToArray();
				fixed (int* pointer = indices)
					imported = Native.FPDF_ImportPagesByIndex(Handle, source.Handle, pointer, (uint)indices.Length, at);
			}
			PagesChanged();
			// As in `Move`, the cache is reset before a failure is reported.
			if (imported == 0)
				throw new PdfException(PdfError.PagesNotCopied);
		});
	}

	/// <summary>Makes a document from the pages at the given indices.</summary>
	public PdfDocument Extract(IEnumerable<int> indices)
	{
		// The new document gets the pages in ascending order; `Order` keeps duplicate indexes.
		var result = new PdfDocument();
		try
		{
			result.ImportPages(this, indices.Order().ToList(), 0);
			return result;
		}
		catch
		{
			// A failed import disposes the new document before the exception is passed on, so no
			// handle leaks.
			result.Dispose();
			throw;
		}
	}

	/// <summary>Inserts a new page at the given index whose size matches a picture.</summary>
	/// <param name="index">The index to insert the page at.</param>
	/// <param name="pageSize">The page size in points.</param>
	/// <param name="jpeg">The JPEG bytes to embed as-is, or <see langword="null"/> to re-encode <paramref name="pixels"/>.</param>
	/// <param name="pixels">The decoded picture, used when there are no JPEG bytes.</param>
	public unsafe void InsertImagePage(int index, PdfSize pageSize, byte[] jpeg, PixelBuffer pixels)
	{
		Pdfium.Pdfium.Run(() =>
		{
			// The image page is created at the clamped index and is owned here until it is closed
			// at the end or removed by `Remove`.
			var at = Math.Max(0, Math.Min(index, Native.FPDF_GetPageCount(Handle)));
			var page = Native.FPDFPage_New(Handle, at, pageSize.Width, pageSize.Height);
			if (page == 0)
				throw new PdfException(PdfError.PageNotAdded);
			var image = Native.FPDFPageObj_NewImageObj(Handle);
			if (image == 0)
			{
				// Without an image object, the half-built page is closed and deleted so the
				// document has no empty page.
				Remove();
				throw new PdfException(PdfError.PictureNotRead);
			}
			nint target = page;
			var set = false;
			if (jpeg != null)
			{
				fixed (byte* bytes = jpeg)
				{
					var source = new PdfiumData.Source { Base = bytes, Count = jpeg.Length };
					var access = PdfiumData.Access(&source);
					// The JPEG is embedded from its own bytes through the data source, with the
					// new page given as the page to update.
					set = Native.FPDFImageObj_LoadJpegFileInline(&target, 1, image, &access) != 0;
				}
			}
			else if (pixels != null)
			{
				fixed (byte* data = pixels.Data)
				{
					// Without JPEG bytes, the decoded pixels are wrapped as a bitmap for as long
					// as they are pinned, and the bitmap is destroyed right after it is set.
					var bitmap = Native.FPDFBitmap_CreateEx(pixels.Width, pixels.Height, Native.FPDFBitmap_BGRA, data, pixels.Stride);
					if (bitmap != 0)
					{
						set = Native.FPDFImageObj_SetBitmap(&target, 1, image, bitmap) != 0;
						Native.FPDFBitmap_Destroy(bitmap);
					}
				}
			}
			// When neither route succeeded, the image object and the page are both removed before
			// `PictureNotRead` is thrown.
			if (!set)
			{
				Native.FPDFPageObj_Destroy(image);
				Remove();
				throw new PdfException(PdfError.PictureNotRead);
			}
			// The matrix stretches the image's unit square over the whole page, from (0, 0) to the
			// page width and height.
			Native.FPDFImageObj_SetMatrix(image, pageSize.Width, 0, 0, pageSize.Height, 0, 0);
			Native.FPDFPage_InsertObject(page, image);
			Native.FPDFPage_GenerateContent(page);
			Native.FPDF_ClosePage(page);
			PagesChanged();

			// Closes the page handle first, then deletes the page at the same clamped index and
			// resets the cache.
			void Remove()
			{
				Native.FPDF_ClosePage(page);
				Native.FPDFPage_Delete(Handle, at);
				PagesChanged();
			}
		});
	}

	/// <summary>Draws text into a page.</summary>
	public void Draw(int index, IEnumerable<TextLine> texts, IEnumerable<(PdfPoint From, PdfPoint To)> lines = null, Rgba? color = null)
	{
		// Text and lines are placed in page coordinates straight from the caller; the text objects
		// are only translated to their baseline, never scaled or rotated.
		Pdfium.Pdfium.Run(() =>
		{
			var page = Page(index);
			if (page == null)
				return;
			// The same colour, black by default, is used for both the text and the lines.
			var (red, green, blue, alpha) = (color ?? Rgba.Black).Bytes;
			foreach (var (text, point, size, bold) in texts)
			{
				var obj = Native.FPDFPageObj_NewTextObj(Handle, bold ? "Helvetica-Bold" : "Helvetica", (float)size);
				if (obj == 0)
					continue;
				Native.FPDFText_SetText(obj, text);
				Native.FPDFPageObj_SetFillColor(obj, red, green, blue, alpha);
				Native.FPDFPageObj_Transform(obj, 1, 0, 0, 1, point.X, point.Y);
				Native.FPDFPage_InsertObject(page.Handle, obj);
			}
			// A null `lines` is treated as no lines.
			foreach (var (from, to) in lines ?? [])
			{
				var obj = Native.FPDFPageObj_CreateNewPath((float)from.X, (float)from.Y);
				if (obj == 0)
					continue;
				Native.FPDFPath_LineTo(obj, (float)to.X, (float)to.Y);
				Native.FPDFPageObj_SetStrokeColor(obj, red, green, blue, alpha);
				// Lines always get a fixed 0.8-point stroke with no fill.
				Native.FPDFPageObj_SetStrokeWidth(obj, 0.8f);
				Native.FPDFPath_SetDrawMode(obj, 0, 1);
				Native.FPDFPage_InsertObject(page.Handle, obj);
			}
			// The content stream is regenerated before the page is reloaded, so the new objects
			// are in the document and not only in the closed page's memory.
			Native.FPDFPage_GenerateContent(page.Handle);
			ReloadPage(index);
		});
	}

	/// <summary>Flattens form fields into the page graphics.</summary>
	public void Flatten()
	{
		Pdfium.Pdfium.Run(() =>
		{
			// Focus is killed inside `KeepingPages` so that form callbacks cannot evict pages
			// while focus is dropped.
			if (Form is { } form)
				KeepingPages(() => Native.FORM_ForceToKillFocus(form.Handle));
			// Every page is loaded in turn and flattened with its normal-display look; the reset
			// at the end reloads all of them from the changed document.
			var count = Native.FPDF_GetPageCount(Handle);
			for (var i = 0; i < count; i++)
			{
				var page = Page(i);
				if (page != null)
					Native.FPDFPage_Flatten(page.Handle, Native.FLAT_NORMALDISPLAY);
			}
			PagesChanged();
		});
	}

	// Text

	/// <summary>The number of characters on a page.</summary>
	public int CharacterCount(int page) => WithPage(page, p =>
	{
		// `p.Text` is 0 when the page has no text page, and such a page counts zero characters.
		var text = p.Text;
		return text == 0 ? 0 : Native.FPDFText_CountChars(text);
	});

	/// <summary>The character index at a page point.</summary>
	/// <param name="page">The page index.</param>
	/// <param name="point">The point in page coordinates.</param>
	/// <param name="tolerance">The point width and height to search within.</param>
	public int? CharacterIndex(int page, PdfPoint point, double tolerance = 4) => WithPage(page, p =>
	{
		var text = p.Text;
		if (text == 0)
			return (int?)null;
		// The tolerance is the search width and height around the point; a negative index from
		// PDFium means no character was found.
		var index = Native.FPDFText_GetCharIndexAtPos(text, point.X, point.Y, tolerance, tolerance);
		return index < 0 ? null : (int?)index;
	});

	/// <summary>The nearest character index at a page point, widening the search radius when nothing is close.</summary>
	public int? NearestCharacterIndex(int page, PdfPoint point)
	{
		// Each radius is a separate page access; the first radius that finds a character wins, so
		// a hit within 4 points beats a nearer-looking one that only shows up at 16.
		foreach (var tolerance in new double[] { 4, 16, 48, 200 })
		{
			if (CharacterIndex(page, point, tolerance) is int index)
				return index;
		}
		return null;
	}

	/// <summary>The page rectangles covering a character range, merged into one per run of characters.</summary>
	public unsafe List<PdfRect> TextRects(int page, CharRange range)
	{
		// Characters join the current rectangle when their vertical overlap is at least half the
		// smaller height and the horizontal gap is less than twice the larger height.
		if (range.IsEmpty)
			return [];
		return WithPage(page, p =>
		{
			var rects = new List<PdfRect>();
			var text = p.Text;
			if (text == 0)
				return rects;
			var count = Native.FPDFText_CountChars(text);
			PdfRect merged = PdfRect.Null;
			// The loop also stops at the page's character count, so a range running past it is cut
			// short rather than failing.
			for (var i = range.Start; i < range.End && i < count; i++)
			{
				FS_RECTF box;
				if (Native.FPDFText_GetLooseCharBox(text, i, &box) == 0)
					continue;
				var rect = PdfRect.FromEdges(box.Left, box.Bottom, box.Right, box.Top);
				// Only characters with neither width nor height are skipped; a character with one
				// of the two still counts.
				if (rect.Width <= 0 && rect.Height <= 0)
					continue;
				var overlap = Math.Min(merged.MaxY, rect.MaxY) - Math.Max(merged.MinY, rect.MinY);
				var gap = Math.Max(rect.MinX - merged.MaxX, merged.MinX - rect.MaxX);
				// With a current box from y 100 to 112 (height 12) and a next box from 101 to 112,
				// the overlap is 11 ≥ 5.5 and a gap of 3 is under 24, so they merge; a box on the
				// line below does not overlap, so it starts a new rectangle.
				if (!merged.IsNull && overlap >= Math.Min(merged.Height, rect.Height) * 0.5 && gap < Math.Max(merged.Height, rect.Height) * 2)
				{
					merged = merged.Union(rect);
				}
				else
				{
					if (!merged.IsNull)
						rects.Add(merged);
					merged = rect;
				}
			}
			if (!merged.IsNull)
				rects.Add(merged);
			return rects;
		}) ?? [];
	}

	/// <summary>The text of a character range on a page.</summary>
	public unsafe string Text(int page, CharRange range)
	{
		if (range.IsEmpty)
			return "";
		return WithPage(page, p =>
		{
			var text = p.Text;
			if (text == 0)
				return "";
			// One extra slot holds the terminating zero that PDFium writes.
			var buffer = new ushort[range.Count + 1];
			int written;
			fixed (ushort* pointer = buffer)
				written = Native.FPDFText_GetText(text, range.Start, range.Count, pointer);
			// `written` counts the terminator, so 1 or less means no text and `written − 1` is the
			// number of characters.
			if (written <= 1)
				return "";
			var chars = new char[written - 1];
			for (var i = 0; i < chars.Length; i++)
				chars[i] = (char)buffer[i];
			return new string(chars);
		}) ?? "";
	}

	/// <summary>The whole text of a page.</summary>
	public string PageText(int page) => Text(page, new CharRange(0, CharacterCount(page)));

	/// <summary>The word at a character index.</summary>
	public CharRange WordRange(int page, int character) => WithPage(page, p =>
	{
		// Without a text page, the word is just the given character.
		var text = p.Text;
		if (text == 0)
			return new CharRange(character, 1);
		var count = Native.FPDFText_CountChars(text);
		// A character that is not part of a word is returned alone; at or past the page's
		// character count the length becomes 0.
		if (!IsWordCharacter(character))
			return new CharRange(character, Math.Min(character + 1, count) - character);
		// The range grows from the character in both directions until the next character is not a
		// word character.
		int start = character, end = character + 1;
		while (IsWordCharacter(start - 1))
			start--;
		while (IsWordCharacter(end))
			end++;
		return CharRange.FromBounds(start, end);

		bool IsWordCharacter(int i)
		{
			if (i < 0 || i >= count)
				return false;
			var ch = Native.FPDFText_GetUnicode(text, i);
			// Hyphens and underscores count as word characters, so double-clicking "well-known"
			// selects the whole compound.
			if (ch is '-' or '_')
				return true;
			// Codes above U+10FFFF and surrogate codes are rejected before they reach `Rune`,
			// whose constructor does not accept them.
			if (ch > 0x10FFFF || ch is >= 0xD800 and <= 0xDFFF)
				return false;
			var category = Rune.GetUnicodeCategory(new Rune(ch));
			// Combining marks count, so an accent stored as its own character stays inside its
			// word.
			return Rune.IsLetterOrDigit(new Rune(ch)) || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
		}
	});

	/// <summary>All matches of a query on a page, as character ranges, in page order, capped at 5 000.</summary>
	public List<CharRange> Search(string query, int page, bool matchCase = false, bool wholeWord = false)
	{
		if (string.IsNullOrEmpty(query))
			return [];
		return WithPage(page, p =>
		{
			var matches = new List<CharRange>();
			var text = p.Text;
			if (text == 0)
				return matches;
			// Case and whole-word matching are passed to PDFium as flags; the search starts at
			// character 0.
			var flags = (uint)((matchCase ? Native.FPDF_MATCHCASE : 0) | (wholeWord ? Native.FPDF_MATCHWHOLEWORD : 0));
			var search = Native.FPDFText_FindStart(text, query, flags, 0);
			if (search == 0)
				return matches;
			try
			{
				while (Native.FPDFText_FindNext(search) != 0)
				{
					// Character count and index describe the match
					var start = Native.FPDFText_GetSchResultIndex(search);
					var length = Native.FPDFText_GetSchCount(search);
					// Results of zero length are skipped.
					if (length > 0)
						matches.Add(new CharRange(start, length));
					// The search stops once the list holds more than 5 000 matches.
					if (matches.Count > 5_000)
						break;
				}
			}
			finally
			{
				// The search handle is closed even when reading a result throws.
				Native.FPDFText_FindClose(search);
			}
			return matches;
		}) ?? [];
	}

	/// <summary>The destination for a link at a page point.</summary>
	public unsafe LinkTarget Link(int page, PdfPoint point) => WithPage(page, p =>
	{
		// The point is in page coordinates; no link there gives null.
		var link = Native.FPDFLink_GetLinkAtPoint(p.Handle, point.X, point.Y);
		if (link == 0)
			return null;
		// A link with a direct destination resolves to its page first; only without one is the
		// action read.
		var dest = Native.FPDFLink_GetDest(Handle, link);
		if (dest != 0)
		{
			var target = Native.FPDFDest_GetDestPageIndex(Handle, dest);
			return target < 0 ? null : new LinkTarget.ToPage(target);
		}
		var action = Native.FPDFLink_GetAction(link);
		if (action == 0)
			return null;
		switch (Native.FPDFAction_GetType(action))
		{
			case Native.PDFACTION_GOTO:
			{
				// The page straight from the destination
				var inner = Native.FPDFAction_GetDest(Handle, action);
				if (inner == 0)
					return null;
				var target = Native.FPDFDest_GetDestPageIndex(Handle, inner);
				return target < 0 ? null : new LinkTarget.ToPage(target);
			}
			case Native.PDFACTION_URI:
			{
				// URI actions are read as single-byte text and trimmed; only a string that parses
				// as an absolute URI becomes a URL target.
				var uri = Pdfium.Pdfium.ReadBytes((buffer, length) => Native.FPDFAction_GetURIPath(Handle, action, (void*)buffer, length)).Trim();
				return Uri.TryCreate(uri, UriKind.Absolute, out var url) ? new LinkTarget.ToUrl(url) : null;
			}
			default:
				return null;
		}
	});

	// Outline

	/// <summary>The document's bookmark tree, up to 12 levels deep, 2 000 entries per level, and 20 000 in all.</summary>
	public List<OutlineItem> Outline() => Pdfium.Pdfium.Run(() =>
	{
		// One running count is shared by the whole recursion, so the 20 000 limit applies to the
		// whole tree and not to each branch.
		var total = 0;
		return Children(0, 0, ref total);
	});

	// Redaction

	/// <summary>Every mark on the document, ready to apply.</summary>
	public List<RedactionArea> RedactionMarks()
	{
		// Each page is read in its own `WithPage` call, so at most one page is held at a time and
		// eviction can run between pages.
		var areas = new List<RedactionArea>();
		var count = PageCount;
		for (var index = 0; index < count; index++)
		{
			var rects = WithPage(index, page =>
			{
				var collected = new List<PdfRect>();
				var annotationCount = Math.Max(Native.FPDFPage_GetAnnotCount(page.Handle), 0);
				for (var i = 0; i < annotationCount; i++)
				{
					var annot = Native.FPDFPage_GetAnnot(page.Handle, i);
					if (annot == 0)
						continue;
					try
					{
						if (IsRedactionMark(annot))
							collected.AddRange(MarkRects(annot));
					}
					finally
					{
						Native.FPDFPage_CloseAnnot(annot);
					}
				}
				return collected;
			}) ?? [];
			// `AddRange` enumerates the `Select` straight away, so each area takes the page index
			// of its own loop pass.
			areas.AddRange(rects.Select(rect => new RedactionArea(index, rect)));
		}
		return areas;
	}

	/// <summary>Whether any page carries one of our redaction mark annotations.</summary>
	public bool HasRedactionMarks
	{
		get
		{
			// Stops at the first page that has a mark, without reading the rest.
			var count = PageCount;
			for (var index = 0; index < count; index++)
			{
				if (MarkIndexes(index).Count > 0)
					return true;
			}
			return false;
		}
	}

	/// <summary>Indexes of the mark annotations on one page, in page order.</summary>
	private List<int> MarkIndexes(int index) => WithPage(index, page =>
	{
		// Indexes are listed in ascending order; `RemoveRedactionMarks` removes them from the
		// highest down.
		var indexes = new List<int>();
		var count = Math.Max(Native.FPDFPage_GetAnnotCount(page.Handle), 0);
		for (var i = 0; i < count; i++)
		{
			var annot = Native.FPDFPage_GetAnnot(page.Handle, i);
			if (annot == 0)
				continue;
			try
			{
				if (IsRedactionMark(annot))
					indexes.Add(i);
			}
			finally
			{
				Native.FPDFPage_CloseAnnot(annot);
			}
		}
		return indexes;
	}) ?? [];

	/// <summary>Adds a redaction mark annotation with a drawn look.</summary>
	public bool AddRedactionMark(Markup markup, int index, string contents)
	{
		// Only redaction markups with at least one rectangle are accepted; they become a square
		// annotation over the union of the rectangles.
		if (markup.Type != Markup.Kind.Redact || markup.Rects.Count == 0)
			return false;
		var added = Pdfium.Pdfium.Run(() =>
		{
			var page = Page(index);
			if (page == null)
				return false;
			var annot = Native.FPDFPage_CreateAnnot(page.Handle, (int)Native.FPDF_ANNOT_SQUARE);
			if (annot == 0)
				return false;
			try
			{
				Configure(annot, markup, markup.Bounds);
				SetColor(annot, markup.Color);
				// The contents text is passed in by the caller, not taken from the markup.
				Native.FPDFAnnot_SetStringValue(annot, "Contents", contents);
				SetRedactionLook(annot, markup);
				return true;
			}
			finally
			{
				Native.FPDFPage_CloseAnnot(annot);
			}
		});
		if (added)
			FinishEditing(index);
		return added;
	}

	/// <summary>Deletes every mark annotation without redacting anything.</summary>
	public void RemoveRedactionMarks()
	{
		// For each page, the mark indexes are collected in one page access and removed in the
		// next.
		var count = PageCount;
		for (var index = 0; index < count; index++)
		{
			var marks = MarkIndexes(index);
			if (marks.Count == 0)
				continue;
			WithPage(index, page =>
			{
				// Removing from the highest index down keeps each lower index pointing at the same
				// annotation.
				for (var i = marks.Count - 1; i >= 0; i--)
					Native.FPDFPage_RemoveAnnot(page.Handle, marks[i]);
			});
			// Only pages that had marks are reloaded.
			FinishEditing(index);
		}
	}

	/// <summary>The document bytes without our mark annotations.</summary>
	public static byte[] WithoutRedactionMarks(byte[] data, string password = null)
	{
		// The bytes are reopened into a temporary document that is disposed on return.
		using var document = new PdfDocument(data, password);
		// With no marks, the same array that was passed in is returned, without copying it.
		if (!document.HasRedactionMarks)
			return data;
		document.RemoveRedactionMarks();
		return document.Data();
	}

	/// <summary>Whether an annotation is one of our redaction marks.</summary>
	internal static bool IsRedactionMark(nint annot) =>
		Native.FPDFAnnot_GetSubtype(annot) == Native.FPDF_ANNOT_REDACT ||
		Markup.FromJson(AnnotString(annot, MarkupKey))?.Type == Markup.Kind.Redact;

	/// <summary>The rectangles a redaction mark covers.</summary>
	internal static unsafe List<PdfRect> MarkRects(nint annot)
	{
		// Rectangles stored in the markup JSON win, keeping only those with positive width and
		// height.
		var markup = Markup.FromJson(AnnotString(annot, MarkupKey));
		if (markup is { Type: Markup.Kind.Redact, Rects.Count: > 0 })
			return markup.Rects.Where(r => r.Width > 0 && r.Height > 0).ToList();
		var rects = new List<PdfRect>();
		// Otherwise each attachment quad becomes its bounding box, taken from the smallest and
		// largest of its four corners.
		var points = (int)Native.FPDFAnnot_CountAttachmentPoints(annot);
		for (var i = 0; i < points; i++)
		{
			FS_QUADPOINTSF quad;
			if (Native.FPDFAnnot_GetAttachmentPoints(annot, (nuint)i, &quad) == 0)
				continue;
			float[] xs = [quad.X1, quad.X2, quad.X3, quad.X4];
			float[] ys = [quad.Y1, quad.Y2, quad.Y3, quad.Y4];
			rects.Add(PdfRect.FromEdges(xs.Min(), ys.Min(), xs.Max(), ys.Max()));
		}
		FS_RECTF box;
		// The annotation rectangle is the last fallback, with its edges sorted so that a reversed
		// rectangle still gives a positive box.
		if (rects.Count == 0 && Native.FPDFAnnot_GetRect(annot, &box) != 0)
			rects.Add(PdfRect.FromEdges(Math.Min(box.Left, box.Right), Math.Min(box.Bottom, box.Top), Math.Max(box.Left, box.Right), Math.Max(box.Bottom, box.Top)));
		return rects.Where(r => r.Width > 0 && r.Height > 0).ToList();
	}

	/// <summary>Draws the look of a redaction mark into its appearance stream.</summary>
	internal static void SetRedactionLook(nint annot, Markup markup)
	{
		// Channel bytes become 0–1 fractions with three decimals, so 255 gives "1.000" and 128
		// gives "0.502"; lengths get two decimals, both in the invariant culture so a comma locale
		// cannot break the stream.
		string C(double v) => (v / 255).ToString("0.000", CultureInfo.InvariantCulture);
		string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
		var (red, green, blue, _) = markup.Color.Bytes;
		// The stream saves the graphics state, sets the stroke colour, a 1.2-point width and a
		// dash of 3 on and 2 off, and ends with a restore so nothing leaks into other drawing.
		var stream = new StringBuilder($"q {C(red)} {C(green)} {C(blue)} RG 1.2 w [3 2] 0 d\n");
		foreach (var rect in markup.Rects)
		{
			// Each rectangle is inset by 0.6 before it is stroked, which is half the 1.2-point
			// line, and it never goes below 0.1 in width or height.
			var inner = rect.Inset(0.6, 0.6);
			stream.Append($"{F(inner.MinX)} {F(inner.MinY)} {F(Math.Max(inner.Width, 0.1))} {F(Math.Max(inner.Height, 0.1))} re S\n");
		}
		stream.Append("Q\n");
		// The stream is set as the normal appearance, so viewers show this dashed outline instead
		// of drawing their own.
		Native.FPDFAnnot_SetAP(annot, 0, stream.ToString());
	}

	// Recognized text

	/// <summary>Whether a page carries any text.</summary>
	public bool HasText(int index) => WithPage(index, page => page.Text != 0 && Native.FPDFText_CountChars(page.Text) > 0);

	/// <summary>Whether a page has no text and an image covering over half of it.</summary>
	public unsafe bool IsScanned(int index) => WithPage(index, page =>
	{
		// Any text on the page rules out a scan straight away.
		if (page.Text != 0 && Native.FPDFText_CountChars(page.Text) > 0)
			return false;
		// A page of 612×792 has area 484 704, so a 600×780 image (468 000) counts, while anything
		// at or below 242 352 does not.
		var area = page.Geometry.Box.Width * page.Geometry.Box.Height;
		var count = Native.FPDFPage_CountObjects(page.Handle);
		for (var i = 0; i < count; i++)
		{
			var obj = Native.FPDFPage_GetObject(page.Handle, i);
			float left, bottom, right, top;
			// Type 3 is an image object
			if (obj != 0 && Native.FPDFPageObj_GetType(obj) == 3 && Native.FPDFPageObj_GetBounds(obj, &left, &bottom, &right, &top) != 0
				&& (double)(right - left) * (top - bottom) > area * 0.5)
				return true;
		}
		return false;
	});

	/// <summary>Adds recognized words to their pages as invisible text.</summary>
	public void AddInvisibleText(IReadOnlyDictionary<int, List<RecognizedWord>> pages)
	{
		// Words with no text or no height are dropped, and if none are left nothing is written.
		var words = pages.Values.SelectMany(w => w).Where(w => w.Text.Length > 0 && w.Height > 0).ToList();
		if (words.Count == 0)
			return;
		// The writer is built from the filtered word list, takes pages in ascending index order,
		// and is disposed when the method ends.
		using var writer = new InvisibleTextWriter(this, words);
		foreach (var (index, pageWords) in pages.OrderBy(pair => pair.Key))
			writer.Add(pageWords, index);
	}

	// Text editing

	/// <summary>The text blocks on a page, top to bottom.</summary>
	public List<TextBlock> TextBlocks(int index) => WithPage(index, page =>
	{
		// Without a text page, the result is an empty list.
		var text = page.Text;
		if (text == 0)
			return new List<TextBlock>();
		var glyphs = TextLayout.Glyphs(text);
		// Glyphs are grouped into lines, the lines are ordered top to bottom for the page's
		// rotation, and then the lines are grouped into blocks that keep the page index and page
		// handle.
		return TextLayout.Blocks(TextLayout.TopToBottom(TextLayout.Lines(glyphs), page.Geometry.Rotation), glyphs, index, page.Handle);
	}) ?? [];

	/// <summary>Replaces a text block's text, checks the result, and returns the edited file.</summary>
	public TextEditResult EditText(TextBlock block, string newText, FontLibrary fonts, string password = null, byte[] source = null)
	{
		// A block already flagged with a problem is refused before any work is done.
		if (block.Problem is TextEditProblem problem)
			throw new TextEditException(TextEditException.Reason.NotEditable, problem);
		// The new text is put in composed form (NFC), its line breaks reduced to plain ones, and
		// trimmed, so verification compares it in the same form.
		var wanted = TextLayout.PlainBreaks(newText.Normalize(NormalizationForm.FormC)).Trim();
		var edit = StageEdit(block, wanted, fonts, password, source);
		// `VerifyEdit` throws on any mismatch, so the result is returned only for an edit that
		// passed every check.
		VerifyEdit(edit, block, password);
		return new TextEditResult(edit.Result, edit.Placed.Bounds, edit.Placed.SubstitutedFont);
	}

	/// <summary>Checks an edited file: the new text reads back, no other text changed, and no pixels
	/// outside the edited area moved.</summary>
	internal static void VerifyEdit(StagedEdit edit, TextBlock block, string password)
	{
		// The staged bytes are reopened as their own document, so every check reads what a viewer
		// would read.
		using var document = new PdfDocument(edit.Result, password);
		// After squeezing, the text found on the new baselines must equal the wanted text; empty
		// wanted text skips this check.
		if (edit.Wanted.Length > 0 && TextLayout.Squeezed(document.TextOn(block.Page, edit.Placed.Baselines, block.FontSize)) != TextLayout.Squeezed(edit.Wanted))
			throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.ReadBack);

		// The characters the page had, less the replaced ones, plus the new text
		var expected = new Dictionary<int, int>(edit.CharactersBefore);
		foreach (var (character, removed) in edit.RemovedCharacters)
		{
			// For example, before {a:3, b:1}, removed {a:1, b:1} and new text "c" give {a:2, c:1};
			// b drops out at zero so that key counts match.
			expected[character] = expected.GetValueOrDefault(character) - removed;
			if (expected[character] == 0)
				expected.Remove(character);
		}
		foreach (var rune in edit.Wanted.EnumerateRunes())
		{
			if (!Rune.IsWhiteSpace(rune))
				expected[rune.Value] = expected.GetValueOrDefault(rune.Value) + 1;
		}
		var counts = document.CharacterCounts(block.Page);
		// The page must have exactly the expected set of characters with the same counts, or some
		// text outside the block changed.
		if (counts.Count != expected.Count || counts.Any(pair => expected.GetValueOrDefault(pair.Key) != pair.Value))
			throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.OtherText);

		// The page is rendered at the same scale and page rectangle as the `before` image that
		// `StageEdit` took, so pixels line up one to one.
		var scale = edit.Scale;
		var after = document.Render(block.Page, edit.PageRect, scale);
		if (after == null || document.Geometry(block.Page) is not PageGeometry geometry)
			throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.NotDrawn);
		// The old block and the new text area, each grown by 0.6 em and mapped to display pixels,
		// are left out of the comparison.
		var regions = new[] { block.Bounds, edit.Placed.Bounds }.Where(r => !r.IsNull).Select(rect =>
		{
			var display = geometry.ToDisplay(rect.Inset(-block.FontSize * 0.6, -block.FontSize * 0.6));
			return new PdfRect(display.MinX * scale, display.MinY * scale, display.Width * scale, display.Height * scale);
		}).ToList();
		// The allowance is the larger of 24 pixels and one pixel in 4 000; at 918×1188 pixels that
		// is 1 090 584 / 4 000 = 272.
		if (TextLayout.DifferingPixels(edit.Before, after, regions) > Math.Max(24, edit.Before.Width * edit.Before.Height / 4000))
			throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.OtherPixels);
	}

	/// <summary>Makes the edited file on a copy of the document, without checking it.</summary>
	internal StagedEdit StageEdit(TextBlock block, string wanted, FontLibrary fonts, string password, byte[] source)
	{
		// The edit runs on a reopened copy of the file, so this document is never changed; the
		// copy is always disposed in `finally`.
		var (copy, located, update, content, contentEdit) = PrepareEdit(block, password, source);
		try
		{
			var size = copy.DisplaySize(block.Page);
			// The longer side is scaled to 1 600 pixels, but never above 1.5: 612×792 gives 1.5,
			// and a 2 000-point side gives 0.8.
			var scale = Math.Min(1.5, 1600 / Math.Max(Math.Max(size.Width, size.Height), 1));
			var pageRect = new PdfRect(0, 0, size.Width, size.Height);
			// The `before` image and character counts are taken before `PlaceText` changes the
			// copy.
			var before = copy.Render(block.Page, pageRect, scale) ?? throw new TextEditException(TextEditException.Reason.Failed, null);
			var counts = copy.CharacterCounts(block.Page);
			var placed = copy.PlaceText(block, located, wanted, fonts, contentEdit.Clip);
			ContentUpdate result;
			var added = Array.Empty<byte>();
			// `PlaceText` adds the new lines to the copy, which is saved incrementally and parsed
			// again so that the generated stream can be cut from it.
			if (placed.LineCount > 0)
			{
				// The new lines arrive as one extra content stream after the page's own
				result = new ContentUpdate(copy.Data(true), password);
				var streams = result.ContentStreams(block.Page);
				if (streams.Count == 0)
					throw new TextEditException(TextEditException.Reason.Failed, null);
				// The last stream is the new text; the streams before it must join to exactly the
				// page's original content, or the save changed more than expected.
				added = streams[^1];
				streams.RemoveAt(streams.Count - 1);
				if (!ContentUpdate.JoinedEquals(streams, content))
					throw new TextEditException(TextEditException.Reason.Failed, null);
			}
			else
			{
				// With no new lines, only the removal of the old text objects is applied, to the
				// original file.
				result = update;
			}
			// `contentEdit` drops the block's old text objects and adds the new stream, with the
			// line count, per-line space stretch and space glyph code.
			result.SetContent(block.Page, contentEdit.Applying(added, placed.LineCount, placed.Stretches, placed.SpaceCode));
			return new StagedEdit(result.Save(), wanted, placed, before, pageRect, scale, counts, located.RemovedCharacters);
		}
		finally
		{
			copy.Dispose();
		}
	}

	/// <summary>Why a block cannot be edited, or <see langword="null"/> when it can.</summary>
	public TextEditException EditProblem(TextBlock block, string password = null, byte[] source = null)
	{
		// A test run of `PrepareEdit` that reports why a block cannot be edited instead of
		// throwing.
		if (block.Problem is TextEditProblem problem)
			return new TextEditException(TextEditException.Reason.NotEditable, problem);
		try
		{
			// Only the copied document needs disposing; the rest of the prepared tuple is dropped.
			PrepareEdit(block, password, source).Document.Dispose();
			return null;
		}
		catch (TextEditException exception)
		{
			return exception;
		}
		catch (Exception)
		{
			// Any other failure is reported as `Unexpected` and loses its details.
			return new TextEditException(TextEditException.Reason.Unexpected, null);
		}
	}

	private (PdfDocument Document, LocatedText Located, ContentUpdate Update, byte[] Content, ContentEdit Edit) PrepareEdit(TextBlock block, string password, byte[] source)
	{
		// Without `source`, the current bytes come from `Data()`, which also commits form field
		// values first.
		var data = source ?? Data();
		var copy = new PdfDocument(data, password);
		try
		{
			// The text is located in the copy, so the object handles in `located` belong to the
			// copy's pages.
			var located = copy.LocateText(block);
			var update = new ContentUpdate(data, password);
			var content = update.Content(block.Page);
			// The edit needs the positions of the block's objects among the page's text objects,
			// their total, and the page content they refer to.
			var edit = new ContentEdit(located.Ordinals, located.ObjectCount, content);
			return (copy, located, update, content, edit);
		}
		catch
		{
			// On failure the copy is disposed here, because the caller never receives it.
			copy.Dispose();
			throw;
		}
	}

	/// <summary>The block's own embedded font, when it can be used to write new text.</summary>
	public byte[] EditingFont(TextBlock block) => WithPage(block.Page, page =>
	{
		// The font is taken from the text object behind the block's first character.
		var text = page.Text;
		if (text == 0 || block.Lines.Count == 0)
			return null;
		var first = block.Lines[0].Start;
		if (first >= Native.FPDFText_CountChars(text))
			return null;
		var obj = Native.FPDFText_GetTextObject(text, first);
		if (obj == 0)
			return null;
		var font = EmbeddedFont(Native.FPDFTextObj_GetFont(obj));
		// The font is returned only when it is embedded, has a Unicode map, and loads as a face.
		return font == null || !FontFace.HasUnicodeCMap(font) || FontFace.Load(font) == null ? null : font;
	});

	private static unsafe byte[] EmbeddedFont(nint font)
	{
		if (font == 0 || Native.FPDFFont_GetIsEmbedded(font) != 1)
			return null;
		// The first call, with no buffer, asks only for the length; the data is fetched into an
		// array of that size.
		nuint length = 0;
		Native.FPDFFont_GetFontData(font, null, 0, &length);
		if (length == 0)
			return null;
		var data = new byte[(int)length];
		fixed (byte* pointer = data)
		{
			if (Native.FPDFFont_GetFontData(font, pointer, length, &length) == 0)
				return null;
		}
		return data;
	}

	/// <summary>The text inside a rectangle on a page.</summary>
	public string BoundedText(int index, PdfRect rect) => WithPage(index, page => TextInside(page, rect)) ?? "";

	/// <summary>The characters that sit on the given baselines, in baseline order.</summary>
	private unsafe string TextOn(int index, List<(PdfPoint Start, double Width)> baselines, double size) => WithPage(index, page =>
	{
		// Each character goes to the first baseline that is within a tenth of the font size
		// vertically (1.2 points at size 12) and whose x range it falls in, starting 1 point
		// before the baseline start.
		var text = page.Text;
		if (text == 0)
			return "";
		var lines = baselines.Select(_ => new StringBuilder()).ToList();
		var count = Native.FPDFText_CountChars(text);
		for (var i = 0; i < count; i++)
		{
			if (TextLayout.Character(text, i) is not Rune character)
				continue;
			double originX = 0, originY = 0;
			if (Native.FPDFText_GetCharOrigin(text, i, &originX, &originY) == 0)
				continue;
			var x = originX;
			var y = originY;
			var line = baselines.FindIndex(b => Math.Abs(y - b.Start.Y) < size * 0.1 && x > b.Start.X - 1 && x < b.Start.X + b.Width);
			if (line >= 0)
				lines[line].Append(character.ToString());
		}
		// Lines are joined in baseline order, with nothing added between them, which matches the
		// squeezed comparison in `VerifyEdit`.
		return string.Concat(lines.Select(b => b.ToString()));
	}) ?? "";

	/// <summary>How often each non-space character appears in a page's content.</summary>
	internal Dictionary<int, int> CharacterCounts(int index) => WithPage(index, page =>
	{
		// Characters that `FPDFText_IsGenerated` reports as generated and all whitespace are left
		// out, so the counts cover only visible characters from content.
		var counts = new Dictionary<int, int>();
		var text = page.Text;
		if (text == 0)
			return counts;
		var count = Native.FPDFText_CountChars(text);
		for (var i = 0; i < count; i++)
		{
			if (Native.FPDFText_IsGenerated(text, i) != 0)
				continue;
			if (TextLayout.Character(text, i) is Rune character && !Rune.IsWhiteSpace(character))
				counts[character.Value] = counts.GetValueOrDefault(character.Value) + 1;
		}
		return counts;
	}) ?? [];

	/// <summary>Finds the text objects behind a block, checking the page still reads as the block did.</summary>
	private LocatedText LocateText(TextBlock block) => Pdfium.Pdfium.Run(() => KeepingPages(() =>
	{
		// Runs inside `KeepingPages`, because the text object handles collected here are only
		// valid while the page stays open.
		var page = Page(block.Page);
		if (page == null || page.Text == 0)
			throw new TextEditException(TextEditException.Reason.Failed, null);
		var text = page.Text;
		// The same exception instance is thrown for any sign that the page no longer reads as the
		// block did.
		var changed = new TextEditException(TextEditException.Reason.NotEditable, TextEditProblem.PageChanged);
		var objects = new List<nint>();
		var seen = new HashSet<nint>();
		var removed = new Dictionary<int, int>();
		var count = Native.FPDFText_CountChars(text);
		foreach (var line in block.Lines)
		{
			// A line ending past the page's character count means the page changed since the block
			// was read.
			if (line.End > count)
				throw changed;
			var found = new StringBuilder();
			for (var i = line.Start; i < line.End; i++)
			{
				if (TextLayout.Character(text, i) is not Rune character)
					continue;
				found.Append(character.ToString());
				// Generated characters still count for the read-back comparison, but they are
				// neither counted as removed nor linked to an object.
				if (Native.FPDFText_IsGenerated(text, i) != 0)
					continue;
				if (!Rune.IsWhiteSpace(character))
					removed[character.Value] = removed.GetValueOrDefault(character.Value) + 1;
				var obj = Native.FPDFText_GetTextObject(text, i);
				// Each text object is listed once, in the order its first character appears.
				if (obj != 0 && seen.Add(obj))
					objects.Add(obj);
			}
			if (TextLayout.Squeezed(found.ToString()) != TextLayout.Squeezed(line.Text))
				throw changed;
		}
		// A block that maps to no text object cannot be edited.
		if (objects.Count == 0)
			throw new TextEditException(TextEditException.Reason.Failed, null);

		// Positions among the page's own text objects
		var ordinals = new HashSet<int>();
		var ordinal = 0;
		// Only top-level page objects are walked; the ordinal counts text objects alone, so
		// ordinal 3 means the fourth text object on the page.
		var objectCount = Native.FPDFPage_CountObjects(page.Handle);
		for (var i = 0; i < objectCount; i++)
		{
			var obj = Native.FPDFPage_GetObject(page.Handle, i);
			// Type 1 is a text object
			if (obj == 0 || Native.FPDFPageObj_GetType(obj) != 1)
				continue;
			if (seen.Contains(obj))
				ordinals.Add(ordinal);
			ordinal++;
		}
		// Text drawn inside a graphic is not among the page's own objects
		if (ordinals.Count != objects.Count)
			throw new TextEditException(TextEditException.Reason.NotEditable, TextEditProblem.InGraphic);
		// `ordinal` now holds the total number of top-level text objects, which `ContentEdit` uses
		// to match its own count of the stream.
		return new LocatedText(objects, ordinals, ordinal, removed);
	}));

	/// <summary>Lays out and draws the new text where the block was, in its own font when that covers the text.</summary>
	private unsafe PlacedText PlaceText(TextBlock block, LocatedText located, string newText, FontLibrary fonts, PdfRect? clip)
	{
		// Empty text places nothing, and the staged edit then only removes the old text.
		if (newText.Length == 0)
			return new PlacedText { LineCount = 0, Bounds = PdfRect.Null, SubstitutedFont = false };
		// Text that `TextLayout.CanWrite` refuses is rejected before any font is loaded.
		if (!TextLayout.CanWrite(newText))
			throw new TextEditException(TextEditException.Reason.UnsupportedCharacters, null);

		// The block's own font first, then the matching library font, then the fallback
		FontFace face = null;
		var substituted = true;
		// The embedded font is read from the first located object; it is used only when it has a
		// Unicode map and covers every character.
		var embedded = Pdfium.Pdfium.Run(() => EmbeddedFont(Native.FPDFTextObj_GetFont(located.Objects[0])));
		if (embedded != null && FontFace.HasUnicodeCMap(embedded))
		{
			var own = FontFace.Load(embedded);
			if (own != null && own.Covers(newText))
			{
				face = own;
				substituted = false;
			}
		}
		if (face == null)
		{
			// The library font for the block's style comes next; failing that, the fallback font
			// supplied for this text and style, which must also cover it.
			var data = fonts.Data(block.Style);
			var library = data == null ? null : FontFace.Load(data);
			if (library == null)
				throw new TextEditException(TextEditException.Reason.Failed, null);
			if (library.Covers(newText))
			{
				face = library;
			}
			else
			{
				var fallbackData = fonts.Fallback?.Invoke(newText, block.Style);
				var fallback = fallbackData == null ? null : FontFace.Load(fallbackData);
				if (fallback == null || !fallback.Covers(newText))
					throw new TextEditException(TextEditException.Reason.UnsupportedCharacters, null);
				face = fallback;
			}
		}

		// Whitespace the font has no glyph for becomes a plain space
		var cleaned = new StringBuilder();
		// Newlines are kept; a whitespace character without a glyph in the chosen face becomes a
		// plain space.
		foreach (var rune in newText.EnumerateRunes())
			cleaned.Append(rune.Value == '\n' || !Rune.IsWhiteSpace(rune) || face.Glyph(rune.Value).HasValue ? rune.ToString() : " ");
		newText = cleaned.ToString();

		return Pdfium.Pdfium.Run(() => KeepingPages(() =>
		{
			var page = Page(block.Page) ?? throw new TextEditException(TextEditException.Reason.Failed, null);
			var size = block.FontSize;
			var origin = block.Lines[0].Origin;
			// Lines may run to half an inch from the right edge, or to the clip around the text
			var limit = page.Geometry.Box.MaxX - 36;
			// A clip around the text tightens the right-hand limit further.
			if (clip is PdfRect bounds)
				limit = Math.Min(limit, bounds.MaxX);
			// A single line may run from its origin to the limit, at least as wide as the block;
			// with a page box ending at 612 the limit is 576, so origin 72 gives 504. A multi-line
			// block keeps its width, but at least four em.
			var width = block.Lines.Count <= 1
				? Math.Max(limit - origin.X, block.Bounds.Width)
				: Math.Max(block.Bounds.Width, size * 4);
			var leftAligned = block.Alignment is TextBlock.TextAlignment.Left or TextBlock.TextAlignment.Justified;
			var right = Math.Min(origin.X, block.LeftEdge) + width;
			// Left-aligned and justified text starts the first line of a paragraph at the old
			// origin and later lines at the block's left edge, all ending at the same right edge.
			var firstWidth = leftAligned ? right - origin.X : width;
			var restWidth = leftAligned ? right - block.LeftEdge : width;
			var wrapped = TextLayout.WrapLines(newText, restWidth, firstWidth, line => face.Width(line, size));
			// A multi-line block keeps its measured line spacing; a single line uses 1.2 em.
			var spacing = block.Lines.Count > 1 ? block.LineSpacing : size * 1.2;
			var (ascent, descent) = face.LineMetrics(size);
			var lines = new List<(string Text, double X, double Y, double Width, double? Stretch)>();
			var placed = PdfRect.Null;
			for (var i = 0; i < wrapped.Count; i++)
			{
				var (text, paragraphEnd) = wrapped[i];
				if (text.Length == 0)
					continue;
				// A line starts a paragraph when it is the first line or the line before it ended
				// one.
				var firstOfParagraph = i == 0 || wrapped[i - 1].Item2;
				var available = firstOfParagraph ? firstWidth : restWidth;
				var lineWidth = face.Width(text, size);
				// In a multi-line block, a line wider than its space by more than half a point
				// does not fit; single lines are checked against the page and clip further below.
				if (block.Lines.Count > 1 && lineWidth > available + 0.5)
					throw new TextEditException(TextEditException.Reason.DoesNotFit, null);
				double? stretch = null;
				var spaces = text.Count(ch => ch == ' ');
				// Justified lines widen their spaces, unless the gaps would grow past one and a half em
				if (block.Alignment == TextBlock.TextAlignment.Justified && !paragraphEnd && spaces > 0 && available > lineWidth && (available - lineWidth) / spaces < size * 1.5)
				{
					// The spare width is spread over the spaces in thousandths of the font size,
					// negative: 300 available, 280 used, 4 spaces and size 10 give a 5-point gap
					// under the 15-point limit, so the stretch is −500.
					stretch = -(available - lineWidth) / spaces / size * 1000;
					lineWidth = available;
				}
				var x = block.Alignment switch
				{
					TextBlock.TextAlignment.Center => block.Bounds.MidX - lineWidth / 2,
					TextBlock.TextAlignment.Right => block.Bounds.MaxX - lineWidth,
					_ => firstOfParagraph ? origin.X : block.LeftEdge,
				};
				// The y position uses the line's index in `wrapped`, so a skipped empty line still
				// leaves a blank line of space.
				var y = origin.Y - i * spacing;
				lines.Add((text, x, y, lineWidth, stretch));
				placed = placed.Union(new PdfRect(x, y + descent, lineWidth, ascent - descent));
			}
			// The placed text must fit inside the clip grown by one point.
			if (clip is PdfRect area && !area.Inset(-1, -1).Contains(placed))
				throw new TextEditException(TextEditException.Reason.DoesNotFit, null);
			var box = page.Geometry.Box;
			// The placed text may not run past the page box or the old block horizontally by more
			// than half a point, whichever reaches further.
			if (placed.MinX < Math.Min(box.MinX, block.Bounds.MinX) - 0.5 || placed.MaxX > Math.Max(box.MaxX, block.Bounds.MaxX) + 0.5)
				throw new TextEditException(TextEditException.Reason.DoesNotFit, null);

			// A subset with only the glyphs needed is embedded when one can be made; otherwise the
			// whole font is.
			var fontData = face.Subset(newText) ?? face.Data;
			nint font;
			fixed (byte* bytes = fontData)
				font = Native.FPDFText_LoadFont(Handle, bytes, (uint)fontData.Length, Native.FPDF_FONT_TRUETYPE, 1);
			if (font == 0)
				throw new TextEditException(TextEditException.Reason.Failed, null);
			try
			{
				var (red, green, blue, alpha) = block.Color.Bytes;
				foreach (var line in lines)
				{
					var obj = Native.FPDFPageObj_CreateTextObj(Handle, font, (float)size);
					if (obj == 0)
						throw new TextEditException(TextEditException.Reason.Failed, null);
					Native.FPDFText_SetText(obj, line.Text);
					Native.FPDFPageObj_SetFillColor(obj, red, green, blue, alpha);
					Native.FPDFPageObj_Transform(obj, 1, 0, 0, 1, line.X, line.Y);
					// Each line is a separate text object, translated to its own start and never
					// scaled.
					Native.FPDFPage_InsertObject(page.Handle, obj);
				}
				// A failed content regeneration stops the edit before any bytes are saved.
				if (Native.FPDFPage_GenerateContent(page.Handle) == 0)
					throw new TextEditException(TextEditException.Reason.Failed, null);
				// The page's cached text is dropped, so later text reads on this page see the new
				// objects.
				page.DiscardText();
			}
			finally
			{
				// The font handle is closed even when a line fails.
				Native.FPDFFont_Close(font);
			}
			// The space glyph code is read from the font bytes actually embedded, because a subset
			// may number its glyphs differently.
			var spaceCode = FontFace.Load(fontData)?.Glyph(32);
			return new PlacedText
			{
				LineCount = lines.Count,
				Bounds = placed,
				SubstitutedFont = substituted,
				Stretches = lines.Select(l => l.Stretch).ToList(),
				SpaceCode = spaceCode,
				Baselines = lines.Select(l => (new PdfPoint(l.X, l.Y), l.Width)).ToList(),
			};
		}));
	}

	/// <summary>
	/// Reads one level of bookmarks and recurses into each; depth 12 and deeper is not read, and
	/// each level stops at 2 000 siblings or when the shared total reaches 20 000.
	/// </summary>
	private unsafe List<OutlineItem> Children(nint parent, int depth, ref int total)
	{
		var items = new List<OutlineItem>();
		if (depth >= 12)
			return items;
		var bookmark = Native.FPDFBookmark_GetFirstChild(Handle, parent);
		while (bookmark != 0 && items.Count < 2_000 && total < 20_000)
		{
			total++;
			var current = bookmark;
			var title = Pdfium.Pdfium.ReadWideBytes((buffer, length) => Native.FPDFBookmark_GetTitle(current, (void*)buffer, length));
			int? page = null;
			// A bookmark without a direct destination falls back to its action's destination; an
			// unresolved or negative page index leaves the page null.
			var dest = Native.FPDFBookmark_GetDest(Handle, current);
			if (dest == 0)
			{
				var action = Native.FPDFBookmark_GetAction(current);
				if (action != 0)
					dest = Native.FPDFAction_GetDest(Handle, action);
			}
			if (dest != 0)
			{
				var target = Native.FPDFDest_GetDestPageIndex(Handle, dest);
				if (target >= 0)
					page = target;
			}
			// Children are read before moving on to the next sibling, so the total counts
			// bookmarks in depth-first order.
			items.Add(new OutlineItem(title, page, Children(current, depth + 1, ref total)));
			bookmark = Native.FPDFBookmark_GetNextSibling(Handle, current);
		}
		return items;
	}

	/// <summary>A line of text to draw into a page.</summary>
	public readonly record struct TextLine(string Text, PdfPoint Baseline, double Size, bool Bold = false);
}
