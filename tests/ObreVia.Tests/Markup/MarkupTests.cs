/*
 * Checks markup tools, annotations, form filling and in-place text edits against one handmade PDF
 * page, both directly through DocumentEditor and through a PagesCanvas shown in a headless window.
 * Page builds the file from raw objects, and Open wraps it in an editor over a fresh PdfDocument,
 * so each test starts from the same bytes. Canvas tests go through Run so they execute on the
 * shared headless session's UI thread. Show lays out the canvas, InView maps PDF rectangles to
 * view points by briefly borrowing the editor's text selection, and Until pumps the dispatcher
 * while work on other threads finishes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Text;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using ObreVia.Viewer;
using Xunit;
using Kind = ObreVia.Engine.Markup.Kind;
using TextBlock = ObreVia.Engine.Text.TextBlock;

namespace ObreVia.Tests.MarkupAndEditing;

/// <summary>
/// The rules under the markup and editing jobs of the document window: the tools and their
/// styles, annotations through DocumentEditor, notes and edits of the page's own text through the
/// canvas, and a form field's value.
/// </summary>
public sealed class MarkupTests
{
    // Settings files go to a folder of their own, not the user's (Preferences.Shared is read at the trial's first start, PreferencesTests.StartTheTrial).
    static MarkupTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("obrevia-markup-config-").FullName);

    /// <summary>
    /// A letter page with a line that can be edited, one set at an angle, and a text field of a
    /// form at (100, 300)–(300, 330).
    /// </summary>
    private static byte[] Page()
    {
        // The second line's Tm matrix rotates it by about 30 degrees (cos 0.866, sin 0.5), which
        // is what later makes its text block report TextEditProblem.Angled.
        const string content = "BT /F1 12 Tf 72 700 Td (This sample line can be edited.) Tj ET\n" +
                               "BT /F1 12 Tf 0.866 0.5 -0.5 0.866 72 600 Tm (Tilted words) Tj ET";
        // The references show these objects numbered from 1 in array order: catalog 1 points at
        // page tree 2, and page 3 at content 4, font 5 and widget 6. The form's /DR maps /Helv to
        // that same font so the field's /DA can be drawn; /Length can use content.Length because
        // the stream is plain ASCII.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> /Annots [6 0 R] >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [100 300 300 330] /F 4 /P 3 0 R /DA (/Helv 12 Tf 0 g) >>",
        ];
        return ObreVia.Tests.Engine.PdfDocumentTests.Handmade("", objects);
    }

    private static DocumentEditor Open()
    {
        byte[] data = Page();
        // Passing the bytes as well as the parsed document gives the editor its file data; the
        // one-argument form used for the locked editor below keeps tools at Select.
        return new DocumentEditor(new PdfDocument(data), data);
    }

    // On the UI thread, as the app changes tool styles: open document windows (of tests running in parallel) follow ToolStyles.Changed.
    [Fact]
    public Task ToolsMakeTheirMarkupAndKeepTheirOwnStyles() => Run(() =>
    {
        Assert.Equal(Kind.Ink, Tool.Pen.MarkupKind());
        Assert.Equal(Tool.Strikeout, Tools.ForMarkup(Kind.Strikeout));
        // EditText changes the page's own text rather than adding an annotation, so it has no
        // markup kind.
        Assert.Null(Tool.EditText.MarkupKind());
        // Redaction has its own name and no colour of its own.
        Assert.Equal(Kind.Redact, Tool.Redact.MarkupKind());
        Assert.Equal(Strings.Tool_Redact, Tool.Redact.Title());
        Assert.NotEqual(Tool.Note.Glyph(), Tool.Redact.Glyph());
        Assert.False(Tool.Redact.HasColor());
        Assert.True(Tool.Arrow.HasLineWidth() && Tool.Text.HasFontSize() && !Tool.Pen.HasFontSize());

        Assert.Equal(Palette.Yellow, ToolStyles.Standard(Tool.Highlight).Color);
        int changes = 0;
        ToolStyles.Changed += () => changes++;
        // Update receives the tool's current style and stores what the lambda returns; only Oval
        // changes, as the Rectangle check shows.
        ToolStyles.Update(Tool.Oval, style => style with { LineWidth = 4, Color = Palette.Blue });
        Assert.Equal(new ToolStyle(Palette.Blue, 4), ToolStyles.Style(Tool.Oval));
        Assert.Equal(ToolStyles.Standard(Tool.Rectangle), ToolStyles.Style(Tool.Rectangle));
        // One Update raises Changed once.
        Assert.Equal(1, changes);

        // A markup tool needs a document open for changes.
        using var editor = Open();
        editor.Tool = Tool.Pen;
        Assert.Equal(Tool.Pen, editor.Tool);
        using var locked = new DocumentEditor(Page());
        locked.Tool = Tool.Pen;
        Assert.Equal(Tool.Select, locked.Tool);
    });

    [Fact]
    public void AnnotationsAreAddedMovedRecolouredAndRemovedAsUndoableSteps()
    {
        using var editor = Open();
        PageAnnotation Only() => Assert.Single(editor.Annotations(0));

        // select: true makes the new annotation the selected one, which the Move, Recolor and
        // Remove calls below act on.
        editor.Add(new ObreVia.Engine.Markup(Kind.Rectangle, Palette.Red) { Rects = [new PdfRect(100, 100, 50, 40)] }, 0, select: true);
        Assert.Equal(Only(), editor.SelectedAnnotation?.Annotation);
        editor.MoveSelectedAnnotation(new PdfRect(300, 400, 100, 80));
        // The new rect is 300, 400, 100, 80, so MinX is 300 and MaxY is 400 + 80 = 480; rounding
        // absorbs small drift in the stored rectangle.
        Assert.Equal((300, 480), (Math.Round(Only().Rect.MinX), Math.Round(Only().Rect.MaxY)));
        editor.RecolorSelectedAnnotation(Palette.Blue);
        Assert.True(Palette.Matches(Palette.Blue, Only().Markup!.Color));
        editor.RemoveSelectedAnnotation();
        Assert.Empty(editor.Annotations(0));
        // Four undos (add, move, recolor, remove) bring back the empty page, and CanUndo being
        // false shows each change was exactly one step.
        for (int i = 0; i < 4; i++) editor.Undo();
        Assert.Empty(editor.Annotations(0));
        Assert.False(editor.CanUndo);

        // A line is drawn, at the width it was given.
        editor.Add(new ObreVia.Engine.Markup(Kind.Line, Palette.Black) { LineWidth = 4, Strokes = [[new PdfPoint(300, 200), new PdfPoint(300, 400)]] }, 0, select: true);
        // The line runs at x = 300 from y 200 to 400; its midpoint, y 300, sits at 792 − 300 = 492
        // in display rows, so this one-pixel row 20 wide crosses it.
        PixelBuffer row = editor.Pdf.Render(0, new PdfRect(290, 492, 20, 1), 1)!;
        // A 4-point line at scale 1 darkens about four pixels; 3 to 5 allows for antialiasing.
        Assert.InRange(Enumerable.Range(0, row.Width).Count(x => row.Color(x, 0).R < 128), 3, 5);
        // Ink is drawn again in the new colour.
        Assert.True(DocumentEditor.CanRecolor(Only()));
        editor.RecolorSelectedAnnotation(Palette.Blue);
        Assert.True(Palette.Matches(Palette.Blue, Only().Markup!.Color));
        editor.RemoveSelectedAnnotation();

        // So is a text box, a stamp of its lines.
        var box = new ObreVia.Engine.Markup(Kind.Text, Palette.Black) { Text = "Boxed", FontSize = 20, Rects = [new PdfRect(100, 100, 60, 23)] };
        var geometry = editor.Pdf.Geometry(0)!.Value;
        // The box is added with a content stream stamped from its laid-out lines, so its look
        // comes from that stamp.
        editor.Add(box, 0, TextStamp.Content(box.Text, TextStamp.Lines(box, geometry)), select: true);
        editor.RecolorSelectedAnnotation(Palette.Blue);
        Assert.True(Palette.Matches(Palette.Blue, Only().Markup!.Color));
        Assert.Equal(Kind.Text, editor.SelectedAnnotation?.Annotation.Markup?.Type);
        PixelBuffer drawn = editor.Pdf.Render(0, geometry.ToDisplay(Only().Rect), 1)!;
        // Rendering the annotation's area and finding a pixel whose blue exceeds its red by over
        // 100 shows the stamp was redrawn in blue, not only the colour property changed.
        Assert.Contains(Enumerable.Range(0, drawn.Width * drawn.Height), i => drawn.Color(i % drawn.Width, i / drawn.Width) is var (r, _, b) && b > r + 100);
    }

    [Fact]
    public void AFormFieldsValueIsSavedAndUndone()
    {
        using var editor = Open();
        FormFill form = editor.Pdf.Form!;
        // FormWillEdit comes before typing, so the field edit is recorded as one undoable step
        // named Action_FillForm.
        editor.FormWillEdit();
        // The click at (150, 315) falls inside the field's rect (100, 300)–(300, 330), giving it
        // focus.
        form.MouseDown(0, new PdfPoint(150, 315), 0, 1);
        form.MouseUp(0, new PdfPoint(150, 315), 0);
        form.Insert("Adm", 0);
        form.Key(8, 0, 0); // Backspace
        // "Adm", a Backspace, then "a" leaves "Ada".
        form.Insert("a", 0);
        form.EndEditing();
        Assert.Equal(Strings.Action_FillForm, editor.UndoName);

        byte[] data = editor.FileData();
        using (var saved = new DocumentEditor(new PdfDocument(data), data))
            Assert.Equal("Ada", Assert.Single(saved.Pdf.Form!.Fields(0)).Value);
        editor.Undo();
        // An emptied field may report a null value, so null counts as "".
        Assert.Equal("", Assert.Single(editor.Pdf.Form!.Fields(0)).Value ?? "");
    }

    [Fact]
    public async Task TextThatCantBeEditedSaysWhy()
    {
        using var editor = Open();
        TextBlock angled = editor.TextBlocks(0).First(block => block.Problem is not null);
        Assert.Equal(TextEditProblem.Angled, angled.Problem);
        // The same reason comes back three ways: ProblemEditing returns it, EditText throws
        // TextEditException, and Describe turns that exception into the same string.
        Assert.Equal(Strings.EditText_Angled, await editor.ProblemEditing(angled));
        var refused = await Assert.ThrowsAsync<TextEditException>(() => editor.EditText(angled, "Level words"));
        Assert.Equal(Strings.EditText_Angled, DocumentEditor.Describe(refused));
        Assert.Null(await editor.ProblemEditing(editor.TextBlocks(0).Single(block => block.Text.Contains("sample"))));
    }

    // ------------------------------------------------------------ Through the canvas

    private static Task Run(Action test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MarkupTests).Assembly).Dispatch(test, CancellationToken.None);

    private static (PagesCanvas Canvas, Window Window) Show(DocumentEditor editor)
    {
        var canvas = new PagesCanvas(editor, new PageRenderer(), OpenZoom.FitWidth);
        var window = new Window { Width = 800, Height = 700, Content = canvas };
        window.Show();
        // Running queued jobs lets layout and the first render settle before any view coordinates
        // are read.
        Dispatcher.UIThread.RunJobs();
        return (canvas, window);
    }

    /// <summary>Runs the UI's queued work until the condition holds (work on other threads comes back to it).</summary>
    internal static void Until(Func<bool> done)
    {
        // Polls every 20 ms for up to 30 seconds; the sleep gives other threads time, and RunJobs
        // runs whatever they posted back.
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(20))
        {
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
        }
        Assert.Fail("timed out");
    }

    /// <summary>Where a rectangle of a page (PDF space) shows in the canvas.</summary>
    private static Rect InView(PagesCanvas canvas, PdfRect rect)
    {
        // Only SelectionViewRect maps a PDF rect into the view, so a one-rect selection on page 0
        // is set for the call and cleared afterwards.
        canvas.Editor.TextSelection = new TextSelection(0, new CharRange(0, 0), [rect]);
        Rect view = canvas.SelectionViewRect()!.Value;
        canvas.Editor.TextSelection = null;
        return view;
    }

    /// <summary>
    /// Raises KeyDown on the control itself, so it does not depend on keyboard focus.
    /// </summary>
    private static void Press(Control control, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        control.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    [Fact]
    public Task ANoteIsAddedWhereClickedReplacedWhenEditedAndNeverEmpty() => Run(() =>
    {
        var editor = Open();
        var (canvas, window) = Show(editor);
        // An empty spot at (400, 500), 18 points square; the note made there should cover (412,
        // 505).
        Point blank = InView(canvas, new PdfRect(400, 500, 18, 18)).Center;

        // The note's card, opened by a click, takes the text; Escape or Ctrl+Enter closes it.
        TextBox Card(Point at, int clicks)
        {
            canvas.PointerDown(at, clicks);
            canvas.PointerUp(at);
            Dispatcher.UIThread.RunJobs();
            var popup = canvas.GetLogicalChildren().OfType<Popup>().SingleOrDefault();
            // Returns null when no popup opened, which the single-click check with Select relies
            // on.
            return (TextBox)((Border)popup?.Child!)?.Child!;
        }
        void Type(TextBox box, string text, Key key, KeyModifiers modifiers = KeyModifiers.None)
        {
            box.Text = text;
            Press(box, key, modifiers);
            Dispatcher.UIThread.RunJobs();
            // Each closing key must also close the card.
            Assert.Empty(canvas.GetLogicalChildren().OfType<Popup>());
        }

        editor.Tool = Tool.Note;
        Type(Card(blank, 1), "Dropped", Key.Escape);
        Assert.Empty(editor.Annotations(0));
        // Text that is only spaces is not kept as a note.
        Type(Card(blank, 1), "   ", Key.Enter, KeyModifiers.Control);
        Assert.Empty(editor.Annotations(0));
        Type(Card(blank, 1), "Call me", Key.Enter, KeyModifiers.Control);
        PageAnnotation note = Assert.Single(editor.Annotations(0));
        Assert.True(note.IsNote);
        Assert.Equal("Call me", note.Contents);
        Assert.True(note.Rect.Contains(new PdfPoint(412, 505)));

        // A double-click with the Select tool opens it again, with its text, and keeps it in one.
        editor.Tool = Tool.Select;
        Point on = InView(canvas, note.Rect).Center;
        // With Select, a single click opens no card; only the double-click does.
        Assert.Null(Card(on, 1));
        TextBox again = Card(on, 2);
        Assert.Equal("Call me", again.Text);
        Type(again, "Call me later", Key.Enter, KeyModifiers.Control);
        Assert.Equal("Call me later", Assert.Single(editor.Annotations(0)).Contents);
        // Editing replaces the note's text but keeps it where it was.
        Assert.Equal(note.Rect.MinX, editor.Annotations(0)[0].Rect.MinX, 2);
        Card(on, 1);
        // Committing an emptied card removes the note rather than leaving an empty one.
        Type(Card(on, 2), "", Key.Enter, KeyModifiers.Control);
        Assert.Empty(editor.Annotations(0));
        window.Close();
        editor.Dispose();
    });

    [Fact]
    public Task ALineOfThePagesTextIsEditedInPlaceOrRefused() => Run(() =>
    {
        var editor = Open();
        var (canvas, window) = Show(editor);
        var cautions = new List<string>();
        editor.CautionRaised += cautions.Add;
        editor.Tool = Tool.EditText;

        // A click on the line set at an angle says why it can't be changed, and opens nothing.
        TextBlock angled = editor.TextBlocks(0).First(block => block.Problem is not null);
        canvas.PointerDown(InView(canvas, angled.Bounds).Center, 1);
        // The caution arrives asynchronously, so the dispatcher is pumped until it shows up.
        Until(() => cautions.Count > 0);
        Assert.Equal([Strings.EditText_Angled], cautions);

        // Opens the editor on the block containing "sample"; it appears as a Border holding a
        // TextBox among the canvas's logical children.
        canvas.OpenParagraphEditor("sample");
        Until(() => canvas.GetLogicalChildren().OfType<Border>().Any());
        var box = (TextBox)canvas.GetLogicalChildren().OfType<Border>().Single().Child!;
        Assert.Equal("This sample line can be edited.", box.Text);
        box.Text = "This changed line can be edited.";
        Press(box, Key.Enter, KeyModifiers.Control);
        Until(() => !canvas.GetLogicalChildren().OfType<Border>().Any());
        Assert.Contains("This changed line can be edited.", editor.Pdf.PageText(0));
        Assert.Equal(Strings.Action_EditText, editor.UndoName);
        editor.Undo();
        Assert.Contains("This sample line can be edited.", editor.Pdf.PageText(0));
        // Still one caution: the successful edit and its undo raise none.
        Assert.Single(cautions);
        window.Close();
        editor.Dispose();
    });
}
