using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Redaction;
using ObreVia.Engine.Text;
using PdfiumThread = ObreVia.Engine.Pdfium.Pdfium;

namespace ObreVia.Engine;

/// <summary>
/// One PDF, owned by the pdfium thread.
///
/// The bytes and the open document outlive every view that shows them. The handle is released
/// exactly once, from the pdfium thread.
/// </summary>
public sealed partial class PdfDocument : IDisposable
{
    /// <summary>The annotation key under which a markup's own description is kept.</summary>
    public const string MarkupKey = "ObreVia";

    private unsafe byte* _bytes;
    private readonly int _byteCount;
    private const int PageCacheSize = 24;
    private int _pagesInUse;
    private readonly Dictionary<int, LoadedPage> _loaded = new Dictionary<int, LoadedPage>();
    private readonly List<int> _recent = new List<int>();
    private PdfSize[] _sizes = Array.Empty<PdfSize>();

    // ---- lifetime ---------------------------------------------------------

    /// <summary>
    /// Takes the bytes. They are copied, so that what pdfium is reading cannot change under it.
    /// </summary>
    public unsafe PdfDocument(ReadOnlySpan<byte> data, string? password = null)
    {
        _byteCount = data.Length;
        // At least one byte is allocated so that an empty input still gets a real pointer, and
        // 16-byte alignment is asked for.
        _bytes = (byte*)NativeMemory.AlignedAlloc((nuint)Math.Max(data.Length, 1), 16);
        data.CopyTo(new Span<byte>(_bytes, data.Length));
        // Locals are captured rather than fields, so the lambda that runs on the pdfium thread
        // does not capture `this`.
        byte* bytes = _bytes;
        int count = data.Length;

        (nint handle, PdfException? error) = PdfiumThread.Run(() =>
        {
            nint opened;
            if (password is null)
            {
                opened = Native.FPDF_LoadMemDocument64(bytes, (nuint)count, null);
            }
            else
            {
                // pdfium reads this while opening and never again, so it is gone when we return.
                byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(password);
                // pdfium wants a NUL-terminated UTF-8 string, so the buffer holds one byte more
                // than the encoded password.
                Span<byte> terminated = new byte[utf8.Length + 1];
                utf8.CopyTo(terminated);
                terminated[utf8.Length] = 0;
                fixed (byte* pass = terminated)
                {
                    opened = Native.FPDF_LoadMemDocument64(bytes, (nuint)count, pass);
                }
            }
            return (opened, opened == 0 ? PdfException.LastLoadError() : null);
        });
        // On failure the copy is freed here and the finalizer suppressed, since no handle exists
        // for Release to close.
        if (handle == 0)
        {
            NativeMemory.AlignedFree(_bytes);
            _bytes = null;
            GC.SuppressFinalize(this);
            throw error!;
        }
        Handle = handle;
        // Sizes are read once here so the layout can start without loading any page.
        PdfiumThread.Run(ReadSizes);
    }

    /// <summary>A brand new, empty document. Used when importing pages into an empty tab.</summary>
    public unsafe PdfDocument()
    {
        // A new document has no source bytes, so SourceData stays null and there are no sizes
        // until pages are added.
        Handle = PdfiumThread.Run(Native.FPDF_CreateNewDocument);
        _bytes = null;
        _byteCount = 0;
    }

    /// <summary>
    /// The finalizer still hands the release to the pdfium thread, where the handle is closed.
    /// </summary>
    ~PdfDocument() => Release();

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    private unsafe void Release()
        => PdfiumThread.Run(() =>
        {
            // A second Dispose, or the finalizer after Dispose, finds the handle zeroed and does
            // nothing.
            if (Handle == 0)
            {
                return;
            }
            // Pages go first, then the form handler, then the document, since each of these refers
            // to the one after it.
            CloseAllPages();
            Form?.Exit();
            Form = null;
            Native.FPDF_CloseDocument(Handle);
            Handle = 0;
            // The bytes are freed only after the document is closed, because pdfium reads from
            // them for as long as it is open.
            if (_bytes != null)
            {
                NativeMemory.AlignedFree(_bytes);
                _bytes = null;
            }
        });

    public bool IsClosed => Handle == 0;

    /// <summary>The exact bytes the document was opened from, for handing to pdfium again.</summary>
    public unsafe byte[]? SourceData
        => PdfiumThread.Run(() => _bytes != null && _byteCount > 0
            ? new ReadOnlySpan<byte>(_bytes, _byteCount).ToArray()
            : null);

    /// <summary>The bytes on the pdfium thread, without copying.</summary>
    internal unsafe ReadOnlySpan<byte> SourceBytes
        => _bytes != null ? new ReadOnlySpan<byte>(_bytes, _byteCount) : default;

    public nint Handle { get; private set; }
    public FormFill? Form { get; private set; }

    // ---- pages ------------------------------------------------------------

    public int PageCount => PdfiumThread.Run(() => Handle == 0 ? 0 : Native.FPDF_GetPageCount(Handle));

    /// <summary>
    /// The size a page is shown at, read without loading the page, so a long document can be
    /// laid out immediately.
    /// </summary>
    public PdfSize DisplaySize(int index)
        => PdfiumThread.Run(() => index >= 0 && index < _sizes.Length ? _sizes[index] : PdfSize.Zero);

    public PdfSize[] DisplaySizes
        => PdfiumThread.Run(() => (PdfSize[])_sizes.Clone());

    public PageGeometry? Geometry(int index)
        => PdfiumThread.Run(() => Page(index)?.Geometry);

    public T? WithPage<T>(int index, Func<LoadedPage, T> body)
        => PdfiumThread.Run(() => KeepingPages(() => Page(index) is { } p ? body(p) : default));

    public void WithPage(int index, Action<LoadedPage> body)
        => PdfiumThread.Run(() => KeepingPages(() =>
        {
            if (Page(index) is { } p)
            {
                body(p);
            }
            return 0;
        }));

    /// <summary>
    /// Keeps every loaded page open while <paramref name="body"/> runs; the cache is trimmed
    /// once nothing is in use any more.
    /// </summary>
    internal T KeepingPages<T>(Func<T> body)
    {
        // Nested calls stack, so only the outermost one trims the cache.
        _pagesInUse++;
        try
        {
            return body();
        }
        finally
        {
            _pagesInUse--;
            // The cache is allowed to spill over while anything is in use, and put right once
            // nothing is.
            if (_pagesInUse == 0)
            {
                CloseLeastRecentPages();
            }
        }
    }

    /// <summary>
    /// A page, loaded at most once. Parsing a page with pdfium takes a few milliseconds and
    /// happens for every render, every search, every selection hit-test and every thumbnail.
    ///
    /// The cache is kept to a few dozen pages, closing the least recently used ones first.
    /// </summary>
    public LoadedPage? Page(int index)
    {
        if (Handle == 0)
        {
            return null;
        }
        if (_loaded.TryGetValue(index, out LoadedPage? cached))
        {
            // Move it to the recent end, if it isn't already there. Checking the last one first
            // costs nothing.
            if (_recent.Count == 0 || _recent[^1] != index)
            {
                _recent.Remove(index);
                _recent.Add(index);
            }
            return cached;
        }
        // Out-of-range indices are refused only here, after the cache lookup, so a cached index is
        // never rechecked.
        if (index < 0 || index >= Native.FPDF_GetPageCount(Handle))
        {
            return null;
        }
        nint page = Native.FPDF_LoadPage(Handle, index);
        if (page == 0)
        {
            return null;
        }
        var loaded = new LoadedPage(page, index);
        FormFill? form = Form;
        if (form is not null)
        {
            // A page loaded while a form handler exists is registered with it before anything uses
            // the page.
            Native.FORM_OnAfterLoadPage(page, form.Handle);
        }
        _loaded[index] = loaded;
        _recent.Add(index);
        // A loop that touches every page of a large document in turn, as a search does, would
        // otherwise keep every page open.
        if (_pagesInUse == 0)
        {
            CloseLeastRecentPages();
        }
        return loaded;
    }

    private void CloseLeastRecentPages()
    {
        if (_recent.Count <= PageCacheSize)
        {
            return;
        }
        // The page with the focused form field stays open.
        int? focused = Form?.FocusedPage;
        // Raised so that Close, which goes through KeepingPages, does not trim the cache again
        // from inside this loop.
        _pagesInUse++;
        try
        {
            int examined = 0;
            // Only a focused page can be skipped, so `examined` stays at 0 or 1 and the loop ends
            // once the cache is down to size or only the focused page is left.
            while (_recent.Count > PageCacheSize && examined < _recent.Count)
            {
                int index = _recent[examined];
                if (index == focused)
                {
                    examined++;
                    continue;
                }
                // The entry is taken out before the page is closed, so a failure while closing
                // never leaves a closed page in the cache.
                _recent.RemoveAt(examined);
                if (_loaded.Remove(index, out LoadedPage? page))
                {
                    Close(page);
                }
            }
        }
        finally
        {
            _pagesInUse--;
        }
    }

    /// <summary>Which page index a pdfium page handle belongs to, for reporting back to Forms.</summary>
    public int? LoadedPageIndex(nint handle)
        => PdfiumThread.Run(() =>
        {
            KeyValuePair<int, LoadedPage> pair = _loaded.FirstOrDefault(p => p.Value.Handle == handle);
            return pair.Value is null ? (int?)null : pair.Key;
        });

    /// <summary>
    /// When the pages have been moved about. Everything loaded is closed, because indices may
    /// now point at different pages, and the sizes are read again.
    /// </summary>
    public void PagesChanged()
        => PdfiumThread.Run(() =>
        {
            CloseAllPages();
            ReadSizes();
        });

    /// <summary>
    /// One page's object after its content stream, fonts or annotations have been touched. pdfium
    /// loads a page once and never reparses it, so the page is closed and loaded afresh next time.
    /// </summary>
    public unsafe void ReloadPage(int index)
        => PdfiumThread.Run(() =>
        {
            _recent.Remove(index);
            if (_loaded.Remove(index, out LoadedPage? page))
            {
                Close(page);
            }
            // Its size is read again, in case that changed too.
            FS_SIZEF size;
            if (index >= 0 && index < _sizes.Length
                && Native.FPDF_GetPageSizeByIndexF(Handle, index, &size) != 0)
            {
                _sizes[index] = new PdfSize(size.Width, size.Height);
            }
        });

    /// <summary>
    /// Every page's size, read without loading the pages. A page pdfium cannot size counts as
    /// Letter.
    /// </summary>
    private unsafe void ReadSizes()
    {
        int count = Handle == 0 ? 0 : Native.FPDF_GetPageCount(Handle);
        var sizes = new PdfSize[count];
        for (int i = 0; i < count; i++)
        {
            FS_SIZEF size;
            sizes[i] = Native.FPDF_GetPageSizeByIndexF(Handle, i, &size) != 0
                ? new PdfSize(size.Width, size.Height)
                : PdfSize.Letter;
        }
        _sizes = sizes;
    }

    private void Close(LoadedPage page)
    {
        // The text page is released before its page, which it depends on.
        page.DiscardText();
        if (Form is { } form)
        {
            KeepingPages(() =>
            {
                Native.FORM_OnBeforeClosePage(page.Handle, form.Handle);
                return 0;
            });
        }
        Native.FPDF_ClosePage(page.Handle);
    }

    private void CloseAllPages()
    {
        // Forms wants the focused field told it is leaving before its page goes.
        _pagesInUse++;
        try
        {
            if (Form is { } form)
            {
                Native.FORM_ForceToKillFocus(form.Handle);
            }
            // Copied before clearing because Close goes back into the cache through KeepingPages.
            var all = _loaded.Values.ToList();
            _loaded.Clear();
            _recent.Clear();
            foreach (LoadedPage page in all)
            {
                Close(page);
            }
        }
        finally
        {
            _pagesInUse--;
        }
    }

