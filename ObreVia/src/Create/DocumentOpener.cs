/*
 * Turns paths, picker choices and clipboard contents into document windows. Open sorts existing
 * paths into PDFs, each opened through OpenFile, and pictures, which are gathered into one new
 * document; missing paths are reported afterwards. Blank, picture, clipboard and combined
 * documents are built in memory as a PdfDocument and handed to OpenNew, which gives the editor no
 * file path. OpenFile and OpenNew both position the window with Place before showing it, and both
 * close the start window. Every way of creating a document checks LicenseGate first and returns
 * silently when it refuses; opening an existing file does not check it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Platform.Storage;

namespace ObreVia.Create;

/// <summary>
/// The way documents come into being: opened, imported, combined,
/// or made from pictures or the clipboard.
/// </summary>
public static class DocumentOpener
{
    /// <summary>The clipboard format of a whole document.</summary>
    private static readonly DataFormat<byte[]> PdfFormat =
        DataFormat.CreateBytesPlatformFormat("application/pdf");

    /// <summary>What the clipboard can say of a picture.</summary>
    private static readonly DataFormat<byte[]>[] PictureFormats =
    [
        DataFormat.CreateBytesPlatformFormat("image/png"),
        DataFormat.CreateBytesPlatformFormat("image/jpeg"),
        DataFormat.CreateBytesPlatformFormat("image/bmp"),
        DataFormat.CreateBytesPlatformFormat("image/webp"),
    ];

    /// <summary>
    /// Opens documents and pictures, in any combination.
    /// Each file that is not there is said so.
    /// </summary>
    public static void Open(IEnumerable<string> paths)
    {
        // The list is built once because it is walked twice, first for existing paths and then for
        // missing ones.
        var all = paths.ToList();
        var pictures = new List<string>();

        // An existing file that is neither a PDF nor a picture is skipped without a message. Each
        // PDF gets its own window at once, while pictures wait so they can share one document.
        foreach (var path in all.Where(File.Exists))
        {
            if (ImportSource.IsPdf(path)) OpenFile(path);
            else if (ImagePage.IsImage(path)) pictures.Add(path);
        }

        if (pictures.Count > 0) NewFromPictures(pictures, AppWindows.Latest);

        // Missing-file warnings come after everything else has opened, one dialog for each path.
        foreach (var path in all.Where(path => !File.Exists(path)))
            MessageDialog.Show(
                AppWindows.Latest,
                string.Format(Strings.Start_Missing, Path.GetFileName(path)),
                null,
                MessageBoxImage.Warning);
    }

    /// <summary>
    /// Opens a PDF — or brings its window forward, when it is
    /// already open.
    /// </summary>
    public static DocumentWindow OpenFile(string path)
    {
        // The full path is the key for finding a window that is already open. The comparison is
        // ordinal, so two paths that differ only in letter case count as different files.
        var full = Path.GetFullPath(path);

        var already = AppWindows.Documents
            .FirstOrDefault(window => string.Equals(window.FilePath, full, StringComparison.Ordinal));
        if (already is not null)
        {
            AppWindows.Activate(already);
            return already;
        }

        DocumentEditor editor;
        try
        {
            // The whole file is read into memory, and the editor keeps the same bytes next to the
            // parsed document.
            var bytes = File.ReadAllBytes(full);
            try
            {
                editor = new DocumentEditor(new PdfDocument(bytes, null), bytes);
            }
            catch (PdfException error) when (error.Error == PdfError.PasswordRequired)
            {
                // A PDF that needs a password still opens, but the editor is built from the bytes
                // alone, with no parsed document.
                editor = new DocumentEditor(bytes);
            }
        }
        catch (Exception error)
        {
            // Any failure, whether reading or parsing, ends in one error dialog and a null return,
            // so callers must be ready for null.
            MessageDialog.Show(
                AppWindows.Latest,
                string.Format(Strings.Error_CouldNotOpen, Path.GetFileName(full)),
                ErrorText.Describe(error),
                MessageBoxImage.Error);
            return null;
        }

        var window = new DocumentWindow(editor, full, Path.GetFileName(full));
        Place(window);
        window.Show();
        // Only documents that have a file are recorded as recent; OpenNew records nothing.
        RecentDocuments.Opened(full, editor);
        StartWindow.CloseIfShown();
        return window;
    }

    /// <summary>
    /// Opens a document that exists nowhere yet — a combination, a
    /// new page, a shot.
    /// </summary>
    public static DocumentWindow OpenNew(PdfDocument document, string name, bool edited = true)
    {
        // Null bytes mean there is no file behind the editor.
        var editor = new DocumentEditor(document, null);
        // By default a new document counts as edited, so combinations and pictures start out
        // unsaved; NewBlank passes false.
        if (edited) editor.MarkEdited();

        var window = new DocumentWindow(editor, null, name);
        Place(window);
        window.Show();
        StartWindow.CloseIfShown();
        return window;
    }

    /// <summary>Cascades a window off its last fellow, so successive
    /// opens do not stack up exactly.</summary>
    private static void Place(Window window)
    {
        // When AppWindows.Offscreen is set, the window keeps its default placement.
        if (AppWindows.Offscreen) return;

        // The reference is the last visible, normal-state document window other than the one being
        // placed.
        var previous = AppWindows.Documents.LastOrDefault(
            other => other != window && other.IsVisible && other.WindowState == WindowState.Normal);

        if (previous is null)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        window.WindowStartupLocation = WindowStartupLocation.Manual;

        // The 26-unit step is scaled to pixels. At scaling 1.5 it is (int)39, so the new window
        // sits 39 pixels right of and below the previous one.
        var scaling = previous.RenderScaling;
        window.Position = new PixelPoint(
            previous.Position.X + (int)(26 * scaling),
            previous.Position.Y + (int)(26 * scaling));
        window.Width = previous.Bounds.Width;
        window.Height = previous.Bounds.Height;

        // The window is centred instead when its top-left corner would leave less than 200 scaled
        // units before the bottom or right edge of the previous window's screen. For example, at
        // scaling 1 with area.Bottom 1040 and Y 900, 900 + 200 = 1100 > 1040, so the window is
        // centred.
        if (previous.Screens.ScreenFromWindow(previous)?.WorkingArea is { } area
            && (window.Position.Y + 200 * scaling > area.Bottom || window.Position.X + 200 * scaling > area.Right))
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>The blank page, that starts a document out of
    /// nothing.</summary>
    public static void NewBlank()
    {
        if (!LicenseGate.AllowsChanges()) return;

        var document = new PdfDocument();
        // A single blank page at index 0 keeps the new document from being empty, and it opens
        // marked as not edited.
        document.InsertBlankPage(0, PaperSize.Standard);
        OpenNew(document, Strings.Name_Untitled, edited: false);
    }

    /// <summary>One document, one picture to a page.</summary>
    public static void NewFromPictures(IReadOnlyList<string> paths, Window owner)
    {
        if (!LicenseGate.AllowsChanges()) return;

        var document = new PdfDocument();
        var unread = new List<string>();

        // Each picture is appended at the end, so pages keep the order of paths. A picture that
        // fails to load is skipped, and its file name is kept for the warning.
        foreach (var path in paths)
        {
            try
            {
                var picture = ImagePage.Load(path);
                document.InsertImagePage(document.PageCount, picture.PageSize, picture.Jpeg, picture.Pixels);
            }
            catch
            {
                unread.Add(Path.GetFileName(path));
            }
        }

        // When nothing loaded, the empty document is disposed rather than opened, and one warning
        // lists the names that failed.
        if (document.PageCount == 0)
        {
            document.Dispose();
            MessageDialog.Show(
                owner, Strings.Error_PicturesNotRead, string.Join(", ", unread), MessageBoxImage.Warning);
            return;
        }

        // A single picture names the document after its file, so scan.jpg gives "scan".
        var name = paths.Count == 1 ? Path.GetFileNameWithoutExtension(paths[0]) : Strings.Name_Pictures;
        OpenNew(document, name);

        // Partial failures are reported after the new window has opened.
        if (unread.Count > 0)
            MessageDialog.Show(
                AppWindows.Latest,
                Strings.Error_SomePicturesNotRead,
                string.Join(", ", unread),
                MessageBoxImage.Warning);
    }

    /// <summary>Picks pictures, and makes a document out of them.</summary>
    public static void NewFromPicturesWithDialog(Window owner)
    {
        if (!LicenseGate.AllowsChanges()) return;

        var paths = AskForFiles(owner, Strings.Dialog_PicturesTitle, pdfs: false, pictures: true);
        // Natural order puts IMG_2 before IMG_10, whatever order the picker returns.
        if (paths is not null) NewFromPictures([.. paths.Order(NaturalComparer.Instance)], owner);
    }

    /// <summary>Makes a document out of what the clipboard holds —
    /// files, pictures, or pages.</summary>
    public static void NewFromClipboard(Window owner)
    {
        try
        {
            // When Clipboards.Of gives null, the code falls through to the empty-clipboard
            // message.
            var clipboard = Clipboards.Of(owner);
            if (clipboard is not null)
            {
                // A file that was copied, gives the file.
                var files = Modal.Wait(clipboard.TryGetFilesAsync());
                // Copied files are tried first and go through Open, just like paths passed at
                // start.
                if (files is { Length: > 0 })
                {
                    // Entries with no local path are dropped. If none remain, the code goes on to
                    // check the other formats.
                    var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
                    if (paths.Count > 0)
                    {
                        Open(paths);
                        return;
                    }
                }

                // A document, kept whole.
                if (!LicenseGate.AllowsChanges()) return;

                if (Modal.Wait(clipboard.TryGetValueAsync(PdfFormat)) is { Length: > 0 } bytes)
                {
                    try
                    {
                        // If the bytes fail to parse, the PdfException is caught below and the
                        // picture formats are tried next.
                        OpenNew(new PdfDocument(bytes, null), Strings.Name_Clipboard);
                        return;
                    }
                    catch (PdfException)
                    {
                        // Not a document after all; maybe a picture.
                    }
                }

                // A picture, to a page of its own.
                foreach (var format in PictureFormats)
                    if (Modal.Wait(clipboard.TryGetValueAsync(format)) is { Length: > 0 } picture)
                    {
                        // The first format in PictureFormats order that holds bytes wins. Its
                        // decoded pixels become the only page, and null is passed where
                        // NewFromPictures passes JPEG data.
                        var decoded = ImagePage.FromEncoded(picture);
                        var document = new PdfDocument();
                        document.InsertImagePage(0, decoded.PageSize, null, decoded.Pixels);
                        OpenNew(document, Strings.Name_Clipboard);
                        return;
                    }
            }
        }
        catch (Exception error) when (error is PdfException or InvalidOperationException or TimeoutException)
        {
            // Nothing we can read, said below.
        }

        // This is reached when the clipboard holds nothing usable or one of the listed exceptions
        // was caught; any other exception propagates.
        MessageDialog.Show(
            owner, Strings.Error_ClipboardEmpty, Strings.Error_ClipboardEmptyDetail, MessageBoxImage.Warning);
    }

    /// <summary>Picks PDFs and pictures alike, and makes one document
    /// of them.</summary>
    public static void CombineWithDialog(Window owner)
    {
        if (!LicenseGate.AllowsChanges()) return;

        var paths = AskForFiles(owner, Strings.Dialog_CombineTitle, pdfs: true, pictures: true);
        if (paths is not null) Combine([.. paths.Order(NaturalComparer.Instance)], owner);
    }

    /// <summary>One document, of the PDFs and pictures given, in
    /// order.</summary>
    public static void Combine(IReadOnlyList<string> paths, Window owner)
    {
        if (!LicenseGate.AllowsChanges()) return;

        var document = new PdfDocument();
        foreach (var path in paths)
        {
            try
            {
                // Passwords are asked for through a dialog on each attempt. A null source adds no
                // pages and shows no message, and the using declaration disposes the source after
                // its pages are inserted.
                using var source = ImportSource.Load(path, (name, wrong) =>
                    PasswordDialog.Ask(owner, name, wrong));
                source?.Insert(document, document.PageCount);
            }
            catch (Exception error)
            {
                // A file that fails is reported and skipped, and the remaining files are still
                // combined.
                MessageDialog.Show(
                    owner,
                    string.Format(Strings.Error_FileNotAdded, Path.GetFileName(path), ErrorText.Describe(error)),
                    null,
                    MessageBoxImage.Warning);
            }
        }

        // When nothing was added, the document is disposed with no message.
        if (document.PageCount == 0)
        {
            document.Dispose();
            return;
        }

        OpenNew(document, Strings.Name_Combined);
    }

    /// <summary>Lets the user pick some files.</summary>
    public static void OpenWithDialog(Window owner)
    {
        var paths = AskForFiles(owner, null, pdfs: true, pictures: true);
        if (paths is not null) Open(paths);
    }

    /// <summary>Whatever files the user picks.</summary>
    public static string[] AskForFiles(Window owner, string title, bool pdfs, bool pictures)
    {
        // A null owner falls back to the latest window; with no window at all, the method returns
        // null without showing a dialog.
        owner ??= AppWindows.Latest;
        if (owner is null) return null;

        var pictureExtensions = ImagePage.Extensions.Select(extension => "*" + extension).ToList();

        var filters = new List<FilePickerFileType>();
        // The combined filter is listed first when both kinds are allowed. Upper-case patterns are
        // included for file systems that match case.
        if (pdfs && pictures)
            filters.Add(new FilePickerFileType(Strings.Dialog_PdfsAndPicturesFilter)
            {
                Patterns = ["*.pdf", "*.PDF", .. pictureExtensions],
                MimeTypes = ["application/pdf", "image/*"],
            });
        if (pdfs)
            filters.Add(new FilePickerFileType(Strings.Dialog_PdfFilter)
            {
                Patterns = ["*.pdf", "*.PDF"],
                MimeTypes = ["application/pdf"],
            });
        if (pictures)
            filters.Add(new FilePickerFileType(Strings.Dialog_PicturesFilter)
            {
                Patterns = pictureExtensions,
                MimeTypes = ["image/*"],
            });
        // The all-files filter is always added last.
        filters.Add(new FilePickerFileType(Strings.Dialog_AllFiles) { Patterns = ["*"] });

        // Without a title, the File_Open text is used, with its access-key marker removed and any
        // trailing dots or ellipsis trimmed.
        var options = new FilePickerOpenOptions
        {
            Title = title ?? AccessKeys.Remove(Strings.File_Open).TrimEnd('.', '…'),
            AllowMultiple = true,
            FileTypeFilter = filters,
        };

        var picked = Modal.Wait(owner.StorageProvider.OpenFilePickerAsync(options));

        // Picks that have no local path are dropped. An empty result, including a cancelled
        // picker, becomes null, so callers only need to check for null.
        var paths = picked.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
        return paths.Length == 0 ? null : paths;
    }

    /// <summary>Where to save a PDF; <c>null</c> when asked off.</summary>
    public static string AskForSaveLocation(Window owner, string suggestedName, string folder)
    {
        var options = new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedName,
            DefaultExtension = "pdf",
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(Strings.Dialog_PdfFilter)
                {
                    Patterns = ["*.pdf"],
                    MimeTypes = ["application/pdf"],
                },
            ],
        };

        // A start folder is suggested only when it exists on disk.
        if (folder is not null && Directory.Exists(folder))
            options.SuggestedStartLocation =
                Modal.Wait(owner.StorageProvider.TryGetFolderFromPathAsync(folder));

        var picked = Modal.Wait(owner.StorageProvider.SaveFilePickerAsync(options));
        var path = picked?.TryGetLocalPath();
        if (path is null) return null;

        // ".pdf" is appended only when there is no extension: "report" becomes "report.pdf", while
        // "report.txt" stays as it is.
        return string.IsNullOrEmpty(Path.GetExtension(path)) ? path + ".pdf" : path;
    }
}
