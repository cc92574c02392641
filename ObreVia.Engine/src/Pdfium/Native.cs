using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>
/// pdfium's C functions the engine calls, and the constants it switches on. Every call is made
/// under <see cref="Pdfium"/>'s gate.
/// </summary>
/// <remarks>
/// Handles are <c>nint</c>. C <c>unsigned long</c> is as wide as a pointer on Linux, so it is
/// passed as <c>nuint</c>; a caller's <c>uint</c> widens to it. Where pdfium returns an
/// <c>unsigned long</c> length it is read as <c>uint</c>, the low half of the register, which is
/// all a length of a string or a buffer ever fills. Wide strings go as UTF-16, byte strings as
/// UTF-8.
/// </remarks>
internal static unsafe class Native
{
    private const string Lib = "pdfium";
#pragma warning disable SYSLIB1054

    //
    // Constants, from the headers' #defines and enums.
    //

    /// <summary>Render flags.</summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_LCD_TEXT = 0x02;
    public const int FPDF_PRINTING = 0x800;

    /// <summary>Bitmap format: four bytes per pixel, blue, green, red, alpha.</summary>
    public const int FPDFBitmap_BGRA = 4;

    public const int FPDF_FONT_TRUETYPE = 2;
    public const int FORMTYPE_NONE = 0;
    public const int FPDF_FORMFIELD_UNKNOWN = 0;
    public const int FLAT_NORMALDISPLAY = 0;
    public const int FPDF_PAGEOBJ_TEXT = 1;
    public const int FPDF_PAGEOBJ_IMAGE = 3;

    /// <summary>Search flags.</summary>
    public const int FPDF_MATCHCASE = 0x01;
    public const int FPDF_MATCHWHOLEWORD = 0x02;

    public const int PDFACTION_GOTO = 1;
    public const int PDFACTION_URI = 3;

    /// <summary>Save flags. Any other value is taken as 0, a full rewrite.</summary>
    public const int FPDF_INCREMENTAL = 1;
    public const int FPDF_NO_INCREMENTAL = 2;

    /// <summary>Annotation subtypes.</summary>
    public const int FPDF_ANNOT_TEXT = 1;
    public const int FPDF_ANNOT_SQUARE = 5;
    public const int FPDF_ANNOT_CIRCLE = 6;
    public const int FPDF_ANNOT_STAMP = 13;
    public const int FPDF_ANNOT_INK = 15;
    public const int FPDF_ANNOT_WIDGET = 20;
    public const int FPDF_ANNOT_REDACT = 28;

    public const int FPDFANNOT_COLORTYPE_Color = 0;

    //
    // fpdfview.h
    //

    /// <summary>
    /// The struct's <c>Version</c> says how much of it pdfium reads; ours holds version 2's
    /// fields.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDF_InitLibraryWithConfig(FPDF_LIBRARY_CONFIG* config);

    /// <summary>
    /// pdfium reads <paramref name="data"/> for as long as the document is open. The password is
    /// NUL-terminated UTF-8, or null.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDF_LoadMemDocument64(void* data, nuint size, byte* password);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDF_CreateNewDocument();

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDF_CloseDocument(nint document);

    /// <summary>2 file not found, 3 bad format, 4 password, 5 security handler, 6 page.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDF_GetLastError();

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_GetPageCount(nint document);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDF_LoadPage(nint document, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDF_ClosePage(nint page);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_GetPageSizeByIndexF(nint document, int index, FS_SIZEF* size);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_GetPageBoundingBox(nint page, FS_RECTF* rect);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern float FPDF_GetPageHeightF(nint page);

    /// <summary>-1 when the document is not encrypted.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_GetSecurityHandlerRevision(nint document);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDF_GetDocPermissions(nint document);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_GetFormType(nint document);

    /// <summary>
    /// With a null <paramref name="firstScan"/> pdfium allocates the pixels itself.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, void* firstScan, int stride);

    /// <summary><paramref name="color"/> is 0xAARRGGBB.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, nuint color);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY,
        int sizeX, int sizeY, int rotate, int flags);