    public void StartForms(IFormFillDelegate formDelegate)
        => PdfiumThread.Run(() =>
        {
            if (Form is not null || Handle == 0 || Native.FPDF_GetFormType(Handle) == Native.FORMTYPE_NONE)
            {
                return;
            }
            // Pages already loaded have to be loaded again once the handler exists, or their
            // widgets never appear.
            CloseAllPages();
            Form = new FormFill(this, formDelegate);
        });

    // ---- rendering --------------------------------------------------------

    /// <summary>
    /// Render part of a page into a bitmap. A <paramref name="scale"/> of 1 gives one pixel per
    /// point.
    /// </summary>
    public unsafe PixelBuffer? Render(int index, PdfRect rect, double scale, bool forPrinting = false)
    {
        int width = (int)Math.Ceiling(rect.Width * scale);
        int height = (int)Math.Ceiling(rect.Height * scale);
        // Empty bitmaps and ones over 80 million pixels, 320 MB in BGRA, are refused rather than
        // allocated.
        if (width <= 0 || height <= 0 || (long)width * height > 80_000_000)
        {
            return null;
        }
        var pixels = new PixelBuffer(width, height);
        bool ok = PdfiumThread.Run(() => KeepingPages(() =>
        {
            if (Page(index) is not { } page)
            {
                return false;
            }
            // The cached display size is used where it exists, so the drawing matches the layout
            // even when pdfium's page reports another.
            PdfSize displaySize = index < _sizes.Length ? _sizes[index] : page.Geometry.DisplaySize;
            // The page is drawn at its full display size, shifted so that the requested part
            // lands on the bitmap.
            int left = (int)Math.Round(-rect.MinX * scale);
            int bottom = (int)Math.Round(-rect.MinY * scale);
            int drawWidth = (int)Math.Round(displaySize.Width * scale);
            int drawHeight = (int)Math.Round(displaySize.Height * scale);

            fixed (byte* data = pixels.Data)
            {
                // 4 is BGRA.
                nint bitmap = Native.FPDFBitmap_CreateEx(width, height, Native.FPDFBitmap_BGRA, data, pixels.Stride);
                if (bitmap == 0)
                {
                    return false;
                }
                try
                {
                    // Filled white first, because pdfium draws only the page's content onto what
                    // is there.
                    Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);

                    // FPDF_ANNOT, and FPDF_PRINTING when printing.
                    int flags = Native.FPDF_ANNOT | (forPrinting ? Native.FPDF_PRINTING : 0);
                    Native.FPDF_RenderPageBitmap(bitmap, page.Handle, left, bottom, drawWidth, drawHeight,
                        0, flags);
                    if (Form is { } form)
                    {
                        // Form fields are drawn over the page with the same placement and flags,
                        // or they would not show.
                        Native.FPDF_FFLDraw(form.Handle, bitmap, page.Handle, left, bottom, drawWidth,
                            drawHeight, 0, flags);
                    }
                }
                finally
                {
                    Native.FPDFBitmap_Destroy(bitmap);
                }
            }
            return true;
        }));
        return ok ? pixels : null;
    }

    /// <summary>
    /// Part of a page, drawn at its actual pixel size, for a view that is close enough in to
    /// read small text properly. Same drawing call as Render, just translated.
    /// </summary>
    public unsafe PixelBuffer? RenderTile(int index, int pageWidth, int pageHeight,
        int left, int top, int width, int height)
    {
        if (width <= 0 || height <= 0 || (long)width * height > 80_000_000)
        {
            return null;
        }
        var pixels = new PixelBuffer(width, height);
        bool ok = PdfiumThread.Run(() => KeepingPages(() =>
        {
            if (Page(index) is not { } page)
            {
                return false;
            }
            fixed (byte* data = pixels.Data)
            {
                nint bitmap = Native.FPDFBitmap_CreateEx(width, height, Native.FPDFBitmap_BGRA, data, pixels.Stride);
                if (bitmap == 0)
                {
                    return false;
                }
                try
                {
                    Native.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    // Drawn at display orientation, with annotations and form fields.
                    Native.FPDF_RenderPageBitmap(bitmap, page.Handle, -left, -top, pageWidth, pageHeight,
                        0, Native.FPDF_ANNOT);
                    if (Form is { } form)
                    {
                        Native.FPDF_FFLDraw(form.Handle, bitmap, page.Handle, -left, -top, pageWidth,
                            pageHeight, 0, Native.FPDF_ANNOT);
                    }
                }
                finally
                {
                    Native.FPDFBitmap_Destroy(bitmap);
                }
            }
            return true;
        }));
        return ok ? pixels : null;
    }

    public PixelBuffer? Thumbnail(int index, double maxSize)
    {
        PdfSize size = DisplaySize(index);
        if (size.Width <= 0 || size.Height <= 0)
        {
            return null;
        }
        // The longer side becomes maxSize; a 612 by 792 page with maxSize 200 renders at 200/792 ≈
        // 0.253.
        double scale = maxSize / Math.Max(size.Width, size.Height);
        return Render(index, new PdfRect(0, 0, size.Width, size.Height), scale);
    }

    // ---- saving -----------------------------------------------------------

    //
    // The write callback of pdfium's file-write interface. It appends every block pdfium saves
    // to the stream of the save running on this thread, which is why _writeTarget is a
    // thread-static, cleared as soon as the save returns.
    //
    [UnmanagedCallersOnly]
    private static unsafe int WriteBlock(FPDF_FILEWRITE* self, void* data, uint size)
    {
        MemoryStream? target = _writeTarget;
        if (target == null)
        {
            // With no save running on this thread, 0 tells pdfium the write failed.
            return 0;
        }
        target.Write(new ReadOnlySpan<byte>(data, (int)size));
        return 1;
    }

    /// <summary>
    /// The document as a byte buffer. <paramref name="incremental"/> appends the changes instead
    /// of rewriting the file; with no choice made they are appended unless a form is running, so
    /// signatures stay valid.
    /// </summary>
    /// <exception cref="PdfException"><see cref="PdfError.SaveFailed"/> when pdfium could not save.</exception>
    public unsafe byte[] Data(bool? incremental = null, bool commitFormFields = true)
        => PdfiumThread.Run(() =>
        {
            FormFill? form = Form;
            if (commitFormFields && form is not null)
            {
                // The focused field is taken off first, so that what was just typed into it is
                // committed.
                KeepingPages(() => Native.FORM_ForceToKillFocus(form.Handle));
            }
            var target = new MemoryStream();
            _writeTarget = target;
            try
            {
                var writer = new FPDF_FILEWRITE
                {
                    version = FPDF_FILEWRITE.MajorVersion,
                    WriteBlock = &WriteBlock,
                };

                int flags = (incremental ?? form is null) ? Native.FPDF_INCREMENTAL : Native.FPDF_NO_INCREMENTAL;
                if (Native.FPDF_SaveWithVersion(Handle, &writer, flags, 0) == 0)
                {
                    throw new PdfException(PdfError.SaveFailed);
                }
                return target.ToArray();
            }
            finally
            {
                // Cleared whether or not the save succeeded, so a later stray callback writes
                // nowhere.
                _writeTarget = null;
            }
        });

    [field: ThreadStatic] private static MemoryStream? _writeTarget;

    // ---- metadata ---------------------------------------------------------

    public unsafe string? Title => PdfiumThread.Run(() =>
    {
        string? title = PdfiumThread.ReadWideBytes((buffer, length)
            => Native.FPDF_GetMetaText(Handle, "Title", (void*)buffer, length));
        return string.IsNullOrWhiteSpace(title) ? null : title.Trim();
    });

    /// <summary>Any metadata entry by name, for whatever the information panel is showing.</summary>
    public unsafe string? MetaText(string tag)
        => PdfiumThread.Run(() => PdfiumThread.ReadWideBytes((buffer, length)
            => Native.FPDF_GetMetaText(Handle, tag, (void*)buffer, length)));

    public bool IsEncrypted => PdfiumThread.Run(() => Native.FPDF_GetSecurityHandlerRevision(Handle) != -1);

    /// <summary>
    /// Whether the document's permissions allow printing. A closed document counts as allowing it.
    /// </summary>
    public bool AllowsPrinting
        => PdfiumThread.Run(() => Handle == 0
            || (Native.FPDF_GetDocPermissions(Handle) & 4u) != 0);

    public int SignatureCount => PdfiumThread.Run(() => Handle == 0 ? 0 : Native.FPDF_GetSignatureCount(Handle));

    public bool HasForm => PdfiumThread.Run(() => Handle != 0 && Native.FPDF_GetFormType(Handle) != Native.FORMTYPE_NONE);

    /// <summary>
    /// The printed label. Null when there is none, in which case the number is all anyone needs.
    /// </summary>
    public unsafe string? PageLabel(int index)
        => PdfiumThread.Run(() =>
        {
            string label = PdfiumThread.ReadWideBytes((buffer, length)
                => Native.FPDF_GetPageLabel(Handle, index, (void*)buffer, length));
            return label.Length == 0 ? null : label;
        });

    // ---- pages ------------------------------------------------------------

    public void Rotate(IEnumerable<int> indices, int quarterTurns)
        => PdfiumThread.Run(() =>
        {
            foreach (int index in indices)
            {
                if (Page(index) is { } page)
                {
                    int current = Native.FPDFPage_GetRotation(page.Handle);
                    // Taken modulo 4 twice so that negative turns still give 0 to 3; 1 plus -3
                    // gives 2.
                    Native.FPDFPage_SetRotation(page.Handle, ((current + quarterTurns) % 4 + 4) % 4);
                }
            }
            // Sizes are read again because a quarter turn swaps the display width and height.
            PagesChanged();
        });

    public void Delete(IEnumerable<int> indices)
        => PdfiumThread.Run(() =>
        {
            // Highest first, so every index still names the page it did when it was read.
            int count = Native.FPDF_GetPageCount(Handle);
            // Duplicates are removed so that one page is not deleted twice and another along with
            // it.
            foreach (int index in indices.Distinct().OrderDescending())
            {
                if (index >= 0 && index < count)
                {
                    Native.FPDFPage_Delete(Handle, index);
                }
            }
            PagesChanged();
        });

    /// <summary>Moves the pages there and keeps their order among themselves.</summary>
    public unsafe void Move(IEnumerable<int> indices, int destination)
        => PdfiumThread.Run(() =>
        {
            int[] pages = indices.Distinct().Order().ToArray();
            if (pages.Length == 0)
            {
                return;
            }
            // The destination is clamped so the moved block still fits; with 10 pages, 3 moved and
            // a destination of 9, they go to 7.
            int at = Math.Max(0, Math.Min(destination, Native.FPDF_GetPageCount(Handle) - pages.Length));
            int ok;
            fixed (int* list = pages)
            {
                ok = Native.FPDF_MovePages(Handle, list, (uint)pages.Length, at);
            }
            // Sizes are reread even when the move failed, because pdfium may have done part of it.
            PagesChanged();
            if (ok == 0)
            {
                throw new PdfException(PdfError.PagesNotMoved);
            }
        });

    public unsafe void InsertBlankPage(int index, PdfSize size)
        => PdfiumThread.Run(() =>
        {
            // Out-of-range indices are clamped to the start or end of the document.
            int at = Math.Max(0, Math.Min(index, Native.FPDF_GetPageCount(Handle)));
            nint page = Native.FPDFPage_New(Handle, at, size.Width, size.Height);
            if (page != 0)
            {
                Native.FPDFPage_GenerateContent(page);
                Native.FPDF_ClosePage(page);
            }
            PagesChanged();
        });

    /// <summary>
    /// Pages of <paramref name="source"/>, in the order given, copied at <paramref name="index"/>.
    /// Null is every page. The source stays open.
    /// </summary>
    public unsafe void ImportPages(PdfDocument source, IReadOnlyList<int>? pages, int index)
        => PdfiumThread.Run(() =>
        {
            int at = Math.Max(0, Math.Min(index, Native.FPDF_GetPageCount(Handle)));
            int imported;
            if (pages is null)
            {
                imported = Native.FPDF_ImportPagesByIndex(Handle, source.Handle, null, 0, at);
            }
            else
            {
                int[] list = pages.ToArray();
                fixed (int* indices = list)
                {
                    imported = Native.FPDF_ImportPagesByIndex(Handle, source.Handle, indices,
                        (uint)list.Length, at);
                }
            }
            // Reread before the check, since a failed import may still have added pages.
            PagesChanged();
            if (imported == 0)
            {
                throw new PdfException(PdfError.PagesNotCopied);
            }
        });

    /// <summary>
    /// A new document of just <paramref name="indices"/>, in page order, for saving part of the
    /// document.
    /// </summary>
    public PdfDocument Extract(IEnumerable<int> indices)
    {
        var target = new PdfDocument();
        try
        {
            // Sorted, so the pages come out in document order whatever order was given.
            target.ImportPages(this, [.. indices.Order()], 0);
            return target;
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A new page at <paramref name="index"/>, of <paramref name="pageSize"/>, made of
    /// <paramref name="jpeg"/> where one is given and of <paramref name="pixels"/> otherwise.
    /// </summary>
    public unsafe void InsertImagePage(int index, PdfSize pageSize, byte[]? jpeg, PixelBuffer? pixels)
        => PdfiumThread.Run(() =>
        {
            int at = Math.Max(0, Math.Min(index, Native.FPDF_GetPageCount(Handle)));
            nint page = Native.FPDFPage_New(Handle, at, pageSize.Width, pageSize.Height);
            if (page == 0)
            {
                throw new PdfException(PdfError.PageNotAdded);
            }
            nint image = Native.FPDFPageObj_NewImageObj(Handle);
            if (image == 0)
            {
                Native.FPDF_ClosePage(page);
                // The page was already added, so it is taken out again to leave the document as it
                // was.
                Native.FPDFPage_Delete(Handle, at);
                PagesChanged();
                throw new PdfException(PdfError.PictureNotRead);
            }
            nint pages = page;
            bool ok = false;
            if (jpeg is not null)
            {
                fixed (byte* data = jpeg)
                {
                    var source = new PdfiumData.Source { Base = data, Count = jpeg.Length };
                    FPDF_FILEACCESS access = PdfiumData.Access(&source);
                    ok = Native.FPDFImageObj_LoadJpegFileInline(&pages, 1, image, &access) != 0;
                }
            }
            else if (pixels is not null)
            {
                fixed (byte* data = pixels.Data)
                {
                    nint bitmap = Native.FPDFBitmap_CreateEx(pixels.Width, pixels.Height, Native.FPDFBitmap_BGRA,
                        data, pixels.Stride);
                    if (bitmap != 0)
                    {
                        ok = Native.FPDFImageObj_SetBitmap(&pages, 1, image, bitmap) != 0;
                        Native.FPDFBitmap_Destroy(bitmap);
                    }
                }
            }
            if (!ok)
            {
                Native.FPDFPageObj_Destroy(image);
                Native.FPDF_ClosePage(page);
                Native.FPDFPage_Delete(Handle, at);
                PagesChanged();
                throw new PdfException(PdfError.PictureNotRead);
            }
            // A picture is a unit square that the matrix scales to the page.
            Native.FPDFImageObj_SetMatrix(image, pageSize.Width, 0, 0, pageSize.Height, 0, 0);
            Native.FPDFPage_InsertObject(page, image);
            Native.FPDFPage_GenerateContent(page);
            Native.FPDF_ClosePage(page);
            PagesChanged();
        });

    /// <summary>One line of text for <see cref="Draw"/>, in points from the bottom left corner.</summary>
    public readonly record struct TextLine(string Text, PdfPoint Baseline, double Size, bool Bold = false);

    /// <summary>
    /// Text written onto a page, in points from the bottom left corner, for work that is supposed
    /// to be visible.
    /// </summary>
    /// <param name="texts">The text.</param>
    /// <param name="lines">Straight lines (table rules) as (start, end) pairs.</param>
    /// <param name="color">Colour of text and lines. Null is black.</param>
    public void Draw(int index, IEnumerable<TextLine> texts,
        IEnumerable<(PdfPoint, PdfPoint)>? lines = null, Rgba? color = null)
        => PdfiumThread.Run(() =>
        {
            LoadedPage? page = Page(index);
            if (page is null)
            {
                return;
            }
            Rgba ink = color ?? Rgba.Black;
            (uint r, uint g, uint b, uint a) = ink.Bytes;
            foreach ((string text, PdfPoint baseline, double size, bool bold) in texts)
            {
                nint obj = Native.FPDFPageObj_NewTextObj(Handle, bold ? "Helvetica-Bold" : "Helvetica",
                    (float)size);
                if (obj == 0)
                {
                    continue;
                }
                Native.FPDFText_SetText(obj, text);
                Native.FPDFPageObj_SetFillColor(obj, r, g, b, a);
                Native.FPDFPageObj_Transform(obj, 1, 0, 0, 1, baseline.X, baseline.Y);
                Native.FPDFPage_InsertObject(page.Handle, obj);
            }
            foreach ((PdfPoint start, PdfPoint end) in lines ?? [])
            {
                nint path = Native.FPDFPageObj_CreateNewPath((float)start.X, (float)start.Y);
                if (path == 0)
                {
                    continue;
                }
                Native.FPDFPath_LineTo(path, (float)end.X, (float)end.Y);
                Native.FPDFPageObj_SetStrokeColor(path, r, g, b, a);
                Native.FPDFPageObj_SetStrokeWidth(path, 0.8f);
                // Draw mode 0 is no fill, and a true second argument means the path is stroked.
                Native.FPDFPath_SetDrawMode(path, 0, 1);
                Native.FPDFPage_InsertObject(page.Handle, path);
            }
            Native.FPDFPage_GenerateContent(page.Handle);
            // The next read has to be of the page as it is now.
            ReloadPage(index);
        });

    /// <summary>Annotations and form fields merged into every page's content.</summary>
    public void Flatten()
        => PdfiumThread.Run(() =>
        {
            // The focused field is released before its widget goes.
            FormFill? form = Form;
            if (form is not null)
            {
                KeepingPages(() => Native.FORM_ForceToKillFocus(form.Handle));
            }
            int count = Native.FPDF_GetPageCount(Handle);
            for (int i = 0; i < count; i++)
            {
                // Every page is loaded in turn; the cache trims behind this loop because nothing
                // else is in use.
                if (Page(i) is { } page)
                {
                    Native.FPDFPage_Flatten(page.Handle, Native.FLAT_NORMALDISPLAY);
                }
            }
            // Flattening changes page contents, so the pages already loaded are dropped.
            PagesChanged();
        });

    // ---- annotations ------------------------------------------------------

    /// <summary>Adds a markup to a page. False when there was nothing to add or pdfium refused.</summary>
    public bool Add(Markup markup, int index, StampContent? content = null)
    {
        bool added = PdfiumThread.Run(() =>
        {
            if (Page(index) is not { } page)
            {
                return false;
            }
            return markup.Type switch
            {
                Markup.Kind.Highlight or Markup.Kind.Underline or Markup.Kind.Strikeout
                    => AddTextMarkup(markup, page),
                Markup.Kind.Ink or Markup.Kind.Line or Markup.Kind.Arrow => AddInk(markup, page),
                Markup.Kind.Rectangle or Markup.Kind.Oval => AddShape(markup, page),
                Markup.Kind.Note => AddNote(markup, page),
                _ => content is not null && AddStamp(markup, content, page),
            };
        });
        if (added)
        {
            // Run only after the annotation is in, outside the lambda that created it.
            FinishEditing(index);
        }
        return added;
    }

    /// <summary>
    /// The page's visible annotations, links, popups and form widgets left out.
    /// </summary>
    public unsafe List<PageAnnotation> Annotations(int index)
        => WithPage(index, page =>
        {
            var annotations = new List<PageAnnotation>();
            int count = Math.Max(Native.FPDFPage_GetAnnotCount(page.Handle), 0);
            for (int i = 0; i < count; i++)
            {
                nint annot = Native.FPDFPage_GetAnnot(page.Handle, i);
                if (annot == 0)
                {
                    continue;
                }
                try
                {
                    int subtype = Native.FPDFAnnot_GetSubtype(annot);
                    // Link, popup, widget and XFA widget.
                    if (subtype is 2 or 16 or 20 or 27)
                    {
                        continue;
                    }
                    int flags = Native.FPDFAnnot_GetFlags(annot);
                    // Invisible or hidden.
                    if ((flags & 3) != 0)
                    {
                        continue;
                    }
                    FS_RECTF rect;
                    if (Native.FPDFAnnot_GetRect(annot, &rect) == 0)
                    {
                        continue;
                    }
                    string json = AnnotString(annot, MarkupKey);
                    string contents = AnnotString(annot, "Contents");
                    // Read-only or locked.
                    annotations.Add(new PageAnnotation(i, subtype,
                        PdfRect.FromEdges(rect.Left, rect.Bottom, rect.Right, rect.Top),
                        Markup.FromJson(json), contents, (flags & 192) != 0));
                }
                finally
                {
                    Native.FPDFPage_CloseAnnot(annot);
                }
            }
            return annotations;
        }) ?? [];

    public void RemoveAnnotation(int index, int annotation)
    {
        if (WithPage(index, page => Native.FPDFPage_RemoveAnnot(page.Handle, annotation) != 0))
        {
            FinishEditing(index);
        }
    }

    public unsafe void MoveAnnotation(int index, int annotation, PdfRect rect)
    {
        bool moved = WithPage(index, page =>
        {
            nint annot = Native.FPDFPage_GetAnnot(page.Handle, annotation);
            if (annot == 0)
            {
                return false;
            }
            try
            {
                FS_RECTF current;
                if (Native.FPDFAnnot_GetRect(annot, &current) == 0)
                {
                    return false;
                }
                PdfRect old = PdfRect.FromEdges(current.Left, current.Bottom, current.Right, current.Top);
                int subtype = Native.FPDFAnnot_GetSubtype(annot);
                // Ink keeps its strokes in the annotation itself, so they are moved with it.
                if (subtype == Native.FPDF_ANNOT_INK)
                {
                    MapInkList(annot, old, rect);
                }
                FS_RECTF target = ToRectF(rect);
                Native.FPDFAnnot_SetRect(annot, &target);
                // Squares and circles lose their old appearance and are drawn from the rectangle.
                if (subtype is Native.FPDF_ANNOT_SQUARE or Native.FPDF_ANNOT_CIRCLE)
                {
                    Native.FPDFAnnot_SetAP(annot, 0, null);
                }
                if (Markup.FromJson(AnnotString(annot, MarkupKey)) is { } markup)
                {
                    // The stored markup is moved by the same mapping so it stays in step with the
                    // rectangle.
                    Markup mapped = markup.Mapped(old, rect);
                    Native.FPDFAnnot_SetStringValue(annot, MarkupKey, mapped.Json);
                    // The redaction look holds absolute coordinates, so it is redrawn from the
                    // mapped rectangles.
                    if (mapped.Type == Markup.Kind.Redact)
                    {
                        SetRedactionLook(annot, mapped);
                    }
                }
                return true;
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
        });
        if (moved)
        {
            FinishEditing(index);
        }
    }

    /// <summary>
    /// A new colour for a square, circle or text markup. False for any other kind of annotation.
    /// </summary>
    public bool RecolorAnnotation(int index, int annotation, Rgba color)
    {
        bool recolored = WithPage(index, page =>
        {
            nint annot = Native.FPDFPage_GetAnnot(page.Handle, annotation);
            if (annot == 0)
            {
                return false;
            }
            try
            {
                int subtype = Native.FPDFAnnot_GetSubtype(annot);
                // Only squares and circles (5, 6) and the text markups, highlight to strikeout (9
                // to 12), are recoloured.
                if (subtype is not (Native.FPDF_ANNOT_SQUARE or Native.FPDF_ANNOT_CIRCLE or (>= 9 and <= 12)))
                {
                    return false;
                }
                Markup? markup = Markup.FromJson(AnnotString(annot, MarkupKey));
                // Redaction marks keep their standard look: the colours say what each mark means.
                if (markup?.Type == Markup.Kind.Redact)
                {
                    return false;
                }
                // The old appearance is cleared so the new colour is drawn rather than the stored
                // picture.
                Native.FPDFAnnot_SetAP(annot, 0, null);
                SetColor(annot, color);
                if (markup is not null)
                {
                    Native.FPDFAnnot_SetStringValue(annot, MarkupKey, (markup with { Color = color }).Json);
                }
                return true;
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
        });
        if (recolored)
        {
            FinishEditing(index);
        }
        return recolored;
    }

    private void FinishEditing(int index)
        => PdfiumThread.Run(() =>
        {
            // A tiny render makes pdfium generate the changed appearance before the page is
            // dropped.
            Render(index, new PdfRect(0, 0, 2, 2), 1);
            ReloadPage(index);
        });

    private static unsafe string AnnotString(nint annot, string key)
        => PdfiumThread.ReadWideBytes((buffer, length)
            => Native.FPDFAnnot_GetStringValue(annot, key, (ushort*)buffer, length));

    private static FS_RECTF ToRectF(PdfRect rect)
        => new FS_RECTF
        {
            Left = (float)rect.MinX,
            Top = (float)rect.MaxY,
            Right = (float)rect.MaxX,
            Bottom = (float)rect.MinY,
        };

    /// <summary>Rectangle, print flag, a unique name, the modification date and the markup itself.</summary>
    private static unsafe void Configure(nint annot, Markup markup, PdfRect rect)
    {
        FS_RECTF bounds = ToRectF(rect);
        Native.FPDFAnnot_SetRect(annot, &bounds);
        // 4 is the print flag, so the markup also comes out on paper.
        Native.FPDFAnnot_SetFlags(annot, 4);
        // A fresh name on every call, so no two markups added share one.
        Native.FPDFAnnot_SetStringValue(annot, "NM", Guid.NewGuid().ToString().ToUpperInvariant());
        Native.FPDFAnnot_SetStringValue(annot, "M", PdfDate(DateTimeOffset.Now));
        Native.FPDFAnnot_SetStringValue(annot, MarkupKey, markup.Json);
    }

    /// <summary><paramref name="type"/> 0 is the colour, 1 the interior colour.</summary>
    private static void SetColor(nint annot, Rgba color, int type = Native.FPDFANNOT_COLORTYPE_Color)
    {
        (uint r, uint g, uint b, uint a) = color.Bytes;
        Native.FPDFAnnot_SetColor(annot, type, r, g, b, a);
    }

    private static unsafe bool AddTextMarkup(Markup markup, LoadedPage page)
    {
        int subtype = markup.Type switch
        {
            Markup.Kind.Underline => 10,
            Markup.Kind.Strikeout => 12,
            _ => 9,
        };
        if (markup.Rects.Count == 0)
        {
            return false;
        }
        nint annot = Native.FPDFPage_CreateAnnot(page.Handle, subtype);
        if (annot == 0)
        {
            return false;
        }
        try
        {
            Configure(annot, markup, markup.Bounds);
            SetColor(annot, markup.Color);
            foreach (PdfRect rect in markup.Rects)
            {
                var quad = new FS_QUADPOINTSF
                {
                    X1 = (float)rect.MinX, Y1 = (float)rect.MaxY,
                    X2 = (float)rect.MaxX, Y2 = (float)rect.MaxY,
                    X3 = (float)rect.MinX, Y3 = (float)rect.MinY,
                    X4 = (float)rect.MaxX, Y4 = (float)rect.MinY,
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

    private static unsafe bool AddInk(Markup markup, LoadedPage page)
    {
        if (markup.Strokes.Count == 0)
        {
            return false;
        }
        nint annot = Native.FPDFPage_CreateAnnot(page.Handle, Native.FPDF_ANNOT_INK);
        if (annot == 0)
        {
            return false;
        }
        try
        {
            Configure(annot, markup, markup.Bounds);
            SetColor(annot, markup.Color);
            // Horizontal and vertical corner radii are 0; only the width is set.
            Native.FPDFAnnot_SetBorder(annot, 0f, 0f, (float)markup.LineWidth);
            var drawing = new InkDrawing(markup);
            foreach (var stroke in drawing.InkList)
            {
                FS_POINTF[] points = stroke.Select(p => new FS_POINTF((float)p.X, (float)p.Y)).ToArray();
                fixed (FS_POINTF* data = points)
                {
                    Native.FPDFAnnot_AddInkStroke(annot, data, (nuint)points.Length);
                }
            }
            foreach (VectorPath path in drawing.Paths)
            {
                // The strokes are drawn at the markup's width, not a path's standard one.
                nint obj = MakePathObject(path with { LineWidth = markup.LineWidth }, markup.Color, markup.LineWidth);
                if (obj != 0)
                {
                    Native.FPDFAnnot_AppendObject(annot, obj);
                }
            }
            return true;
        }
        finally
        {
            Native.FPDFPage_CloseAnnot(annot);
        }
    }

    private static bool AddShape(Markup markup, LoadedPage page)
    {
        if (markup.Rects.Count == 0)
        {
            return false;
        }
        // Circle or square.
        nint annot = Native.FPDFPage_CreateAnnot(page.Handle, markup.Type == Markup.Kind.Oval ? Native.FPDF_ANNOT_CIRCLE : Native.FPDF_ANNOT_SQUARE);
        if (annot == 0)
        {
            return false;
        }
        try
        {
            Configure(annot, markup, markup.Rects[0]);
            SetColor(annot, markup.Color);
            if (markup.Fill is { } fill)
            {
                SetColor(annot, fill, 1);
            }
            Native.FPDFAnnot_SetBorder(annot, 0f, 0f, (float)markup.LineWidth);
            return true;
        }
        finally
        {
            Native.FPDFPage_CloseAnnot(annot);
        }
    }

    private static bool AddNote(Markup markup, LoadedPage page)
    {
        if (markup.Rects.Count == 0)
        {
            return false;
        }
        // 1 is a text, or note, annotation.
        nint annot = Native.FPDFPage_CreateAnnot(page.Handle, Native.FPDF_ANNOT_TEXT);
        if (annot == 0)
        {
            return false;
        }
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
    /// A stamp drawn from its content: lines of text, vector art and a picture, all laid out in
    /// display space and mapped onto the page.
    /// </summary>
    private unsafe bool AddStamp(Markup markup, StampContent content, LoadedPage page)
    {
        if (markup.Rects.Count == 0)
        {
            return false;
        }
        // 13 is a stamp.
        nint annot = Native.FPDFPage_CreateAnnot(page.Handle, Native.FPDF_ANNOT_STAMP);
        if (annot == 0)
        {
            return false;
        }
        nint font = 0;
        try
        {
            Configure(annot, markup, markup.Rects[0]);
            if (markup.Text.Length > 0)
            {
                Native.FPDFAnnot_SetStringValue(annot, "Contents", markup.Text);
            }
            PageGeometry geometry = page.Geometry;
            (uint r, uint g, uint b, uint a) = markup.Color.Bytes;
            if (content.Font is { } fontData)
            {
                fixed (byte* data = fontData)
                {
                    // Font type 2 is TrueType, and 1 marks it as a CID font, which allows
                    // characters outside a single-byte encoding.
                    font = Native.FPDFText_LoadFont(Handle, data, (uint)fontData.Length, Native.FPDF_FONT_TRUETYPE, 1);
                }
            }
            foreach (StampContent.Line line in content.Lines)
            {
                if (line.Text.Length == 0)
                {
                    continue;
                }
                nint text = font != 0
                    ? Native.FPDFPageObj_CreateTextObj(Handle, font, (float)markup.FontSize)
                    : Native.FPDFPageObj_NewTextObj(Handle, "Helvetica", (float)markup.FontSize);
                if (text == 0)
                {
                    continue;
                }
                Native.FPDFText_SetText(text, line.Text);
                Native.FPDFPageObj_SetFillColor(text, r, g, b, a);
                // The text's own axes, one step along and one step up in display space, mapped
                // onto the page, so that it reads upright however the page is rotated.
                PdfPoint origin = geometry.ToPage(line.Baseline);
                PdfPoint along = geometry.ToPage(line.Baseline.Offset(1, 0));
                // One unit up on the page is one unit toward the top of the display, where display
                // y grows downward.
                PdfPoint up = geometry.ToPage(line.Baseline.Offset(0, -1));
                Native.FPDFPageObj_Transform(text, along.X - origin.X, along.Y - origin.Y,
                    up.X - origin.X, up.Y - origin.Y, origin.X, origin.Y);
                Native.FPDFAnnot_AppendObject(annot, text);
            }
            foreach (VectorPath art in content.Art)
            {
                nint path = MakePathObject(art.Mapped(geometry.ToPage), markup.Color, art.LineWidth);
                if (path != 0)
                {
                    Native.FPDFAnnot_AppendObject(annot, path);
                }
            }
            if (content.Image is { } image)
            {
                nint picture = Native.FPDFPageObj_NewImageObj(Handle);
                if (picture != 0)
                {
                    bool set;
                    fixed (byte* data = image.Data)
                    {
                        nint bitmap = Native.FPDFBitmap_CreateEx(image.Width, image.Height, Native.FPDFBitmap_BGRA, data, image.Stride);
                        // Null and 0 are passed for the page list, as the stamp's picture is not
                        // tied to any page.
                        set = bitmap != 0 && Native.FPDFImageObj_SetBitmap(null, 0, picture, bitmap) != 0;
                        if (bitmap != 0)
                        {
                            Native.FPDFBitmap_Destroy(bitmap);
                        }
                    }
                    if (set)
                    {
                        // The picture's unit square, corner by corner; display space grows downward.
                        PdfRect place = content.ImageRect;
                        // The display rect's bottom edge is its MaxY, because display y grows
                        // downward.
                        PdfPoint bottomLeft = geometry.ToPage(new PdfPoint(place.MinX, place.MaxY));
                        PdfPoint bottomRight = geometry.ToPage(new PdfPoint(place.MaxX, place.MaxY));
                        PdfPoint topLeft = geometry.ToPage(new PdfPoint(place.MinX, place.MinY));
                        Native.FPDFImageObj_SetMatrix(picture, bottomRight.X - bottomLeft.X,
                            bottomRight.Y - bottomLeft.Y, topLeft.X - bottomLeft.X, topLeft.Y - bottomLeft.Y,
                            bottomLeft.X, bottomLeft.Y);
                        Native.FPDFAnnot_AppendObject(annot, picture);
                    }
                    else
                    {
                        Native.FPDFPageObj_Destroy(picture);
                    }
                }
            }
            return true;
        }
        finally
        {
            // The loaded font is closed only after all the stamp's text objects have been made
            // from it.
            if (font != 0)
            {
                Native.FPDFFont_Close(font);
            }
            Native.FPDFPage_CloseAnnot(annot);
        }
    }

    /// <summary>
    /// A pdfium path object for <paramref name="path"/>, filled or stroked with round joins and
    /// caps. 0 when the path does not start with a move.
    /// </summary>
    internal static nint MakePathObject(VectorPath path, Rgba color, double lineWidth)
    {
        // A path that is empty or does not begin with a move has nowhere to start, so no object is
        // made.
        if (path.Elements.Count == 0 || path.Elements[0].Type != PathElement.Kind.Move)
        {
            return 0;
        }
        PdfPoint start = path.Elements[0].P1;
        nint obj = Native.FPDFPageObj_CreateNewPath((float)start.X, (float)start.Y);
        if (obj == 0)
        {
            return 0;
        }
        foreach (PathElement element in path.Elements.Skip(1))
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
                    Native.FPDFPath_BezierTo(obj, (float)element.P1.X, (float)element.P1.Y,
                        (float)element.P2.X, (float)element.P2.Y, (float)element.P3.X, (float)element.P3.Y);
                    break;
                case PathElement.Kind.Close:
                    Native.FPDFPath_Close(obj);
                    break;
            }
        }
        (uint r, uint g, uint b, uint a) = color.Bytes;
        if (path.Filled)
        {
            Native.FPDFPageObj_SetFillColor(obj, r, g, b, a);
            // Winding fill, no stroke.
            Native.FPDFPath_SetDrawMode(obj, 2, 0);
        }
        else
        {
            Native.FPDFPageObj_SetStrokeColor(obj, r, g, b, a);
            // A path with its own width keeps it; a zero or negative width falls back to the given
            // one.
            Native.FPDFPageObj_SetStrokeWidth(obj, (float)(path.LineWidth > 0 ? path.LineWidth : lineWidth));
            // 1 is round for both the join and the cap.
            Native.FPDFPageObj_SetLineJoin(obj, 1);
            Native.FPDFPageObj_SetLineCap(obj, 1);
            Native.FPDFPath_SetDrawMode(obj, 0, 1);
        }
        return obj;
    }

    /// <summary>An ink annotation's strokes moved and scaled from <paramref name="old"/> to <paramref name="new"/>.</summary>
    private static unsafe void MapInkList(nint annot, PdfRect old, PdfRect @new)
    {
        // A rectangle with no width or height cannot be mapped from, and the strokes are left as
        // they are.
        if (old.Width <= 0 || old.Height <= 0)
        {
            return;
        }
        uint count = Native.FPDFAnnot_GetInkListCount(annot);
        if (count == 0)
        {
            return;
        }
        var strokes = new List<FS_POINTF[]>();
        for (uint i = 0; i < count; i++)
        {
            // Called with no buffer first to learn the point count, then again to fill a buffer of
            // that size.
            uint length = Native.FPDFAnnot_GetInkListPath(annot, i, null, 0);
            var points = new FS_POINTF[(int)length];
            fixed (FS_POINTF* buffer = points)
            {
                Native.FPDFAnnot_GetInkListPath(annot, i, buffer, length);
            }
            // A point halfway across the old rect lands halfway across the new one, so a rect
            // twice as wide doubles the distance from its left edge.
            strokes.Add(points.Select(p => new FS_POINTF(
                (float)(@new.MinX + (p.X - old.MinX) * @new.Width / old.Width),
                (float)(@new.MinY + (p.Y - old.MinY) * @new.Height / old.Height))).ToArray());
        }
        // All strokes are read before any are removed, since removal clears the whole ink list.
        Native.FPDFAnnot_RemoveInkList(annot);
        foreach (FS_POINTF[] stroke in strokes)
        {
            fixed (FS_POINTF* points = stroke)
            {
                Native.FPDFAnnot_AddInkStroke(annot, points, (nuint)stroke.Length);
            }
        }
    }

    /// <summary>A date in PDF's own format, D:YYYYMMDDHHmmSS+HH'mm'.</summary>
    public static string PdfDate(DateTimeOffset date)
    {
        TimeSpan offset = date.Offset;
        // A zero offset is written with a plus sign.
        string sign = offset >= TimeSpan.Zero ? "+" : "-";
        // Hours and minutes are written as absolute values after the sign, so -05:30 gives
        // -05'30'.
        return $"D:{date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}{sign}{Math.Abs(offset.Hours):00}'{Math.Abs(offset.Minutes):00}'";
    }

    // ---- text and search --------------------------------------------------

    public int CharacterCount(int page)
        => WithPage(page, p =>
        {
            nint text = p.Text;
            return text == 0 ? 0 : Native.FPDFText_CountChars(text);
        });

    /// <summary>
    /// Which character the point is over. Null is the margin, which must not count as "the first
    /// character" or every right-click in the middle of nowhere reads as being in some text.
    /// <paramref name="tolerance"/> is in points.
    /// </summary>
    public int? CharacterIndex(int page, PdfPoint point, double tolerance = 4)
        => WithPage(page, p =>
        {
            nint text = p.Text;
            if (text == 0)
            {
                return (int?)null;
            }
            int index = Native.FPDFText_GetCharIndexAtPos(text, point.X, point.Y, tolerance, tolerance);
            return index < 0 ? (int?)null : index;
        });

    /// <summary>
    /// The nearest character, looked for with ever wider tolerances, for a selection that was
    /// dragged over ground that holds no character exactly.
    /// </summary>
    public int? NearestCharacterIndex(int page, PdfPoint point)
    {
        foreach (double tolerance in new double[] { 4, 16, 48, 200 })
        {
            if (CharacterIndex(page, point, tolerance) is { } index)
            {
                return index;
            }
        }
        return null;
    }

    /// <summary>
    /// Union of the characters' boxes, merged when they are on the same line, so a selection
    /// asks for one rectangle per line rather than one per character. Characters pdfium didn't
    /// record a box for (zero-size ones) are skipped entirely rather than merged in: folding a
    /// (0,0,0,0) box in stretches the union back to the origin.
    /// </summary>
    public unsafe List<PdfRect> TextRects(int page, CharRange range)
    {
        if (range.IsEmpty)
        {
            return [];
        }
        return WithPage(page, p =>
        {
            var rects = new List<PdfRect>();
            nint text = p.Text;
            if (text == 0)
            {
                return rects;
            }
            int total = Native.FPDFText_CountChars(text);
            PdfRect current = PdfRect.Null;
            for (int i = range.Start; i < range.End && i < total; i++)
            {
                FS_RECTF box;
                if (Native.FPDFText_GetLooseCharBox(text, i, &box) == 0)
                {
                    continue;
                }
                var rect = PdfRect.FromEdges(box.Left, box.Bottom, box.Right, box.Top);
                // A box empty in both directions holds no place on the page and is left out.
                if (rect.Width <= 0 && rect.Height <= 0)
                {
                    continue;
                }
                // Same line if the boxes overlap vertically for most of the smaller one and are
                // not far apart horizontally. Anything else starts a new rectangle.
                double overlap = Math.Min(current.MaxY, rect.MaxY) - Math.Max(current.MinY, rect.MinY);
                // A gap is positive only when the boxes are apart horizontally, whichever side the
                // new box is on.
                double gap = Math.Max(rect.MinX - current.MaxX, current.MinX - rect.MaxX);
                // Overlap of half the smaller box's height and a gap under twice the larger height
                // keeps a character on the current line; a Null current always starts a new one.
                if (!current.IsNull && overlap >= Math.Min(current.Height, rect.Height) * 0.5
                    && gap < Math.Max(current.Height, rect.Height) * 2)
                {
                    current = current.Union(rect);
                }
                else
                {
                    if (!current.IsNull)
                    {
                        rects.Add(current);
                    }
                    current = rect;
                }
            }
            if (!current.IsNull)
            {
                rects.Add(current);
            }
            return rects;
        }) ?? [];
    }

    /// <summary>The characters in a range, as one string, for copying.</summary>
    public unsafe string Text(int page, CharRange range)
    {
        if (range.IsEmpty)
        {
            return "";
        }
        return WithPage(page, p =>
        {
            nint text = p.Text;
            if (text == 0)
            {
                return "";
            }
            // One more slot than characters, for the terminating zero pdfium writes.
            var buffer = new ushort[range.Count + 1];
            int written;
            fixed (ushort* data = buffer)
            {
                written = Native.FPDFText_GetText(text, range.Start, range.Count, data);
            }
            // The count includes the terminating zero.
            if (written <= 1)
            {
                return "";
            }
            var chars = new char[written - 1];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)buffer[i];
            }
            return new string(chars);
        }) ?? "";
    }

    /// <summary>A whole page's text, with the page's own line breaks in it.</summary>
    public string PageText(int page) => Text(page, new CharRange(0, CharacterCount(page)));

    /// <summary>
    /// The word around a character, for a double click. On something that is not part of a word,
    /// that character alone.
    /// </summary>
    public CharRange WordRange(int page, int character)
        => WithPage(page, p =>
        {
            nint text = p.Text;
            if (text == 0)
            {
                return new CharRange(character, 1);
            }
            int count = Native.FPDFText_CountChars(text);
            if (!IsWordCharacter(character, text, count))
            {
                // A non-word character gives a range of one, or of none when the index is at or
                // past the end.
                return new CharRange(character, Math.Min(character + 1, count) - character);
            }
            int start = character;
            int end = character + 1;
            while (IsWordCharacter(start - 1, text, count))
            {
                start--;
            }
            while (IsWordCharacter(end, text, count))
            {
                end++;
            }
            return CharRange.FromBounds(start, end);
        });

    /// <summary>
    /// Letters, digits, combining marks, hyphens and underscores: what a word keeps together.
    /// </summary>
    private static bool IsWordCharacter(int i, nint text, int count)
    {
        if (i < 0 || i >= count)
        {
            return false;
        }
        uint u = Native.FPDFText_GetUnicode(text, i);
        if (u == '-' || u == '_')
        {
            return true;
        }
        // Values that cannot be a Rune are treated as not part of a word, since the Rune
        // constructor would throw on them.
        if (u > 0x10FFFF || u is >= 0xD800 and <= 0xDFFF)
        {
            return false;
        }
        var rune = new Rune(u);
        UnicodeCategory category = Rune.GetUnicodeCategory(rune);
        return Rune.IsLetterOrDigit(rune)
            || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
    }

    /// <summary>Matches on one page.</summary>
    public unsafe List<CharRange> Search(string query, int page = 0, bool matchCase = false, bool wholeWord = false)
    {
        if (string.IsNullOrEmpty(query))
        {
            return [];
        }
        return WithPage(page, p =>
        {
            var found = new List<CharRange>();
            nint text = p.Text;
            if (text == 0)
            {
                return found;
            }
            uint flags = 0;
            // 1 is the match-case bit and 2 whole-word, in PDFium's own flag words.
            if (matchCase)
            {
                flags |= Native.FPDF_MATCHCASE;
            }
            if (wholeWord)
            {
                flags |= Native.FPDF_MATCHWHOLEWORD;
            }
            nint search = Native.FPDFText_FindStart(text, query, flags, 0);
            if (search == 0)
            {
                return found;
            }
            try
            {
                // Each match's start index and length are read before the next FindNext moves on.
                while (Native.FPDFText_FindNext(search) != 0)
                {
                    int index = Native.FPDFText_GetSchResultIndex(search);
                    int length = Native.FPDFText_GetSchCount(search);
                    if (length > 0)
                    {
                        found.Add(new CharRange(index, length));
                    }
                    // A single-letter query on a long page would otherwise produce thousands of
                    // highlights.
                    if (found.Count > 5000)
                    {
                        break;
                    }
                }
            }
            finally
            {
                Native.FPDFText_FindClose(search);
            }
            return found;
        }) ?? [];
    }

    // ---- links and outlines ------------------------------------------------

    public unsafe LinkTarget? Link(int page, PdfPoint point)
        => WithPage(page, p =>
        {
            nint link = Native.FPDFLink_GetLinkAtPoint(p.Handle, point.X, point.Y);
            if (link == 0)
            {
                return (LinkTarget?)null;
            }
            nint dest = Native.FPDFLink_GetDest(Handle, link);
            if (dest != 0)
            {
                int index = Native.FPDFDest_GetDestPageIndex(Handle, dest);
                // A destination whose page index pdfium cannot resolve counts as no link.
                return index < 0 ? null : new LinkTarget.ToPage(index);
            }
            nint action = Native.FPDFLink_GetAction(link);
            if (action == 0)
            {
                return null;
            }
            switch (Native.FPDFAction_GetType(action))
            {
                // PDFACTION_GOTO
                case Native.PDFACTION_GOTO:
                {
                    dest = Native.FPDFAction_GetDest(Handle, action);
                    if (dest == 0)
                    {
                        return null;
                    }
                    int index = Native.FPDFDest_GetDestPageIndex(Handle, dest);
                    return index < 0 ? (LinkTarget?)null : new LinkTarget.ToPage(index);
                }
                // PDFACTION_URI
                case Native.PDFACTION_URI:
                {
                    string uri = PdfiumThread.ReadBytes((buffer, length)
                        => Native.FPDFAction_GetURIPath(Handle, action, (void*)buffer, length));
                    // Only absolute URIs are returned; a relative or malformed one gives no
                    // target.
                    return Uri.TryCreate(uri.Trim(), UriKind.Absolute, out Uri? url)
                        ? new LinkTarget.ToUrl(url)
                        : (LinkTarget?)null;
                }
                default:
                    // Launch, embedded and remote GoTo: not something the program follows.
                    return null;
            }
        });

    public List<OutlineItem> Outline()
        => PdfiumThread.Run(() =>
        {
            var total = 0;
            return OutlinePart(0, depth: 0, ref total);
        });

    private unsafe List<OutlineItem> OutlinePart(nint parent, int depth, ref int total)
    {
        var items = new List<OutlineItem>();
        // Nesting past 12 levels, more than 2000 children of one parent or 20000 items overall is
        // cut off, so a cyclic or huge outline still ends.
        if (depth >= 12)
        {
            return items;
        }
        nint child = Native.FPDFBookmark_GetFirstChild(Handle, parent);
        while (child != 0 && items.Count < 2000 && total < 20000)
        {
            total++;
            nint current = child;
            string title = PdfiumThread.ReadWideBytes((buffer, length)
                => Native.FPDFBookmark_GetTitle(current, (void*)buffer, length));
            int? page = null;
            nint dest = Native.FPDFBookmark_GetDest(Handle, current);
            if (dest == 0)
            {
                nint action = Native.FPDFBookmark_GetAction(current);
                if (action != 0)
                {
                    dest = Native.FPDFAction_GetDest(Handle, action);
                }
            }
            if (dest != 0)
            {
                int index = Native.FPDFDest_GetDestPageIndex(Handle, dest);
                if (index >= 0)
                {
                    page = index;
                }
            }
            // The child list is read before moving to the sibling, with the shared running total.
            items.Add(new OutlineItem(title, page, OutlinePart(current, depth + 1, ref total)));
            child = Native.FPDFBookmark_GetNextSibling(Handle, current);
        }
        return items;
    }

    // ---- redaction marks ----------------------------------------------------

    /// <summary>Every mark on the document, ready to apply.</summary>
    public List<RedactionArea> RedactionMarks()
    {
        var areas = new List<RedactionArea>();
        int count = PageCount;
        for (int index = 0; index < count; index++)
        {
            List<PdfRect> rects = WithPage(index, page =>
            {
                var collected = new List<PdfRect>();
                int annotationCount = Math.Max(Native.FPDFPage_GetAnnotCount(page.Handle), 0);
                for (int i = 0; i < annotationCount; i++)
                {
                    nint annot = Native.FPDFPage_GetAnnot(page.Handle, i);
                    if (annot == 0)
                    {
                        continue;
                    }
                    try
                    {
                        // The same test as MarkIndexes, so marks listed here and marks removed
                        // there agree.
                        if (IsRedactionMark(annot))
                        {
                            collected.AddRange(MarkRects(annot));
                        }
                    }
                    finally
                    {
                        Native.FPDFPage_CloseAnnot(annot);
                    }
                }
                return collected;
            }) ?? [];
            areas.AddRange(rects.Select(rect => new RedactionArea(index, rect)));
        }
        return areas;
    }

    /// <summary>Whether any page carries one of our redaction mark annotations.</summary>
    public bool HasRedactionMarks
    {
        get
        {
            int count = PageCount;
            for (int index = 0; index < count; index++)
            {
                if (MarkIndexes(index).Count > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Indexes of the mark annotations on one page, in page order.</summary>
    private List<int> MarkIndexes(int index)
        => WithPage(index, page =>
        {
            var indexes = new List<int>();
            int count = Math.Max(Native.FPDFPage_GetAnnotCount(page.Handle), 0);
            for (int i = 0; i < count; i++)
            {
                nint annot = Native.FPDFPage_GetAnnot(page.Handle, i);
                if (annot == 0)
                {
                    continue;
                }
                try
                {
                    if (IsRedactionMark(annot))
                    {
                        indexes.Add(i);
                    }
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
        if (markup.Type != Markup.Kind.Redact || markup.Rects.Count == 0)
        {
            return false;
        }
        bool added = PdfiumThread.Run(() =>
        {
            if (Page(index) is not { } page)
            {
                return false;
            }
            nint annot = Native.FPDFPage_CreateAnnot(page.Handle, Native.FPDF_ANNOT_SQUARE);
            if (annot == 0)
            {
                return false;
            }
            try
            {
                Configure(annot, markup, markup.Bounds);
                SetColor(annot, markup.Color);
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
        {
            FinishEditing(index);
        }
        return added;
    }

    /// <summary>Deletes every mark annotation without redacting anything.</summary>
    public void RemoveRedactionMarks()
    {
        int count = PageCount;
        for (int index = 0; index < count; index++)
        {
            List<int> marks = MarkIndexes(index);
            if (marks.Count == 0)
            {
                continue;
            }
            WithPage(index, page =>
            {
                // Removing from the highest index down keeps the remaining collected positions
                // valid.
                for (int i = marks.Count - 1; i >= 0; i--)
                {
                    Native.FPDFPage_RemoveAnnot(page.Handle, marks[i]);
                }
            });
            FinishEditing(index);
        }
    }

    /// <summary>The document bytes without our mark annotations.</summary>
    public static byte[] WithoutRedactionMarks(byte[] data, string? password = null)
    {
        using var document = new PdfDocument(data, password);
        // With no marks, the same array comes back, not a copy.
        if (!document.HasRedactionMarks)
        {
            return data;
        }
        document.RemoveRedactionMarks();
        return document.Data();
    }

    /// <summary>Whether an annotation is one of our redaction marks.</summary>
    internal static bool IsRedactionMark(nint annot)
        => Native.FPDFAnnot_GetSubtype(annot) == Native.FPDF_ANNOT_REDACT
            || Markup.FromJson(AnnotString(annot, MarkupKey))?.Type == Markup.Kind.Redact;

    /// <summary>The rectangles a redaction mark covers.</summary>
    internal static unsafe List<PdfRect> MarkRects(nint annot)
    {
        Markup? markup = Markup.FromJson(AnnotString(annot, MarkupKey));
        // Rectangles stored in our markup win over the annotation's own geometry.
        if (markup is { Type: Markup.Kind.Redact, Rects.Count: > 0 })
        {
            return markup.Rects.Where(r => r.Width > 0 && r.Height > 0).ToList();
        }
        var rects = new List<PdfRect>();
        // Otherwise, each quad becomes its bounding box, whatever the corner order.
        int quadCount = (int)Native.FPDFAnnot_CountAttachmentPoints(annot);
        for (int i = 0; i < quadCount; i++)
        {
            FS_QUADPOINTSF quad;
            if (Native.FPDFAnnot_GetAttachmentPoints(annot, (nuint)i, &quad) == 0)
            {
                continue;
            }
            float[] xs = [quad.X1, quad.X2, quad.X3, quad.X4];
            float[] ys = [quad.Y1, quad.Y2, quad.Y3, quad.Y4];
            rects.Add(PdfRect.FromEdges(xs.Min(), ys.Min(), xs.Max(), ys.Max()));
        }
        FS_RECTF box;
        // The annotation rect is used only when there are no quads. Its edges are sorted, so a
        // flipped rect still gives a positive size.
        if (rects.Count == 0 && Native.FPDFAnnot_GetRect(annot, &box) != 0)
        {
            rects.Add(PdfRect.FromEdges(Math.Min(box.Left, box.Right), Math.Min(box.Bottom, box.Top),
                Math.Max(box.Left, box.Right), Math.Max(box.Bottom, box.Top)));
        }
        return rects.Where(r => r.Width > 0 && r.Height > 0).ToList();
    }

    /// <summary>Draws the look of a redaction mark into its appearance stream.</summary>
    internal static void SetRedactionLook(nint annot, Markup markup)
    {
        // Colour bytes become the 0–1 values of a content stream: 255 gives 1.000 and 128 gives
        // 0.502. Invariant culture keeps '.' as the decimal separator.
        string C(double v) => (v / 255).ToString("0.000", CultureInfo.InvariantCulture);
        string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        (uint red, uint green, uint blue, _) = markup.Color.Bytes;
        var stream = new StringBuilder($"q {C(red)} {C(green)} {C(blue)} RG 1.2 w [3 2] 0 d\n");
        foreach (PdfRect rect in markup.Rects)
        {
            // The inset is half the 1.2 line width, so the dashed stroke stays inside each
            // rectangle.
            PdfRect inner = rect.Inset(0.6, 0.6);
            // Width and height are at least 0.1, so a collapsed rectangle still draws.
            stream.Append($"{F(inner.MinX)} {F(inner.MinY)} {F(Math.Max(inner.Width, 0.1))} {F(Math.Max(inner.Height, 0.1))} re S\n");
        }
        stream.Append("Q\n");
        Native.FPDFAnnot_SetAP(annot, 0, stream.ToString());
    }

    // ---- text that already exists -----------------------------------------

    /// <summary>
    /// Whether a page has any text of its own, which is the difference between a page that can
    /// be searched and selected and one that is a picture of its own text.
    /// </summary>
    public bool HasText(int index)
        => WithPage(index, page => page.Text != 0 && Native.FPDFText_CountChars(page.Text) > 0);

    /// <summary>
    /// No text at all and a picture that covers more than half the page: what a scan actually is,
    /// as opposed to a page that merely has nothing to say.
    /// </summary>
    public unsafe bool IsScanned(int index)
        => WithPage(index, page =>
        {
            if (page.Text != 0 && Native.FPDFText_CountChars(page.Text) > 0)
            {
                return false;
            }
            double pageArea = page.Geometry.Box.Width * page.Geometry.Box.Height;
            int objects = Native.FPDFPage_CountObjects(page.Handle);
            for (int i = 0; i < objects; i++)
            {
                nint obj = Native.FPDFPage_GetObject(page.Handle, i);
                if (obj == 0 || Native.FPDFPageObj_GetType(obj) != Native.FPDF_PAGEOBJ_IMAGE)
                {
                    continue;
                }
                float left, bottom, right, top;
                if (Native.FPDFPageObj_GetBounds(obj, &left, &bottom, &right, &top) != 0
                    && (double)(right - left) * (top - bottom) > pageArea * 0.5)
                {
                    return true;
                }
            }
            return false;
        });

    /// <summary>
    /// Text written under the pictures of pages that have none of their own, so that what was
    /// recognised from them is there to be searched, selected and copied rather than only shown.
    /// </summary>
    public void AddInvisibleText(IReadOnlyDictionary<int, List<RecognizedWord>> pages)
    {
        List<RecognizedWord> words = pages.Values.SelectMany(w => w)
            .Where(w => w.Text.Length > 0 && w.Height > 0).ToList();
        if (words.Count == 0)
        {
            return;
        }
        // One writer, and with it one font, for every page rather than one per page.
        using var writer = new InvisibleTextWriter(this, words);
        // Pages are written in ascending index order.
        foreach ((int index, List<RecognizedWord> onPage) in pages.OrderBy(pair => pair.Key))
        {
            writer.Add(onPage, index);
        }
    }

    // ---- editing the text that is already there ---------------------------

    /// <summary>The page's own text, grouped into blocks of lines, top to bottom.</summary>
    public List<TextBlock> TextBlocks(int index)
        => WithPage(index, page =>
        {
            nint text = page.Text;
            if (text == 0)
            {
                return new List<TextBlock>();
            }
            List<TextLayout.Glyph> glyphs = TextLayout.Glyphs(text);
            return TextLayout.Blocks(TextLayout.TopToBottom(TextLayout.Lines(glyphs),
                page.Geometry.Rotation), glyphs, index, page.Handle);
        }) ?? [];

    /// <summary>
    /// Replaces a block's text in the content stream and checks the result by reading it back.
    /// </summary>
    /// <exception cref="TextEditException">Why the edit was refused or failed.</exception>
    public TextEditResult EditText(TextBlock block, string newText, FontLibrary fonts,
        string? password = null, byte[]? source = null)
    {
        if (block.Problem is { } problem)
        {
            throw new TextEditException(TextEditException.Reason.NotEditable, problem);
        }
        // Composed form so that the characters compared later match how they are written; line
        // breaks are normalised and outer whitespace trimmed.
        string wanted = TextLayout.PlainBreaks(newText.Normalize(NormalizationForm.FormC)).Trim();
        StagedEdit staged = StageEdit(block, wanted, fonts, password, source);
        VerifyEdit(staged, block, password);
        return new TextEditResult(staged.Result, staged.Placed.Bounds, staged.Placed.SubstitutedFont);
    }

    /// <summary>
    /// Opens the edited document and checks it: the new text reads back as written, every other
    /// character on the page is still there as often as before, and nothing outside the old and
    /// new text is drawn differently.
    /// </summary>
    internal static void VerifyEdit(StagedEdit edit, TextBlock block, string? password)
    {
        // Opened from the saved bytes, so the checks see what a reader of the file would see, not
        // the trial copy in memory.
        using var result = new PdfDocument(edit.Result, password);
        // An edit that deletes all text has nothing to read back, so only the character and pixel
        // checks apply to it.
        if (edit.Wanted.Length > 0
            && TextLayout.Squeezed(result.TextOn(block.Page, edit.Placed.Baselines, block.FontSize))
                != TextLayout.Squeezed(edit.Wanted))
        {
            throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.ReadBack);
        }
        // The expected count per character is the page before, less what the old text contributed,
        // plus every non-whitespace character written; a count that reaches zero is dropped so
        // both dictionaries hold only positive entries.
        var expected = new Dictionary<int, int>(edit.CharactersBefore);
        foreach ((int character, int removed) in edit.RemovedCharacters)
        {
            expected[character] = expected.GetValueOrDefault(character) - removed;
            if (expected[character] == 0)
            {
                expected.Remove(character);
            }
        }
        foreach (Rune rune in edit.Wanted.EnumerateRunes())
        {
            if (!Rune.IsWhiteSpace(rune))
            {
                expected[rune.Value] = expected.GetValueOrDefault(rune.Value) + 1;
            }
        }
        Dictionary<int, int> actual = result.CharacterCounts(block.Page);
        // Same number of keys, and each actual count matching, means the two maps are equal, since
        // neither holds a zero.
        if (actual.Count != expected.Count
            || actual.Any(pair => expected.GetValueOrDefault(pair.Key) != pair.Value))
        {
            throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.OtherText);
        }
        double scale = edit.Scale;
        PixelBuffer? after = result.Render(block.Page, edit.PageRect, scale);
        if (after is null || result.Geometry(block.Page) is not { } geometry)
        {
            throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.NotDrawn);
        }
        // The old and the new text, with a margin, in bitmap pixels: those may differ.
        List<PdfRect> ignored = new[] { block.Bounds, edit.Placed.Bounds }
            .Where(r => !r.IsNull)
            .Select(rect =>
            {
                // The old and new text are widened by 0.6 of the font size on every side, then
                // mapped into bitmap pixels at the same scale as the before render.
                PdfRect display = geometry.ToDisplay(rect.Inset(-block.FontSize * 0.6, -block.FontSize * 0.6));
                return new PdfRect(display.MinX * scale, display.MinY * scale,
                    display.Width * scale, display.Height * scale);
            })
            .ToList();
        if (TextLayout.DifferingPixels(edit.Before, after, ignored)
            > Math.Max(24, edit.Before.Width * edit.Before.Height / 4000))
        {
            throw new TextEditException(TextEditException.Reason.VerificationFailed, TextEditProblem.OtherPixels);
        }
    }

    /// <summary>
    /// Applies an edit to a copy of the document and returns the saved result, together with what
    /// is needed to check it, without checking it.
    /// </summary>
    internal StagedEdit StageEdit(TextBlock block, string wanted, FontLibrary fonts,
        string? password, byte[]? source)
    {
        (PdfDocument trial, LocatedText located, ContentUpdate update,
            byte[] stored, ContentEdit edit) = PrepareEdit(block, password, source);
        try
        {
            PdfSize size = trial.DisplaySize(block.Page);
            // The bitmap's long side is capped near 1600 pixels and the scale at 1.5; a 612 by 792
            // page gets min(1.5, 1600/792 ≈ 2.02) = 1.5, so 918 by 1188 pixels. A page of at least
            // one point on its long side keeps the division finite.
            double scale = Math.Min(1.5, 1600 / Math.Max(Math.Max(size.Width, size.Height), 1));
            var pageRect = new PdfRect(0, 0, size.Width, size.Height);
            // Drawn before anything changes, to compare the result with.
            if (trial.Render(block.Page, pageRect, scale) is not { } before)
            {
                throw new TextEditException(TextEditException.Reason.Failed);
            }
            Dictionary<int, int> charactersBefore = trial.CharacterCounts(block.Page);
            // The new text goes down through pdfium's own generator, into the open copy.
            PlacedText placed = trial.PlaceText(block, located, wanted, fonts, edit.Clip);
            byte[] replacement = [];
            if (placed.LineCount > 0)
            {
                // Saved incrementally, so that the content pdfium generated can be told apart from
                // what was already stored.
                update = new ContentUpdate(trial.Data(incremental: true), password);
                List<byte[]> streams = update.ContentStreams(block.Page);
                if (streams.Count == 0)
                {
                    throw new TextEditException(TextEditException.Reason.Failed);
                }
                // GenerateContent has just appended the new text as the last content stream;
                // everything before it has to be the page's original content.
                replacement = streams[^1];
                streams.RemoveAt(streams.Count - 1);
                if (!ContentUpdate.JoinedEquals(streams, stored))
                {
                    throw new TextEditException(TextEditException.Reason.Failed);
                }
            }
            // With no lines placed, the replacement stays empty and the edit only removes the
            // located text objects.
            update.SetContent(block.Page, edit.Applying(replacement, placed.LineCount,
                placed.Stretches, placed.SpaceCode));
            return new StagedEdit(update.Save(), wanted, placed, before, pageRect, scale,
                charactersBefore, located.RemovedCharacters);
        }
        finally
        {
            // The trial copy is always closed here, on success or failure, since only its saved
            // bytes are kept.
            trial.Dispose();
        }
    }

    /// <summary>
    /// Whether the block can be edited, and why not if it cannot, for the window greying its own
    /// controls out. Worked out by actually reading the content stream.
    /// </summary>
    public TextEditException? EditProblem(TextBlock block, string? password = null, byte[]? source = null)
    {
        if (block.Problem is { } problem)
        {
            return new TextEditException(TextEditException.Reason.NotEditable, problem);
        }
        try
        {
            // Only whether preparing succeeds matters; the trial copy is closed straight away.
            PrepareEdit(block, password, source).Document.Dispose();
            return null;
        }
        catch (TextEditException exception)
        {
            return exception;
        }
        catch (Exception)
        {
            return new TextEditException(TextEditException.Reason.Failed);
        }
    }

    private (PdfDocument Document, LocatedText Located, ContentUpdate Update, byte[] Stored, ContentEdit Edit) PrepareEdit(
        TextBlock block, string? password, byte[]? source)
    {
        // Without given bytes the current state is saved, committing the focused field.
        byte[] data = source ?? Data()!;
        var trial = new PdfDocument(data, password);
        try
        {
            LocatedText located = trial.LocateText(block);
            var update = new ContentUpdate(data, password);
            byte[] content = update.Content(block.Page);
            var edit = new ContentEdit(located.Ordinals, located.ObjectCount, content);
            return (trial, located, update, content, edit);
        }
        catch
        {
            trial.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The embedded font the block's first character is drawn with, where it has a Unicode cmap
    /// and can be loaded. Null otherwise.
    /// </summary>
    public byte[]? EditingFont(TextBlock block)
        => WithPage(block.Page, page =>
        {
            nint text = page.Text;
            if (text == 0 || block.Lines.Count == 0)
            {
                return null;
            }
            int first = block.Lines[0].Start;
            if (first >= Native.FPDFText_CountChars(text))
            {
                return null;
            }
            nint obj = Native.FPDFText_GetTextObject(text, first);
            if (obj == 0)
            {
                return null;
            }
            byte[]? data = EmbeddedFont(Native.FPDFTextObj_GetFont(obj));
            // Only a font that has a Unicode cmap and loads is returned, matching what PlaceText
            // will accept.
            return data is not null && FontFace.HasUnicodeCMap(data) && FontFace.Load(data) is not null
                ? data
                : null;
        });

    /// <summary>
    /// An embedded font's own bytes, read through pdfium. Null for a font that is not embedded.
    /// </summary>
    private static unsafe byte[]? EmbeddedFont(nint font)
    {
        if (font == 0 || Native.FPDFFont_GetIsEmbedded(font) != 1)
        {
            return null;
        }
        nuint needed = 0;
        // Called once with no buffer to learn the size, then once more to copy.
        Native.FPDFFont_GetFontData(font, null, 0, &needed);
        if (needed == 0)
        {
            return null;
        }
        var data = new byte[(int)needed];
        fixed (byte* target = data)
        {
            // A failed second read returns null rather than a partly filled buffer.
            if (Native.FPDFFont_GetFontData(font, target, needed, &needed) == 0)
            {
                return null;
            }
        }
        return data;
    }

    /// <summary>The text on the page within <paramref name="rect"/>.</summary>
    public string BoundedText(int index, PdfRect rect)
        => WithPage(index, page => TextWithin(page, rect)) ?? "";

    /// <summary>
    /// What pdfium reads inside <paramref name="rect"/>, in page space, on a loaded page.
    /// </summary>
    private static unsafe string TextWithin(LoadedPage page, PdfRect rect)
    {
        nint text = page.Text;
        if (text == 0)
        {
            return "";
        }
        // Called once with no buffer to learn the length, which leaves out the terminating zero.
        int length = Native.FPDFText_GetBoundedText(text, rect.MinX, rect.MaxY, rect.MaxX, rect.MinY, null, 0);
        if (length <= 0)
        {
            return "";
        }
        var buffer = new char[length + 1];
        fixed (char* data = buffer)
        {
            length = Native.FPDFText_GetBoundedText(text, rect.MinX, rect.MaxY, rect.MaxX, rect.MinY,
                (ushort*)data, buffer.Length);
        }
        return new string(buffer, 0, Math.Clamp(length, 0, buffer.Length)).TrimEnd('\0');
    }

    /// <summary>
    /// The characters whose origins lie on the given baselines, line by line, for reading back
    /// what an edit wrote.
    /// </summary>
    private unsafe string TextOn(int index, List<(PdfPoint Origin, double Advance)> baselines, double size)
        => WithPage(index, page =>
        {
            nint text = page.Text;
            if (text == 0)
            {
                return "";
            }
            var lines = baselines.Select(_ => new StringBuilder()).ToList();
            int count = Native.FPDFText_CountChars(text);
            for (int i = 0; i < count; i++)
            {
                if (TextLayout.Character(text, i) is not { } character)
                {
                    continue;
                }
                double originX = 0;
                double originY = 0;
                if (Native.FPDFText_GetCharOrigin(text, i, &originX, &originY) == 0)
                {
                    continue;
                }
                double x = originX;
                double y = originY;
                // A character lands on a baseline within a tenth of the font size vertically and
                // inside its span horizontally, with one point of slack on the left.
                int row = baselines.FindIndex(b => Math.Abs(y - b.Origin.Y) < size * 0.1
                    && x > b.Origin.X - 1 && x < b.Origin.X + b.Advance);
                if (row >= 0)
                {
                    lines[row].Append(character.ToString());
                }
            }
            // The lines are joined without separators; the caller compares squeezed text, so line
            // breaks do not matter.
            return string.Concat(lines.Select(b => b.ToString()));
        }) ?? "";

    /// <summary>
    /// How often each character occurs on the page, leaving out whitespace and the characters
    /// pdfium generates itself.
    /// </summary>
    internal Dictionary<int, int> CharacterCounts(int index)
        => WithPage(index, page =>
        {
            var counts = new Dictionary<int, int>();
            nint text = page.Text;
            if (text == 0)
            {
                return counts;
            }
            int total = Native.FPDFText_CountChars(text);
            for (int i = 0; i < total; i++)
            {
                // Generated characters have no place in the content stream and whitespace is
                // counted by neither side.
                if (Native.FPDFText_IsGenerated(text, i) != 0
                    || TextLayout.Character(text, i) is not { } character
                    || char.IsWhiteSpace(character.ToString(), 0))
                {
                    continue;
                }
                counts[character.Value] = counts.GetValueOrDefault(character.Value) + 1;
            }
            return counts;
        }) ?? new Dictionary<int, int>();

    /// <summary>
    /// The text objects the block was drawn with, their ordinals among the page's text objects,
    /// how many text objects there are in all, and how often each character of the block occurs.
    /// </summary>
    private LocatedText LocateText(TextBlock block)
        => PdfiumThread.Run(() => KeepingPages(() =>
        {
            if (Page(block.Page) is not { } page || page.Text == 0)
            {
                throw new TextEditException(TextEditException.Reason.Failed);
            }
            nint text = page.Text;
            // The block was read from another copy of the file, so the page may have changed
            // since.
            var pageChanged = new TextEditException(TextEditException.Reason.NotEditable,
                TextEditProblem.PageChanged);
            var objects = new List<nint>();
            var seen = new HashSet<nint>();
            var counts = new Dictionary<int, int>();
            int total = Native.FPDFText_CountChars(text);
            foreach (TextBlock.Line line in block.Lines)
            {
                // A line running past the page's character count means the page no longer has the
                // layout the block was read from.
                if (line.End > total)
                {
                    throw pageChanged;
                }
                var composed = new StringBuilder();
                for (int i = line.Start; i < line.End; i++)
                {
                    if (TextLayout.Character(text, i) is not { } rune)
                    {
                        continue;
                    }
                    composed.Append(rune.ToString());
                    // Characters pdfium generates itself are not in the content stream.
                    if (Native.FPDFText_IsGenerated(text, i) != 0)
                    {
                        continue;
                    }
                    // Whitespace is left out of the count as it is in CharacterCounts, so the two
                    // compare like for like.
                    if (!char.IsWhiteSpace(rune.ToString(), 0))
                    {
                        counts[rune.Value] = counts.GetValueOrDefault(rune.Value) + 1;
                    }
                    nint obj = Native.FPDFText_GetTextObject(text, i);
                    if (obj != 0 && seen.Add(obj))
                    {
                        objects.Add(obj);
                    }
                }
                // The line as the page reads now has to be the line as it was shown.
                if (TextLayout.Squeezed(composed.ToString()) != TextLayout.Squeezed(line.Text))
                {
                    throw pageChanged;
                }
            }
            if (objects.Count == 0)
            {
                throw new TextEditException(TextEditException.Reason.Failed);
            }
            var ordinals = new HashSet<int>();
            int ordinal = 0;
            int objectCount = Native.FPDFPage_CountObjects(page.Handle);
            for (int i = 0; i < objectCount; i++)
            {
                nint obj = Native.FPDFPage_GetObject(page.Handle, i);
                if (obj == 0 || Native.FPDFPageObj_GetType(obj) != Native.FPDF_PAGEOBJ_TEXT)
                {
                    continue;
                }
                // Ordinals count only top-level text objects, the same way the content editor
                // counts them.
                if (seen.Contains(obj))
                {
                    ordinals.Add(ordinal);
                }
                ordinal++;
            }
            // A text object that is not among the page's own objects is inside a graphic.
            if (ordinals.Count != objects.Count)
            {
                throw new TextEditException(TextEditException.Reason.NotEditable, TextEditProblem.InGraphic);
            }
            return new LocatedText(objects, ordinals, ordinal, counts);
        }));

    private PlacedText PlaceText(TextBlock block, LocatedText located, string newText,
        FontLibrary fonts, PdfRect? clip)
    {
        // Empty text places no lines; the edit then only deletes the old text.
        if (newText.Length == 0)
        {
            return new PlacedText { LineCount = 0, Bounds = PdfRect.Null, SubstitutedFont = false };
        }
        if (!TextLayout.CanWrite(newText))
        {
            throw new TextEditException(TextEditException.Reason.UnsupportedCharacters);
        }
        FontFace? face = null;
        bool substituted = true;
        // The font of the block's first text object is kept only where it has a Unicode cmap and a
        // glyph for every new character; otherwise the text is marked as set in another font.
        if (PdfiumThread.Run(() => EmbeddedFont(Native.FPDFTextObj_GetFont(located.Objects[0])))
            is { } inPdf && FontFace.HasUnicodeCMap(inPdf)
            && FontFace.Load(inPdf) is { } embedded && embedded.Covers(newText))
        {
            face = embedded;
            substituted = false;
        }
        if (face is null)
        {
            // The installed font for the block's style comes next, then the fallback for the new
            // text, and with neither the edit is refused.
            byte[]? data = fonts.Data(block.Style);
            if (data is null || FontFace.Load(data) is not { } installed)
            {
                throw new TextEditException(TextEditException.Reason.Failed);
            }
            if (installed.Covers(newText))
            {
                face = installed;
            }
            else if (fonts.Fallback?.Invoke(newText, block.Style) is { } other
                && FontFace.Load(other) is { } backup && backup.Covers(newText))
            {
                face = backup;
            }
            else
            {
                throw new TextEditException(TextEditException.Reason.UnsupportedCharacters);
            }
        }
        // Whitespace the font has no glyph for becomes a plain space; line breaks stay.
        var flattened = new StringBuilder();
        foreach (Rune rune in newText.EnumerateRunes())
        {
            // A newline survives even where the font lacks it, because it is turned into lines
            // later and never drawn.
            flattened.Append(rune.Value == '\n' || !Rune.IsWhiteSpace(rune) || face.Glyph(rune.Value) is not null
                    ? rune.ToString() : " ");
        }
        newText = flattened.ToString();
        return PdfiumThread.Run(() => KeepingPages(() =>
        {
            if (Page(block.Page) is not { } page)
            {
                throw new TextEditException(TextEditException.Reason.Failed);
            }
            double size = block.FontSize;
            PdfPoint origin = block.Lines[0].Origin;
            // How far right the text may reach: a margin short of the page's right edge, and no
            // further than the clip where there is one.
            PdfRect box = page.Geometry.Box;
            // 36 points is half an inch short of the page box's right edge.
            double reach = box.MaxX - 36;
            if (clip is { } limit)
            {
                reach = Math.Min(reach, limit.MaxX);
            }
            // A single line may grow up to that reach; a paragraph keeps its own width.
            double width = block.Lines.Count <= 1
                ? Math.Max(reach - origin.X, block.Bounds.Width)
                : Math.Max(block.Bounds.Width, size * 4);
            bool fromLeft = block.Alignment is TextBlock.TextAlignment.Left
                or TextBlock.TextAlignment.Justified;
            // Text set from the left wraps at a common right edge, so a first line that starts
            // further in gets less room than the lines after it.
            double right = Math.Min(origin.X, block.LeftEdge) + width;
            double firstWidth = fromLeft ? right - origin.X : width;
            double restWidth = fromLeft ? right - block.LeftEdge : width;
            List<(string Line, bool EndsParagraph)> lines = TextLayout.WrapLines(newText, restWidth, firstWidth,
                line => face.Width(line, size));
            double pitch = block.Lines.Count > 1 ? block.LineSpacing : size * 1.2;
            (double ascent, double descent) = face.LineMetrics(size);
            var placedLines = new List<(string Text, double X, double Y, double Advance, double? Stretch)>();
            PdfRect drawn = PdfRect.Null;
            for (int row = 0; row < lines.Count; row++)
            {
                (string line, bool endsParagraph) = lines[row];
                if (line.Length == 0)
                {
                    continue;
                }
                bool startsParagraph = row == 0 || lines[row - 1].EndsParagraph;
                double ideal = startsParagraph ? firstWidth : restWidth;
                double advance = face.Width(line, size);
                // Half a point of slack absorbs rounding in the measured widths before a paragraph
                // line counts as not fitting.
                if (block.Lines.Count > 1 && advance > ideal + 0.5)
                {
                    throw new TextEditException(TextEditException.Reason.DoesNotFit);
                }
                // Only justified text is filled out to its width, and never a paragraph's last
                // line.
                double? stretch = null;
                int spaces = line.Count(c => c == ' ');
                // A gap wider than one and a half times the font size per space is left ragged
                // rather than stretched that far.
                if (block.Alignment == TextBlock.TextAlignment.Justified && !endsParagraph
                    && spaces > 0 && ideal > advance && (ideal - advance) / spaces < size * 1.5)
                {
                    // A negative word spacing in thousandths of the font size; a line 10 points
                    // short with 4 spaces at size 10 gives -(10/4)/10*1000 = -250.
                    stretch = -(ideal - advance) / spaces / size * 1000;
                    advance = ideal;
                }
                double x = block.Alignment switch
                {
                    TextBlock.TextAlignment.Center => block.Bounds.MidX - advance / 2,
                    TextBlock.TextAlignment.Right => block.Bounds.MaxX - advance,
                    _ => startsParagraph ? origin.X : block.LeftEdge,
                };
                double y = origin.Y - row * pitch;
                placedLines.Add((line, x, y, advance, stretch));
                drawn = drawn.Union(new PdfRect(x, y + descent, advance, ascent - descent));
            }
            // The clip is widened by one point so that glyphs touching its edge still count as
            // inside.
            if (clip is { } limit2 && !limit2.Inset(-1, -1).Contains(drawn))
            {
                throw new TextEditException(TextEditException.Reason.DoesNotFit);
            }
            // Nothing may reach past both the page box and the block's own edges.
            if (drawn.MinX < Math.Min(box.MinX, block.Bounds.MinX) - 0.5
                || drawn.MaxX > Math.Max(box.MaxX, block.Bounds.MaxX) + 0.5)
            {
                throw new TextEditException(TextEditException.Reason.DoesNotFit);
            }
            // Where no subset can be made, the whole font is embedded.
            byte[] subset = face.Subset(newText) ?? face.Data;
            nint newFont;
            unsafe
            {
                fixed (byte* data = subset)
                {
                    // 2 is TrueType.
                    newFont = Native.FPDFText_LoadFont(Handle, data, (uint)subset.Length, Native.FPDF_FONT_TRUETYPE, 1);
                }
            }
            if (newFont == 0)
            {
                throw new TextEditException(TextEditException.Reason.Failed);
            }
            try
            {
                (uint r, uint g, uint b, uint a) = block.Color.Bytes;
                foreach ((string line, double x, double y, double advance, double? stretch) in placedLines)
                {
                    nint obj = Native.FPDFPageObj_CreateTextObj(Handle, newFont, (float)size);
                    if (obj == 0)
                    {
                        throw new TextEditException(TextEditException.Reason.Failed);
                    }
                    Native.FPDFText_SetText(obj, line);
                    Native.FPDFPageObj_SetFillColor(obj, r, g, b, a);
                    Native.FPDFPageObj_Transform(obj, 1, 0, 0, 1, x, y);
                    Native.FPDFPage_InsertObject(page.Handle, obj);
                }
                if (Native.FPDFPage_GenerateContent(page.Handle) == 0)
                {
                    throw new TextEditException(TextEditException.Reason.Failed);
                }
                // The page's text was read before the new objects went in; it is dropped so the
                // next read sees them.
                page.DiscardText();
            }
            finally
            {
                // The objects created from the font are in the content by now, so the handle is
                // released even when a line fails.
                Native.FPDFFont_Close(newFont);
            }
            // The space's glyph code in the embedded subset; a font without a space gives null.
            ushort? spaceCode = FontFace.Load(subset)?.Glyph(32);
            return new PlacedText
            {
                LineCount = placedLines.Count,
                Bounds = drawn,
                SubstitutedFont = substituted,
                Stretches = [.. placedLines.Select(item => item.Stretch)],
                SpaceCode = spaceCode,
                Baselines = [.. placedLines.Select(item => (new PdfPoint(item.X, item.Y), item.Advance))],
            };
        }));
    }
}
