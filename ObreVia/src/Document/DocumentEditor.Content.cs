using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Signing;
using ObreVia.Engine.Text;
using TextBlock = ObreVia.Engine.Text.TextBlock;
using ObreVia.MarkupTools;
using ObreVia.Recognition;
using ObreVia.Resources;
using ObreVia.Sign;

using Pdfium = ObreVia.Engine.Pdfium.Pdfium;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    /// <summary>
    /// The text lines found so far, by page. A change to a page forgets that page's,
    /// a change to the whole document forgets them all.
    /// </summary>
    private readonly Dictionary<int, List<TextBlock>> _textBlocks = new();

    /// <summary>Raised when the text lines of a page have been worked out.</summary>
    public event Action<int> TextBlocksFound;

    /// <summary>Something the editor rather than the user is warning about.</summary>
    public event Action<string> CautionRaised;

    /// <summary>
    /// The text lines found on a page, or null if they haven't been worked out yet.
    ///
    /// <para>Until <see cref="TextBlocksFound"/> is raised these may not be there
    /// yet; ask again then.</para>
    /// </summary>
    public IReadOnlyList<TextBlock> FoundTextBlocks(int page) => _textBlocks.GetValueOrDefault(page);

    /// <summary>The text lines on a page, worked out now and kept if they aren't known yet.</summary>
    public IReadOnlyList<TextBlock> TextBlocks(int page)
    {
        // An empty list is cached too, so a locked document isn't asked again until Loaded clears
        // the cache.
        if (_textBlocks.TryGetValue(page, out var cached)) return cached;
        var found = State == EditorState.Ready ? Pdf.TextBlocks(page) : new List<TextBlock>();
        _textBlocks[page] = found;
        return found;
    }

    /// <summary>
    /// True while the text lines are being worked out, so a wanted edit can be
    /// recorded without starting them a second time.
    /// </summary>
    public bool IsFindingTextBlocks { get; private set; }

    /// <summary>Works out the text lines of this page unless they're already known.</summary>
    public void FindTextBlocks(int page)
    {
        // Only one search runs at a time; a caller asking meanwhile waits for TextBlocksFound and
        // asks again.
        if (IsFindingTextBlocks || State != EditorState.Ready || page < 0 || page >= PageCount) return;
        if (_textBlocks.ContainsKey(page)) return;
        IsFindingTextBlocks = true;
        // These three are compared on the way back; if any differs, the result belongs to an older
        // document or page and is not kept.
        var document = Pdf;       // a change while waiting replaces it and with it these
        var generation = Generation;
        var stamp = PageStamp(page);
        Task.Run(() => document.TextBlocks(page))
            .ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                // Cleared and announced even when the result is dropped or failed, so listeners
                // can ask again.
                IsFindingTextBlocks = false;
                if (task.IsCompletedSuccessfully && ReferenceEquals(document, Pdf)
                    && generation == Generation && stamp == PageStamp(page))
                    _textBlocks[page] = task.Result;
                TextBlocksFound?.Invoke(page);
            }), TaskScheduler.Default);
    }

    /// <summary>Forgets the text lines of the given pages, or of every page.</summary>
    private void ForgetTextBlocks(IReadOnlyCollection<int> pages = null)
    {
        if (pages == null)
        {
            _textBlocks.Clear();
            return;
        }
        foreach (var page in pages) _textBlocks.Remove(page);
    }

    /// <summary>True while a text edit is being worked out.</summary>
    public bool IsEditingText { get; private set; }
    /// <summary>Whether edits are being made to a signed document.</summary>
    public bool EditsSignedDocument { get; set; }

    /// <summary>Why the text of this line can't be changed there, or null if it can be tried.</summary>
    public async Task<string> ProblemEditing(TextBlock block)
    {
        // Captured before the await, so the check runs against the document as it was when asked.
        var document = Pdf;
        var password = DocumentPassword;
        byte[] source;
        try { source = FileData(); }
        catch { return Strings.EditText_Failed; }
        var problem = await Task.Run(() => document.EditProblem(block, password, source));
        return problem == null ? null : Describe(problem);
    }

    /// <summary>Replaces a line's text, as one undoable change.</summary>
    public async Task EditText(TextBlock block, string text)
    {
        var document = Pdf;
        var password = DocumentPassword;
        IsEditingText = true;
        OnPropertyChanged(nameof(IsEditingText));
        try
        {
            // Checked on the way out, and again on the way back.
            var old = FileData();
            // Taken after FileData, because committing a field being edited bumps the stamp
            // itself.
            var stamp = _changeStamp;
            var result = await Task.Run(() => document.EditText(block, text, Fonts, password, old));
            // The document may have changed (or been replaced) while this ran.
            if (stamp != _changeStamp || !ReferenceEquals(document, Pdf) || Pdf.IsClosed)
                throw new TextEditException(TextEditException.Reason.NotEditable, TextEditProblem.PageChanged);
            // ReplaceDocument takes its own snapshot first, so the text edit becomes one undo
            // step.
            ReplaceDocument(result.Data, Strings.Action_EditText);
        }
        finally
        {
            IsEditingText = false;
            OnPropertyChanged(nameof(IsEditingText));
        }
    }

    public void RaiseCaution(string message) => CautionRaised?.Invoke(message);

    /// <summary>
    /// Nested details fall back through the problem switch; an unknown kind reads as a plain
    /// failure.
    /// </summary>
    public static string Describe(TextEditException error) => error.Kind switch
    {
        TextEditException.Reason.UnsupportedCharacters => Strings.EditText_UnsupportedCharacters,
        TextEditException.Reason.DoesNotFit => Strings.EditText_DoesNotFit,
        TextEditException.Reason.VerificationFailed => string.Format(
            Strings.EditText_VerificationFailed, Describe(error.Detail)),
        TextEditException.Reason.NotEditable when error.Detail is { } reason => Describe(reason),
        _ => Strings.EditText_Failed,
    };

    public static string Describe(TextEditProblem? problem) => problem switch
    {
        TextEditProblem.NotMatched => Strings.EditText_NotMatched,
        TextEditProblem.SharesLine => Strings.EditText_SharesLine,
        TextEditProblem.ClipsContent => Strings.EditText_ClipsContent,
        TextEditProblem.PageChanged => Strings.EditText_PageChanged,
        TextEditProblem.InGraphic => Strings.EditText_InGraphic,
        TextEditProblem.Angled => Strings.EditText_Angled,
        TextEditProblem.Joined => Strings.EditText_Joined,
        TextEditProblem.Invisible => Strings.EditText_Invisible,
        TextEditProblem.NoUnicode => Strings.EditText_NoUnicode,
        TextEditProblem.ReadBack => Strings.EditText_ReadBack,
        TextEditProblem.OtherText => Strings.EditText_OtherText,
        TextEditProblem.OtherPixels => Strings.EditText_OtherPixels,
        TextEditProblem.NotDrawn => Strings.EditText_NotDrawn,
        _ => Strings.EditText_Failed,
    };

    /// <summary>The fonts in the app's fonts folder, with outline glyphs as a fallback.</summary>
    public static FontLibrary Fonts => s_fonts.Value;
    /// <summary>
    /// Lazy so the fonts folder is read only once, on first use, and shared by every editor.
    /// </summary>
    private static readonly Lazy<FontLibrary> s_fonts = new(() => FontLibrary.FromFolder(
        System.IO.Path.Combine(AppContext.BaseDirectory, "fonts"),
        (text, _) => OutlineFontFor(text)));

    /// <summary>
    /// A font holding outline glyphs for just the characters of the text, or null if
    /// none of them has one.
    /// </summary>
    private static byte[] OutlineFontFor(string text)
    {
        var glyphs = new Dictionary<int, OutlineFont.Glyph>();
        foreach (var scalar in text.EnumerateRunes())
        {
            // Control characters below 32 are skipped, and each character is added only once
            // however often it appears.
            if (scalar.Value < 32 || glyphs.ContainsKey(scalar.Value)) continue;
            var glyph = TextStamp.GlyphOf(scalar.Value, null);
            if (glyph != null) glyphs[scalar.Value] = glyph;
        }
        // Null, not an empty font, tells the library no fallback exists for this text.
        if (glyphs.Count == 0) return null;
        return OutlineFont.Make(
            "ObreVia Outlines", ascender: 905, descender: -212, glyphs: glyphs, unitsPerEm: 1000).FontFile2;
    }

    // -------------------------------------------------------- Recognizing the text of a scan

    /// <summary>
    /// What's being done with the text of the scanned pages, or null with nothing running.
    /// </summary>
    public RecognitionProgress Recognition { get; private set; }

    /// <summary>Whether the open document is only scanned sheets, with no text to search through.</summary>
    public bool IsScan { get; private set; }
    /// <summary>Whether text can be recognized now — the document is open and no recognition is running.</summary>
    public bool CanRecognizeText =>
        State == EditorState.Ready && Recognition == null;

    private void SetRecognition(RecognitionProgress progress)
    {
        Recognition = progress;
        OnPropertyChanged(nameof(Recognition));
    }

    /// <summary>Works out whether the document's first page is a scan.</summary>
    private void UpdateIsScan()
    {
        // Only page 0 is looked at; a document whose first page has text counts as not a scan.
        IsScan = State == EditorState.Ready && PageCount > 0 && Pdf.IsScanned(0);
        OnPropertyChanged(nameof(IsScan));
    }

    /// <summary>Asks the running recognition to stop after the page being read.</summary>
    public void CancelRecognition()
    {
        // The record is copied with the flag set; the loop sees it before starting its next page.
        if (Recognition is { } progress) SetRecognition(progress with { IsCancelled = true });
    }

    /// <summary>Completes when the last recognition started has finished.</summary>
    public Task RecognitionFinished { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// async void because it is started from the UI; failures are caught here and
    /// RecognitionFinished lets callers wait.
    /// </summary>
    public async void RecognizeText()
    {
        if (!CanRecognizeText || !LicenseGate.AllowsChanges()) return;
        var finished = new TaskCompletionSource();
        // Set before the first await, so a caller waiting straight after starting waits on this
        // run.
        RecognitionFinished = finished.Task;
        try { await Recognize(); }
        catch (Exception error)
        {
            SetRecognition(null);
            RaiseError(error);
        }
        finally { finished.TrySetResult(); }
    }

    private async Task Recognize()
    {
        var engine = TextRecognizer.Engine();
        if (engine == null) { CautionRaised?.Invoke(Strings.Recognize_NoLanguage); return; }
        var document = Pdf;
        // Count and order stamp are fixed at the start; a page moved or deleted midway would make
        // the found page indices wrong.
        var count = PageCount;
        var order = PageOrderStamp;
        // Total starts at 0 until the pages lacking text have been counted off the UI thread.
        SetRecognition(new RecognitionProgress(Done: 0, Total: 0, IsCancelled: false));

        // Only the pages without text are read — the rest already have words to search.
        var pages = await Task.Run(() => Enumerable.Range(0, count).Where(page => !document.HasText(page)).ToList());
        SetRecognition(Recognition with { Total = pages.Count });

        var found = new Dictionary<int, List<RecognizedWord>>();
        foreach (var page in pages)
        {
            // Checked before each page, so a cancel, replacement or reorder stops at the next page
            // rather than mid-page.
            if (Recognition is not { IsCancelled: false } || !ReferenceEquals(document, Pdf)
                || PageOrderStamp != order) break;
            // Pdfium.Run keeps the engine calls serialised; the rendering happens on a worker.
            var scanned = await Task.Run(() => Pdfium.Run(() =>
            {
                // The page is drawn at the scale it's read at; the words come back in
                // page space for the invisible text to sit over.
                if (document.Geometry(page) is not { } geometry) return ((PageGeometry, PixelBuffer, double)?)null;
                var size = geometry.DisplaySize;
                var scale = TextRecognizer.ScaleFor(size);
                var buffer = document.Render(page, new PdfRect(0, 0, size.Width, size.Height), scale);
                return buffer == null ? null : ((PageGeometry, PixelBuffer, double)?)(geometry, buffer, scale);
            }));
            // A page that can't be measured or drawn is still counted as done, with no words.
            if (scanned is (var geometry, var buffer, var scale))
            {
                var words = await TextRecognizer.Words(engine, buffer, scale, geometry);
                if (words.Count > 0) found[page] = words;
            }
            // Re-read each time, because a cancel during the await replaced the record.
            if (Recognition is { } progress) SetRecognition(progress with { Done = progress.Done + 1 });
        }

        if (Recognition is not { IsCancelled: false })
        {
            SetRecognition(null);   // Stopped: whatever was read has been thrown away
            return;
        }
        // Words found for pages that have since moved would land on the wrong pages, so nothing is
        // added.
        if (!ReferenceEquals(document, Pdf) || PageOrderStamp != order)
        {
            SetRecognition(null);
            CautionRaised?.Invoke(Strings.Recognize_Changed);
            return;
        }
        // Told apart from found-nothing: here no page needed reading at all.
        if (pages.Count == 0) { SetRecognition(null); NoticeRaised?.Invoke(Strings.Recognize_AllHaveText); return; }
        if (found.Count == 0) { SetRecognition(null); CautionRaised?.Invoke(Strings.Recognize_NoneFound); return; }

        // Only the pages with words change, so only they are redrawn and forget their cached text
        // lines.
        if (Perform(Strings.Action_RecognizeText, new Change.OfPages([.. found.Keys.Order()]),
                () => Pdf.AddInvisibleText(found)))
        {
            SetRecognition(null);
            UpdateIsScan();
            Search.DocumentChanged();   // Anything already searched for is looked for again
            NoticeRaised?.Invoke(found.Count == 1
                ? Strings.Recognize_DoneOne
                : string.Format(Strings.Recognize_DoneMany, found.Count));
        }
        else SetRecognition(null);
    }

    // ------------------------------------------------- Signatures the file already carries

    /// <summary>
    /// The file's signatures — empty until <see cref="CheckSignatures"/> has gone through
    /// them. Raised via PropertyChanged when they land.
    /// </summary>
    public IReadOnlyList<SignatureInfo> Signatures { get; private set; } = Array.Empty<SignatureInfo>();
    /// <summary>
    /// Keyed by signature index; replaced wholesale, not cleared, so a check still running writes
    /// into its own dictionary.
    /// </summary>
    private Dictionary<int, SignatureTrust> _signatureTrust = new();

    /// <summary>The state of this signature's chain, or null while the check is still going.</summary>
    public SignatureTrust TrustOf(SignatureInfo signature) =>
        _signatureTrust.GetValueOrDefault(signature.Index);

    /// <summary>
    /// True while the signatures are being worked through, so the Signatures panel can say
    /// so rather than offering to remove a signature that hasn't arrived yet.
    /// </summary>
    public bool IsCheckingSignatures { get; private set; }
    /// <summary>
    /// Counts as signed while the check runs, so edits to a file that may be signed are treated
    /// with caution.
    /// </summary>
    public bool IsSigned => IsCheckingSignatures || Signatures.Count > 0;
    /// <summary>True while a certificate signature is being made.</summary>
    public bool IsSigning { get; private set; }
    /// <summary>The name the last certificate signing was made as.</summary>
    public string SigningAs { get; private set; } = "";

    /// <summary>Completes when the last signature check has landed.</summary>
    public Task SignaturesChecked { get; private set; } = Task.CompletedTask;
    /// <summary>Completes when the last certificate signing has finished.</summary>
    public Task SigningFinished { get; private set; } = Task.CompletedTask;

    /// <summary>Raised with news for the user that is neither an error nor a caution.</summary>
    public event Action<string> NoticeRaised;

    /// <summary>Passes news for the user to whoever shows this document, as a notice.</summary>
    public void RaiseNotice(string message) => NoticeRaised?.Invoke(message);

    /// <summary>
    /// Reads the file's signatures and works out each one's trust on a worker thread; the
    /// result of a check that a newer one has replaced is dropped. <c>Signatures</c> and
    /// <c>IsCheckingSignatures</c> say PropertyChanged when it lands.
    /// </summary>
    private void CheckSignatures()
    {
        // Incrementing first makes any earlier check, still running, see a newer number and drop
        // its result.
        var check = ++_signatureCheck;
        Signatures = Array.Empty<SignatureInfo>();
        _signatureTrust = new Dictionary<int, SignatureTrust>();
        // A locked document or one with no signatures skips the worker and completes at once.
        var checking = State == EditorState.Ready && Pdf.SignatureCount > 0;
        IsCheckingSignatures = checking;
        OnPropertyChanged(nameof(Signatures));
        OnPropertyChanged(nameof(IsCheckingSignatures));
        if (!checking) { SignaturesChecked = Task.CompletedTask; return; }
        var document = Pdf;
        var password = DocumentPassword;
        var shown = new TaskCompletionSource();
        SignaturesChecked = shown.Task;
        Task.Run(() =>
        {
            var readings = SignatureCheck.Signatures(document, password);
            return (readings, trust: readings.ToDictionary(signature => signature.Index,
                SignatureTrust.Evaluate));
        }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            // The number and the document must both still match, or an older check would overwrite
            // the newer result.
            if (check == _signatureCheck && ReferenceEquals(Pdf, document))
            {
                if (task.IsCompletedSuccessfully)
                {
                    Signatures = task.Result.readings;
                    _signatureTrust = task.Result.trust;
                }
                IsCheckingSignatures = false;
                OnPropertyChanged(nameof(Signatures));
                OnPropertyChanged(nameof(IsCheckingSignatures));
            }
            // Completed even when the result is dropped, so waiters never hang.
            shown.TrySetResult();
        }), TaskScheduler.Default);
    }

    // -------------------------------------------------------- Signing with a certificate

    /// <summary>
    /// A certificate signature waiting for a drag to say where on the page it goes, or
    /// null with nothing waiting.
    /// </summary>
    public CertificateSignJob CertificatePlacement
    {
        get => _certificatePlacement;
        set
        {
            // Refused while locked, while another signing runs, or when changes aren't allowed;
            // the setter then clears it.
            if (value != null && (State != EditorState.Ready || IsSigning
                                  || !LicenseGate.AllowsChanges())) value = null;
            _certificatePlacement = value;
            if (value != null)
            {
                // The field is set directly so the Placement setter doesn't in turn clear this
                // one.
                _placement = null;          // One at a time
                Tool = Tool.Select;
                OnPropertyChanged(nameof(Placement));
            }
            Canvas?.EditorOverlayChanged();
            OnPropertyChanged(nameof(CertificatePlacement));
        }
    }
    private CertificateSignJob _certificatePlacement;

    /// <summary>True while the open document can take a certificate signature now.</summary>
    public bool CanSignWithCertificate => State == EditorState.Ready && !IsSigning;

    /// <summary>Signs the open document with the chosen certificate and key.</summary>
    public void SignWithCertificate(CertificateSignJob job, int page, PdfRect? displayRect)
    {
        // Cleared first, so a placement is used once even if signing is then refused.
        _certificatePlacement = null;
        Canvas?.EditorOverlayChanged();
        OnPropertyChanged(nameof(CertificatePlacement));
        if (!CanSignWithCertificate || !LicenseGate.AllowsChanges()
            || Pdf.Geometry(page) is not { } geometry) return;
        Canvas?.EditorWillChange();

        // An invisible signature isn't drawn at all.
        var visible = job.Appearance != CertificateSignJob.Look.Invisible && displayRect is { IsEmpty: false };
        var now = DateTimeOffset.Now;
        var request = new SignatureRequest
        {
            Page = page,
            Rect = visible ? geometry.ToPage(displayRect!.Value) : PdfRect.Empty,
            Certificate = job.Identity.Certificate,
            PrivateKey = job.Identity.Key,
            SignerName = job.Identity.Name,
            Reason = job.Reason,
            Location = job.Location,
            Appearance = visible
                ? SignatureAppearanceBuilder.Make(job, displayRect!.Value.Size, now)
                : null,
        };

        byte[] data;
        try { data = FileData(); }
        catch (Exception error) { RaiseError(error); return; }
        // Taken after FileData, since committing form input bumps the stamp.
        var stamp = _changeStamp;
        var document = Pdf;
        var password = DocumentPassword;
        SigningAs = job.Identity.Name;
        IsSigning = true;
        OnPropertyChanged(nameof(IsSigning));

        var finished = new TaskCompletionSource();
        SigningFinished = finished.Task;
        // Runs on a worker; the key and chain are read there so a smart card prompt doesn't block
        // the UI.
        Task<(byte[] Data, string TimestampError)> signing = Task.Run(() =>
        {
            try
            {
                // Reading the chain may touch the card, so it happens inside the try that releases
                // it.
                var signed = request with { Chain = job.Identity.Chain() };
                Func<byte[], byte[]> timestamp = job.Timestamp ? Timestamps.Answer : null;
                return (PdfSigner.Sign(data, password, signed, timestamp, out var timestampError),
                    timestampError);
            }
            finally
            {
                // The card is opened for a use and released straight after, whether it
                // worked or not.
                if (job.Identity.Origin == SigningIdentity.Source.SmartCard)
                    Pkcs11Tokens.Release();
            }
        });
        signing.ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            // Cleared before anything else, so a failure below still leaves signing possible
            // again.
            IsSigning = false;
            OnPropertyChanged(nameof(IsSigning));
            try
            {
                // A document closed during signing gets no error or notice.
                if (Pdf.IsClosed) return;
                if (!task.IsCompletedSuccessfully)
                {
                    // A failure with no exception attached still reports as an invalid-data
                    // failure.
                    var error = task.Exception?.InnerException ?? new PdfException(PdfError.OperationFailed, null);
                    // A key that refused (a wrong or locked PIN, a cancelled prompt) is told in the
                    // signer's own words, which only the engine's message carries on.
                    ErrorRaised?.Invoke(Strings.CertificateSign_Failed,
                        task.Exception?.InnerException is PdfException { Error: PdfError.OperationFailed } refused
                            ? refused.Message : ErrorText.Describe(error));
                    return;
                }
                // The signed file replaces the document as one undoable change, unless the
                // document changed while it was being signed.
                if (stamp != _changeStamp || !ReferenceEquals(Pdf, document))
                {
                    ErrorRaised?.Invoke(Strings.CertificateSign_DocumentChanged, null);
                    return;
                }
                try { ReplaceDocument(task.Result.Data, Strings.Action_SignWithCertificate); }
                catch (Exception error) { RaiseError(error); return; }
                // The file is signed either way; a failed timestamp only changes the notice.
                if (task.Result.TimestampError is { } timestampError)
                    NoticeRaised?.Invoke(string.Format(Strings.CertificateSign_SignedWithoutTimestamp, timestampError));
                else NoticeRaised?.Invoke(string.Format(job.Timestamp
                    ? Strings.CertificateSign_SignedWithTimestamp
                    : Strings.CertificateSign_Signed, job.Identity.Name));
            }
            finally { finished.TrySetResult(); }
        }), TaskScheduler.Default);
    }
}