    //
    // fpdf_doc.h
    //

    /// <summary>Byte length of the UTF-16 value with its NUL; the buffer may be null to ask.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDF_GetMetaText(nint document, [MarshalAs(UnmanagedType.LPStr)] string tag,
        void* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDF_GetPageLabel(nint document, int index, void* buffer, nuint length);

    /// <summary>A zero <paramref name="bookmark"/> gives the outline's first top-level item.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFBookmark_GetFirstChild(nint document, nint bookmark);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFBookmark_GetNextSibling(nint document, nint bookmark);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFBookmark_GetTitle(nint bookmark, void* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFBookmark_GetDest(nint document, nint bookmark);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFBookmark_GetAction(nint bookmark);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFAction_GetType(nint action);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFAction_GetDest(nint document, nint action);

    /// <summary>The URI as 7-bit ASCII bytes with a NUL.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFAction_GetURIPath(nint document, nint action, void* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFDest_GetDestPageIndex(nint document, nint dest);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFLink_GetLinkAtPoint(nint page, double x, double y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFLink_GetDest(nint document, nint link);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFLink_GetAction(nint link);

    //
    // fpdf_text.h
    //

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFText_LoadPage(nint page);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFText_ClosePage(nint textPage);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_CountChars(nint textPage);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFText_GetUnicode(nint textPage, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_IsGenerated(nint textPage, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_IsHyphen(nint textPage, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_HasUnicodeMapError(nint textPage, int index);

    /// <summary>Byte length of the UTF-8 font name with its NUL; the buffer may be null to ask.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFText_GetFontInfo(nint textPage, int index, void* buffer, nuint length, int* flags);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetFontWeight(nint textPage, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetFillColor(nint textPage, int index, uint* r, uint* g, uint* b, uint* a);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern double FPDFText_GetFontSize(nint textPage, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern float FPDFText_GetCharAngle(nint textPage, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetCharIndexAtPos(nint textPage, double x, double y,
        double xTolerance, double yTolerance);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetLooseCharBox(nint textPage, int index, FS_RECTF* rect);

    /// <summary>Note the order: left, right, bottom, top.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetCharBox(nint textPage, int index,
        double* left, double* right, double* bottom, double* top);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetCharOrigin(nint textPage, int index, double* x, double* y);

    /// <summary>
    /// Writes <paramref name="count"/> UTF-16 units and a NUL, so the buffer holds count + 1.
    /// Returns the units written, NUL included.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetText(nint textPage, int start, int count, ushort* result);

    /// <summary>
    /// UTF-16 units inside the rectangle. With a null buffer, the number of units the text
    /// needs, no NUL counted.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetBoundedText(nint textPage, double left, double top, double right,
        double bottom, ushort* buffer, int length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFText_GetTextObject(nint textPage, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFText_FindStart(nint textPage, [MarshalAs(UnmanagedType.LPWStr)] string query,
        nuint flags, int startIndex);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_FindNext(nint search);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetSchResultIndex(nint search);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_GetSchCount(nint search);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFText_FindClose(nint search);

    //
    // fpdf_edit.h
    //

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPage_New(nint document, int index, double width, double height);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFPage_Delete(nint document, int index);

    /// <summary>0 to 3, quarter turns clockwise.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_GetRotation(nint page);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFPage_SetRotation(nint page, int rotation);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_GenerateContent(nint page);

    /// <summary>The page takes ownership of the object.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_InsertObject(nint page, nint pageObject);

    /// <summary>Ownership goes back to the caller, who must destroy the object.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_RemoveObject(nint page, nint pageObject);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_CountObjects(nint page);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPage_GetObject(nint page, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFPageObj_Destroy(nint pageObject);

    /// <summary>1 text, 2 path, 3 image, 4 shading, 5 form.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_GetType(nint pageObject);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_GetBounds(nint pageObject, float* left, float* bottom, float* right, float* top);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_GetMatrix(nint pageObject, FS_MATRIX* matrix);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFPageObj_Transform(nint pageObject, double a, double b, double c, double d,
        double e, double f);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_SetFillColor(nint pageObject, uint r, uint g, uint b, uint a);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_SetStrokeColor(nint pageObject, uint r, uint g, uint b, uint a);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_SetStrokeWidth(nint pageObject, float width);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_SetLineJoin(nint pageObject, int lineJoin);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPageObj_SetLineCap(nint pageObject, int lineCap);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPageObj_CreateNewPath(float x, float y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPath_MoveTo(nint path, float x, float y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPath_LineTo(nint path, float x, float y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPath_BezierTo(nint path, float x1, float y1, float x2, float y2, float x3, float y3);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPath_Close(nint path);

    /// <summary>Fill mode 0 none, 1 even-odd, 2 winding; stroke 0 or 1.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPath_SetDrawMode(nint path, int fillMode, int stroke);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPageObj_NewImageObj(nint document);

    /// <summary>
    /// <paramref name="pages"/> are the pages whose cached images to clear; it may be null with a
    /// zero count.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFImageObj_LoadJpegFileInline(nint* pages, int count, nint image,
        FPDF_FILEACCESS* fileAccess);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFImageObj_SetBitmap(nint* pages, int count, nint image, nint bitmap);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFImageObj_SetMatrix(nint image, double a, double b, double c, double d,
        double e, double f);

    /// <summary><paramref name="font"/> names one of the standard 14 fonts.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPageObj_NewTextObj(nint document, [MarshalAs(UnmanagedType.LPStr)] string font,
        float size);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float size);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFText_SetText(nint textObject, [MarshalAs(UnmanagedType.LPWStr)] string text);

    /// <summary>pdfium copies the font bytes; <paramref name="cid"/> 1 loads it as a CID font.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFText_LoadFont(nint document, byte* data, uint size, int fontType, int cid);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFFont_Close(nint font);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFTextObj_GetFont(nint text);

    /// <summary>0 fill ... 3 invisible ... 7 clip.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFTextObj_GetTextRenderMode(nint text);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFTextObj_SetTextRenderMode(nint text, int renderMode);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFFont_GetIsEmbedded(nint font);

    /// <summary>A null buffer asks for the length only, in <paramref name="written"/>.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFFont_GetFontData(nint font, byte* buffer, nuint length, nuint* written);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFFont_GetAscent(nint font, float size, float* ascent);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFFont_GetDescent(nint font, float size, float* descent);

    //
    // fpdf_annot.h
    //

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_GetAnnotCount(nint page);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPage_GetAnnot(nint page, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFPage_CreateAnnot(nint page, int subtype);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_RemoveAnnot(nint page, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFPage_CloseAnnot(nint annot);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_GetSubtype(nint annot);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_GetFlags(nint annot);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_SetFlags(nint annot, int flags);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_GetRect(nint annot, FS_RECTF* rect);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_SetRect(nint annot, FS_RECTF* rect);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_SetColor(nint annot, int type, uint r, uint g, uint b, uint a);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_SetBorder(nint annot, float horizontalRadius, float verticalRadius,
        float width);

    /// <summary>A null <paramref name="value"/> removes that appearance.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_SetAP(nint annot, int mode, [MarshalAs(UnmanagedType.LPWStr)] string? value);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFAnnot_GetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key,
        ushort* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_SetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key,
        [MarshalAs(UnmanagedType.LPWStr)] string value);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_AppendAttachmentPoints(nint annot, FS_QUADPOINTSF* quad);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nuint FPDFAnnot_CountAttachmentPoints(nint annot);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_GetAttachmentPoints(nint annot, nuint index, FS_QUADPOINTSF* quad);

    /// <summary>Index of the new stroke, or -1.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_AddInkStroke(nint annot, FS_POINTF* points, nuint count);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_RemoveInkList(nint annot);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFAnnot_GetInkListCount(nint annot);

    /// <summary>Point count of the stroke; the buffer may be null to ask.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFAnnot_GetInkListPath(nint annot, nuint index, FS_POINTF* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_AppendObject(nint annot, nint pageObject);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFAnnot_GetFormFieldName(nint form, nint annot, ushort* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFAnnot_GetFormFieldValue(nint form, nint annot, ushort* buffer, nuint length);

    /// <summary>-1 when the annotation is no form field.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern FormFieldKind FPDFAnnot_GetFormFieldType(nint form, nint annot);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFAnnot_IsChecked(nint form, nint annot);

    //
    // fpdf_formfill.h
    //

    /// <summary>
    /// pdfium keeps <paramref name="info"/> and calls back through it until the environment
    /// exits, so it must not move.
    /// </summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDFDOC_InitFormFillEnvironment(nint document, FPDF_FORMFILLINFO* info);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FORM_OnAfterLoadPage(nint page, nint form);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FORM_OnBeforeClosePage(nint page, nint form);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FORM_DoDocumentOpenAction(nint form);

    /// <summary>The field type (FPDF_FORMFIELD_*) at the point, or -1.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_HasFormFieldAtPoint(nint form, nint page, double x, double y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_OnMouseMove(nint form, nint page, int modifiers, double x, double y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_OnLButtonDown(nint form, nint page, int modifiers, double x, double y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_OnLButtonUp(nint form, nint page, int modifiers, double x, double y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_OnLButtonDoubleClick(nint form, nint page, int modifiers, double x, double y);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_OnKeyDown(nint form, nint page, int keyCode, int modifiers);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_OnKeyUp(nint form, nint page, int keyCode, int modifiers);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_OnChar(nint form, nint page, int character, int modifiers);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FORM_ReplaceSelection(nint form, nint page, [MarshalAs(UnmanagedType.LPWStr)] string text);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_SelectAllText(nint form, nint page);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FORM_GetSelectedText(nint form, nint page, void* buffer, nuint length);

    /// <summary>The annotation handed back is the caller's to close.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_GetFocusedAnnot(nint form, int* pageIndex, nint* annot);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FORM_ForceToKillFocus(nint form);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDF_FFLDraw(nint form, nint bitmap, nint page, int startX, int startY,
        int sizeX, int sizeY, int rotate, int flags);

    //
    // fpdf_save.h, fpdf_ppo.h, fpdf_flatten.h, fpdf_signature.h
    //

    [DllImport(Lib, EntryPoint = "FPDF_SaveWithVersion", ExactSpelling = true)]
    private static extern int SaveWithVersion(nint document, FPDF_FILEWRITE* writer, nuint flags, int version);

    /// <summary>
    /// <paramref name="flags"/> is FPDF_INCREMENTAL or FPDF_NO_INCREMENTAL (0 also rewrites);
    /// <paramref name="version"/> 0 keeps the file's.
    /// </summary>
    public static int FPDF_SaveWithVersion(nint document, FPDF_FILEWRITE* writer, int flags, int version)
        => SaveWithVersion(document, writer, (nuint)flags, version);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_MovePages(nint document, int* pages, nuint count, int destination);

    /// <summary>A null <paramref name="pages"/> imports every page.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_ImportPagesByIndex(nint destination, nint source, int* pages, nuint count, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDF_NewXObjectFromPage(nint destination, nint source, int sourcePage);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern void FPDF_CloseXObject(nint xobject);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDF_NewFormObjectFromXObject(nint xobject);

    /// <summary>0 failed, 1 flattened, 2 nothing to flatten.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDFPage_Flatten(nint page, int flags);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern int FPDF_GetSignatureCount(nint document);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern nint FPDF_GetSignatureObject(nint document, int index);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFSignatureObj_GetContents(nint signature, void* buffer, nuint length);

    /// <summary>The count of ints; the buffer may be null to ask.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFSignatureObj_GetByteRange(nint signature, int* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFSignatureObj_GetSubFilter(nint signature, byte* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFSignatureObj_GetReason(nint signature, void* buffer, nuint length);

    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFSignatureObj_GetTime(nint signature, byte* buffer, nuint length);

    /// <summary>1 to 3 for a certification signature's permission, 0 otherwise.</summary>
    [DllImport(Lib, ExactSpelling = true)]
    public static extern uint FPDFSignatureObj_GetDocMDPPermission(nint signature);
#pragma warning restore SYSLIB1054
}
