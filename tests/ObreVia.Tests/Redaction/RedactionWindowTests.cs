/*
 * Drives the app's side of redaction headlessly on Avalonia's UI dispatcher. The first test checks
 * that the Search and Redact panel searches with the ticked kinds and options and marks only
 * ticked rows. The second checks that applying redactions to a signed file warns, refuses the
 * original's path, leaves the original untouched, then writes the copy and opens it in a new
 * window. Static test hooks on RedactionDialog and DocumentWindow supply the answers and save
 * paths, and they are reset afterwards.
 */
using Avalonia.Headless;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Redaction;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Resources;
using ObreVia.Tests.Document;
using Xunit;

namespace ObreVia.Tests.Redaction;

/// <summary>The app's half of redaction, headless: the Search and Redact panel's query and marks, and Apply writing the copy.</summary>
public sealed class RedactionWindowTests : IDisposable
{
    /// <summary>
    /// Runs once before any test, giving the app's config, data and cache locations each their own
    /// new temporary directory.
    /// </summary>
    static RedactionWindowTests()
    {
        foreach (string name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME" })
            Environment.SetEnvironmentVariable(name, Directory.CreateTempSubdirectory("obrevia-redaction-").FullName);
    }

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, deleted in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("obrevia-redaction-files-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Runs the test body on the UI thread of one headless session shared by the assembly.
    /// </summary>
    private static Task Run(Action test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(RedactionWindowTests).Assembly).Dispatch(test, CancellationToken.None);

    private static byte[] Lines(params string[] lines)
    {
        using var document = new PdfDocument();
        document.InsertBlankPage(0, new PdfSize(612, 792));
        // Lines are 24 points apart, from baseline 700 down.
        document.Draw(0, lines.Select((line, i) => new PdfDocument.TextLine(line, new PdfPoint(72, 700 - 24 * i), 12)));
        return document.Data();
    }

    /// <summary>
    /// The awaited work continues on the UI thread, so it only advances while queued jobs are run.
    /// The final RunJobs runs continuations queued as the task completes.
    /// </summary>
    private static void Wait(Task task)
    {
        while (!task.IsCompleted) { Thread.Sleep(10); Dispatcher.UIThread.RunJobs(); }
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public Task SearchPanelFindsTheTickedPatternsWithTheWordOptionsAndMarksOnlyTickedMatches() => Run(() =>
    {
        byte[] data = Lines("Mail anna@example.com", "IBAN CH93 0076 2011 6238 5295 7", "Call +41 44 123 45 67", "Name Muster muster");
        var editor = new DocumentEditor(new PdfDocument(data), data);
        var panel = new SearchAndRedactPanel(editor);
        bool marked = false;
        panel.Marked += () => marked = true;

        panel.Words.Text = "muster";
        // Its TextChanged (raised later) starts the typing delay, which the options' search then stops:
        // else the delay ends during the wait and starts a newer search, cancelling the one waited for.
        Dispatcher.UIThread.RunJobs();
        // Case is ticked, so the query "muster" skips "Muster". Phone is not ticked, so the phone
        // line gives no row.
        foreach (var find in new[] { RedactionFind.Case, RedactionFind.Email, RedactionFind.Iban })
            panel.Kinds[find].IsChecked = true;
        Wait(panel.Searching);
        // Rows follow page order: the email, then the IBAN, then the lower-case word.
        Assert.Equal(["anna@example.com", "CH93 0076 2011 6238 5295 7", "muster"], panel.Rows.Select(row => row.Match.Text));

        panel.Rows[1].Ticked.IsChecked = false;
        // With the IBAN row unticked, only the email and the word are marked, which makes the two
        // marks on page 0.
        panel.MarkTicked();
        Assert.True(marked);
        Assert.Equal(2, editor.RedactionMarksOn(0).Count());
        // No mark overlaps the unticked IBAN's first rectangle.
        Assert.DoesNotContain(editor.RedactionMarksOn(0), mark => mark.Rect.Intersects(panel.Rows[1].Match.Rects[0]));
    });

    [Fact]
    public Task ApplyOnASignedFileWarnsRefusesTheOriginalsNameThenWritesAndOpensTheCopy() => Run(() =>
    {
        string original = Path.Combine(_folder, "signed.pdf"), copy = Path.Combine(_folder, "copy.pdf");
        File.WriteAllBytes(original, PdfSigner.Sign(Lines("Code TOPSECRET here", "Kept line"), "", new SignatureRequest
        {
            Page = 0, Rect = new PdfRect(72, 72, 200, 60), SignerName = "Ana Test",
            Certificate = PdfSigner.MakeSelfSignedCertificate("Ana Test", "", "", "", 1),
        }));
        byte[] data = File.ReadAllBytes(original);
        var window = new DocumentWindow(new DocumentEditor(new PdfDocument(data), data), original, "signed.pdf");
        window.Show();
        // An empty kind set leaves only the word search, which finds "TOPSECRET" once.
        var secret = Assert.Single(RedactionSearch.Find(window.Editor.Pdf, 0, new RedactionQuery(["TOPSECRET"], new HashSet<RedactionFind>())));
        window.Editor.MarkForRedaction(secret.Rects.Select(rect => new RedactionArea(0, rect)));

        bool? warned = null;
        // The hook receives whether the file is signed and returns true to go on with applying.
        RedactionDialog.AnswerForTests = signed => { warned = signed; return true; };
        try
        {
            // The first attempt picks the original's own path.
            DocumentWindow.SaveLocationForTests = _ => original;
            var refused = DocumentWindowTests.Answer(window, 0); // OK on "Choose another name"
            Wait(window.ApplyRedactionsAsync());
            Assert.True(warned);
            Assert.True(refused());
            // The refused attempt leaves the original's bytes unchanged and writes no copy.
            Assert.Equal(data, File.ReadAllBytes(original));
            Assert.False(File.Exists(copy));

            // The second attempt picks a different path, so the copy is written.
            DocumentWindow.SaveLocationForTests = _ => copy;
            Wait(window.ApplyRedactionsAsync());
        }
        finally
        {
            // The static hooks are cleared even on failure, so later tests use the real dialogs.
            RedactionDialog.AnswerForTests = null;
            DocumentWindow.SaveLocationForTests = null;
        }

        using (var redacted = new PdfDocument(File.ReadAllBytes(copy)))
        {
            string text = redacted.PageText(0);
            Assert.DoesNotContain("TOPSECRET", text);
            Assert.Contains("Code", text);
            Assert.Contains("Kept line", text);
        }
        // The copy is opened in its own document window, whose notice reports one applied
        // redaction through the formatted resource string.
        var opened = Assert.Single(AppWindows.Documents, document => document.FilePath == copy);
        Assert.Equal(string.Format(Strings.Redact_DoneOne, 1), opened.NoticeShown);
        opened.CloseWithoutAsking();
        window.CloseWithoutAsking();
    });
}
